/*
 * Carries one tour page from the code that builds it to the host that shows it: the root element,
 * optional references to the parts the host drives, and hooks the host calls. Only Root and Motion
 * are fixed at construction, and the builder sets the rest afterwards. Refresh and Celebrate
 * default to empty actions, so the host can call them on pages that never set them. Leave stops
 * all of the page's motion.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Tour;

/// <summary>
/// What a content page puts into its host: the root element, the parts the host
/// itself drives (the title, the success line, the two practice boxes) and a
/// callback to re-read the prompts after the reader changes a setting.
/// </summary>
internal sealed class TourPage
{
    /// <summary>
    /// Without a supplied motion the page makes its own TourMotion, so Motion is never null.
    /// </summary>
    public TourPage(FrameworkElement root, TourMotion? motion = null) { Root = root; Motion = motion ?? new TourMotion(); }

    public FrameworkElement Root { get; }

    public TextBlock? Heading { get; set; }
    public TextBlock? SuccessLine { get; set; }

    public TourPracticeBox? DictationBox { get; set; }
    public TourPracticeBox? ProofreadBox { get; set; }

    /// <summary>The card that wears a success mark.</summary>
    public FrameworkElement? ScreenCard { get; set; }

    /// <summary>The tour's motion: paced typing and timed demonstrations.</summary>
    public TourMotion Motion { get; }

    /// <summary>Called when a setting changes so the page can update itself.</summary>
    public Action Refresh { get; set; } = () => { };

    /// <summary>Called once when the page is completed.</summary>
    public Action Celebrate { get; set; } = () => { };

    /// <summary>Stops this page's motion the moment the reader has left.</summary>
    public void Leave() => Motion.StopAll();
}
