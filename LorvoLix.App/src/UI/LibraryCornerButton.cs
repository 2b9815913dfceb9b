/*
 * Builds a small round button from stacked layers (a scrim disc, a face disc, a glyph and a focus
 * ring) and repaints the face, outline and glyph from its tone and its live pressed, hover and
 * focus state. The constructor fills the layers and calls Refresh once. After that,
 * OnPropertyChanged calls Refresh whenever pressed, keyboard focus or mouse-over changes. High
 * contrast replaces every colour with a system brush.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
namespace LorvoLix.App.UI;

/// <summary>The star and the remove control that sit in a cover's corners: a disc 28 across on a soft scrim, named by its label for the tooltip and for screen readers.</summary>
internal sealed class LibraryCornerButton : Button
{
    private const double Diameter = 28;

    private readonly Ellipse _face;
    private readonly KrGlyph _glyph;
    private readonly Border _ring;
    private readonly Tone _tone;

    public LibraryCornerButton(string glyph, string label, Tone tone)
    {
        _face = new Ellipse { StrokeThickness = 1 };
        _tone = tone;
        _glyph = new KrGlyph(glyph, KrType.Size(KrTextStyle.Body)) { FontWeight = FontWeights.SemiBold };
        // The ring's corner radius is half the diameter, 14 for the 28 disc, so the ring is a full
        // circle around the face.
        _ring = KrFocus.Ring(Diameter / 2);
        var root = new Grid { Width = Diameter, Height = Diameter };
        root.Children.Add(KrLayout.Elevate(new Ellipse { Fill = KrColors.Brush(KrColor.Page) }, KrElevation.Flat)); // the soft scrim both corners sit in
        root.Children.Add(_face);
        root.Children.Add(_glyph);
        root.Children.Add(_ring);
        Content = root;
        Template = KrButton.ContentOnlyTemplate();
        // The default dotted focus rectangle is removed so that only _ring marks keyboard focus.
        FocusVisualStyle = null;
        ToolTip = label;
        AutomationProperties.SetName(this, label);
        Refresh();
    }

    public enum Tone { Neutral, Starred, Danger, Active = Starred }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        if (e.Property == IsPressedProperty || e.Property == IsKeyboardFocusedProperty || e.Property == IsMouseOverProperty)
        {
            Refresh();
        }
    }

    private void Refresh()
    {
        // Returns while the layers are still unset, in case a watched property changes before the
        // constructor has built them.
        if (_ring == null)
        {
            return;
        }
        _ring.Visibility = KrFocus.ShowsRing(this) ? Visibility.Visible : Visibility.Collapsed;
        if (KrTheme.IsHighContrast)
        {
            // In high contrast a starred button is always lit, while the others light only under
            // the mouse or while pressed.
            var lit = _tone == Tone.Starred || IsMouseOver || IsPressed;
            _face.Fill = lit ? SystemColors.HighlightBrush : SystemColors.WindowBrush;
            _face.Stroke = SystemColors.WindowTextBrush;
            _glyph.Foreground = lit ? SystemColors.HighlightTextBrush : SystemColors.WindowTextBrush;
            return;
        }
        _face.Opacity = IsPressed ? 0.7 : 1;
        _face.Fill = KrColors.Brush(_tone == Tone.Starred ? KrColor.Focus : KrColor.Page);
        // A starred face has no outline, and the other tones get a faint Ghost stroke.
        _face.Stroke = _tone == Tone.Starred ? Brushes.Transparent : KrColors.Brush(KrColor.Ghost);
        _glyph.Foreground = KrColors.Brush(_tone switch { Tone.Starred => KrColor.Dark, Tone.Danger => KrColor.Highlight, _ => KrColor.Ink });
    }
}
