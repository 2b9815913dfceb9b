/*
 * What TourStage.Build hands back for one practice page: the stage's root, the parts the window
 * drives (the dictation and proofread boxes, the card a full-screen read is aimed at), the layer
 * the finishing burst is drawn on, and the page's repaint. TourGroupGrid is the stage's root, which
 * a screen reader enters as one named group.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using LorvoLix.App.UI.Kit;

namespace LorvoLix.App.UI.Tour;

/// <summary>The parts of one practice stage.</summary>
internal sealed class StageParts
{
    public required FrameworkElement Root { get; init; }

    public TourPracticeBox? DictationBox { get; init; }

    public TourPracticeBox? ProofreadBox { get; init; }

    /// <summary>The card read in place of the whole screen, on the full-screen step.</summary>
    public FrameworkElement? ScreenCard { get; init; }

    /// <summary>The click-through layer over the card that the burst is drawn on.</summary>
    public required Canvas BurstLayer { get; init; }

    /// <summary>Repaints what follows the settings (the highlight colour, the translation language).</summary>
    public Action Refresh { get; init; } = () => { };

    /// <summary>Plays the finishing burst over the card.</summary>
    public void Burst(TourModel model) => TourStage.Burst(BurstLayer, model);
}

/// <summary>A grid a screen reader enters as one named group.</summary>
public sealed class TourGroupGrid : Grid
{
    protected override AutomationPeer OnCreateAutomationPeer() => new KrGroupPeer(this);
}
