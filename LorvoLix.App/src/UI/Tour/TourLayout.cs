/*
 * The tour's own building blocks, so every page draws its text, cards and symbols the same way:
 * text at a size in pixels (scaled by Windows' "make text bigger" setting), the page title and its
 * lead lines, numbered instructions, notes with a symbol, grouped cards, round symbol discs, the
 * paper a practice text sits on, and a wrapper that keeps a picture away from screen readers.
 * Every colour falls back to the system's under high contrast. Also lets a page set up an element
 * where it is written.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Media;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Tour;

/// <summary>Text, cards and symbols drawn the tour's way.</summary>
public static class TourLayout
{
    /// <summary>Windows' text scale (1 to 2.25), read once; 1 where it cannot be read.</summary>
    private static readonly Lazy<double> TextScale = new(() =>
    {
        try { return Math.Clamp(new global::Windows.UI.ViewManagement.UISettings().TextScaleFactor, 1, 2.25); }
        catch (Exception) { return 1; }
    });

    /// <summary>A size in pixels, grown with the text scale the person chose in Windows.</summary>
    public static double Scaled(double pixels) => pixels * TextScale.Value;

    /// <summary>Text at <paramref name="size"/> pixels (scaled), in the given weight and colour.</summary>
    public static TextBlock Text(string text, double size, FontWeight? weight = null,
        KrColor color = KrColor.Ink, bool wrap = true)
    {
        var block = KrType.Text(text, KrTextStyle.Body, color, wrap);
        block.FontSize = Scaled(size);
        block.FontWeight = weight ?? FontWeights.Normal;
        if (KrTheme.IsHighContrast) block.Foreground = SystemColors.WindowTextBrush;
        return block;
    }

    /// <summary>The page's title, a level 1 heading.</summary>
    public static TextBlock Title(string text)
    {
        var title = Text(text, 28, FontWeights.Bold, KrColor.TextPrimary);
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        return title;
    }

    /// <summary>A lead line under the title.</summary>
    public static TextBlock Lead(string text) => Text(text, 18, null, KrColor.TextSecondary);

    /// <summary>One plain instruction, stronger than the lead.</summary>
    public static TextBlock Instruction(string text) => Text(text, 17, FontWeights.SemiBold, KrColor.TextPrimary);

    /// <summary>A small note with its symbol in front.</summary>
    public static FrameworkElement Note(string glyph, string text, double size = 14)
    {
        var icon = new KrGlyph(glyph, Scaled(size), KrColors.Brush(KrColor.TextSecondary))
        {
            VerticalAlignment = VerticalAlignment.Top,
            Margin = KrLayout.Edges(0, 2, 8, 0),
        };
        var words = Text(text, size, null, KrColor.TextSecondary);
        var row = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(icon, Dock.Left);
        row.Children.Add(icon);
        row.Children.Add(words);
        return row;
    }

    /// <summary>An instruction with its number in a disc, and the shortcut to press at its end when there is one.</summary>
    public static FrameworkElement NumberedLine(int number, string text, UIElement? badge = null)
    {
        var disc = new Border
        {
            Width = Scaled(26), Height = Scaled(26),
            CornerRadius = KrLayout.Pill(Scaled(26)),
            Background = KrTheme.IsHighContrast ? SystemColors.HighlightBrush : KrColors.Brush(KrColor.Accent),
            VerticalAlignment = VerticalAlignment.Top,
            Margin = KrLayout.After(12),
            Child = Center(Text(number.ToString(System.Globalization.CultureInfo.CurrentCulture), 14,
                FontWeights.Bold, KrColor.TextOnAccent, false)),
        };
        if (KrTheme.IsHighContrast && disc.Child is TextBlock digit) digit.Foreground = SystemColors.HighlightTextBrush;
        // The number is part of the picture; the line reads as its words.
        AutomationProperties.SetName(disc, "");
        var words = Text(text, 17, null, KrColor.TextPrimary);
        words.VerticalAlignment = VerticalAlignment.Center;
        var row = new DockPanel { LastChildFill = true };
        DockPanel.SetDock(disc, Dock.Left);
        row.Children.Add(disc);
        if (badge is not null)
        {
            var slot = new Border { Child = badge, Margin = KrLayout.Before(12), VerticalAlignment = VerticalAlignment.Center };
            DockPanel.SetDock(slot, Dock.Right);
            row.Children.Add(slot);
        }
        row.Children.Add(words);
        return row;
    }

    /// <summary>A card around related parts of a page.</summary>
    public static Border Group(UIElement content, double padding = 20)
    {
        var high = KrTheme.IsHighContrast;
        return new Border
        {
            Padding = KrLayout.All(padding),
            CornerRadius = KrLayout.Round(11),
            Background = high ? SystemColors.WindowBrush : KrColors.Brush(KrColor.Surface),
            BorderBrush = high ? SystemColors.WindowTextBrush : null,
            BorderThickness = new Thickness(high ? 1 : 0),
            Child = content,
        };
    }

    /// <summary>A round disc of <paramref name="size"/> pixels holding a symbol of <paramref name="glyphSize"/>.</summary>
    public static Border Disc(string glyph, double size, double glyphSize, KrColor fill, KrColor ink)
    {
        var high = KrTheme.IsHighContrast;
        return new Border
        {
            Width = size, Height = size,
            CornerRadius = KrLayout.Pill(size),
            Background = high ? SystemColors.WindowBrush : KrColors.Brush(fill),
            BorderBrush = high ? SystemColors.WindowTextBrush : null,
            BorderThickness = new Thickness(high ? 1 : 0),
            Child = Center(new KrGlyph(glyph, glyphSize, high ? SystemColors.WindowTextBrush : KrColors.Brush(ink))),
        };
    }

    /// <summary>The sheet a practice text sits on: paper-coloured, rounded, at least <paramref name="minHeight"/> tall.</summary>
    public static Grid Paper(UIElement content, double minHeight)
    {
        var high = KrTheme.IsHighContrast;
        var sheet = new Border
        {
            CornerRadius = KrLayout.Round(14),
            Padding = KrLayout.All(20),
            Background = high ? SystemColors.WindowBrush : KrColors.Brush(KrColor.Paper),
            BorderBrush = high ? SystemColors.WindowTextBrush : KrColors.Tint(KrColor.Ink, 0.08),
            BorderThickness = new Thickness(1),
            Child = content,
        };
        var paper = new Grid { MinHeight = minHeight };
        paper.Children.Add(sheet);
        return paper;
    }

    /// <summary>Keeps a picture, or a hint already said another way, out of what a screen reader reads.</summary>
    public static FrameworkElement Quiet(UIElement element) => new QuietHost { Child = element };

    /// <summary>Centres an element in the space it is given.</summary>
    public static T Center<T>(T element) where T : FrameworkElement
    {
        element.HorizontalAlignment = HorizontalAlignment.Center;
        element.VerticalAlignment = VerticalAlignment.Center;
        return element;
    }

    /// <summary>Runs <paramref name="setUp"/> on <paramref name="value"/> and hands the value back, to set it up where it is written.</summary>
    public static T Also<T>(this T value, Action<T> setUp)
    {
        setUp(value);
        return value;
    }

    /// <summary>A holder whose peer is decoration, with nothing inside it for a screen reader.</summary>
    private sealed class QuietHost : Decorator
    {
        protected override AutomationPeer OnCreateAutomationPeer() => new KrDecorativePeer(this);
    }
}
