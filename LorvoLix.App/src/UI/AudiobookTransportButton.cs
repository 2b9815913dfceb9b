/*
 * Builds a fixed-size round button whose face stacks a background ellipse (the well), a glyph, an
 * optional caption and a focus ring, and repaints them from its own state. OnPropertyChanged calls
 * Refresh whenever hover, press, enabled or keyboard focus changes, and Refresh chooses fill,
 * stroke, opacity and ink from the Kind and from whether high contrast is on. The Kind also fixes
 * the size through Diameter and GlyphSize, so Play is 64 across, Medium 44 and Small 32. SetName
 * and SetGlyph let the owner relabel the button or swap its icon later without rebuilding the
 * face.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI;

/// <summary>
/// A round transport button of the audiobook player.
///
/// <see cref="Kind.Play"/> is the tinted primary action. The other kinds are quieter and show a
/// well only while hovered or pressed.
/// </summary>
internal sealed class AudiobookTransportButton : Button
{
    public enum Kind
    {
        Play,
        Medium,
        Small,
    }

    private readonly Kind _kind;
    private readonly KrGlyph _glyph;
    private readonly TextBlock? _caption;
    private readonly Border _ring;
    /// <summary>
    /// Created by the field initializer, so it exists before the base constructor runs; _ring does
    /// not, which is what Refresh checks for.
    /// </summary>
    private readonly Ellipse _well = new();

    /// <param name="caption">An optional caption drawn over the face, beneath the focus ring.</param>
    public AudiobookTransportButton(Kind kind, string glyph, string name, bool mirrored = false,
        string? caption = null)
    {
        _kind = kind;

        double diameter = Diameter(kind);
        _glyph = new KrGlyph(glyph, GlyphSize(kind));
        // Flips only the glyph horizontally about its centre; the caption is never mirrored.
        if (mirrored)
        {
            _glyph.RenderTransformOrigin = new Point(0.5, 0.5);
            _glyph.RenderTransform = new ScaleTransform(-1, 1);
        }

        // A ring radius of half the diameter matches the round face.
        _ring = KrFocus.Ring(diameter / 2);
        Grid face = new() { Width = diameter, Height = diameter };
        face.Children.Add(_well);      // first — beneath everything it should cover
        face.Children.Add(_glyph);
        if (caption != null)
        {
            _caption = KrType.Text(caption, KrTextStyle.Footnote, KrColor.LabelSecondary);
            _caption.FontWeight = FontWeights.SemiBold;
            _caption.HorizontalAlignment = HorizontalAlignment.Center;
            _caption.VerticalAlignment = VerticalAlignment.Center;
            _caption.FlowDirection = FlowDirection.LeftToRight; // the digit leads whatever direction the face reads in
            face.Children.Add(_caption); // above the glyph, beneath the focus ring
        }
        face.Children.Add(_ring);      // last — the focus ring over everything
        Content = face;

        // The content-only template drops the standard button chrome, and clearing
        // FocusVisualStyle leaves _ring as the only focus indicator.
        Template = KrButton.ContentOnlyTemplate();
        FocusVisualStyle = null;

        // A laid-down action is centred on its own cell, so a button that has grown to hold a
        // caption keeps every transport button's centreline at the same height as the rest.
        VerticalAlignment = VerticalAlignment.Center;

        SetName(name);
        Refresh();
    }

    public void SetName(string name)
    {
        // The accessible name and the tooltip always carry the same text, so hovering and a screen
        // reader give the same label.
        AutomationProperties.SetName(this, name);
        ToolTip = name;
    }

    public void SetGlyph(string glyph) => _glyph.Text = glyph;

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);
        // Only these four properties feed Refresh, so other property changes cause no repaint.
        if (e.Property == IsMouseOverProperty
            || e.Property == IsPressedProperty
            || e.Property == IsEnabledProperty
            || e.Property == IsKeyboardFocusedProperty)
        {
            Refresh();
        }
    }

    private static double Diameter(Kind kind) => kind switch
    {
        Kind.Play => 64,
        Kind.Medium => 44,
        _ => 32,
    };

    /// <summary>
    /// Play and Medium share the Title1 glyph size; only the diameter tells them apart.
    /// </summary>
    private static double GlyphSize(Kind kind) => kind switch
    {
        Kind.Play => KrType.Size(KrTextStyle.Title1),
        Kind.Medium => KrType.Size(KrTextStyle.Title1),
        _ => KrType.Size(KrTextStyle.Title3),
    };

    private void Refresh()
    {
        // Property changes can arrive before the constructor has built the face.
        if (_ring == null)
        {
            return;
        }

        // Recomputed on every focus change, so the ring tracks KrFocus.ShowsRing.
        _ring.Visibility = KrFocus.ShowsRing(this) ? Visibility.Visible : Visibility.Collapsed;

        // Hover counts only while enabled; pressed is taken as it stands.
        bool hover = IsMouseOver && IsEnabled;
        bool pressed = IsPressed;
        if (KrTheme.IsHighContrast)
        {
            // High contrast uses system colours only, never tinted opacities.
            Opacity = 1;
            // Play is filled with the highlight colour (control colour when disabled) and always
            // outlined; the other kinds have a clear fill, outlined only while hovered or pressed,
            // and every disabled kind gets a grey outline and grey ink.
            bool tonal = _kind == Kind.Play;
            _well.Fill = tonal
                ? (IsEnabled ? SystemColors.HighlightBrush : SystemColors.ControlBrush)
                : Brushes.Transparent;
            _well.Stroke = !IsEnabled
                ? SystemColors.GrayTextBrush
                : (hover || pressed || tonal ? SystemColors.HighlightBrush : Brushes.Transparent);
            _well.StrokeThickness = 2;
            SetInk(!IsEnabled
                ? SystemColors.GrayTextBrush
                : (tonal ? SystemColors.HighlightTextBrush : SystemColors.WindowTextBrush));
            return;
        }

        _well.Stroke = null;
        if (_kind == Kind.Play)
        {
            // Play dims to 0.4 when disabled, and its tint runs 1 at rest, 0.9 hovered and 0.8
            // pressed; pressed is checked first, so it wins when both hold.
            Opacity = IsEnabled ? 1 : 0.4;
            _well.Fill = KrColors.Tint(KrColor.Tint, pressed ? 0.8 : hover ? 0.9 : 1);
            SetInk(KrColors.Brush(KrColor.BackgroundPrimary));
            return;
        }

        // The other steps stay quieter than Play.
        Opacity = IsEnabled ? 1 : 0.35;
        // The well shows only when pressed (full secondary colour) or hovered (at 0.7); at rest it
        // is transparent.
        _well.Fill = pressed
            ? KrColors.Brush(KrColor.LabelSecondary)
            : hover ? KrColors.Tint(KrColor.LabelSecondary, 0.7) : Brushes.Transparent;
        // Medium glyphs draw in secondary ink and Small in tertiary, so the smallest steps are the
        // faintest.
        SetInk(KrColors.Brush(_kind == Kind.Medium ? KrColor.LabelSecondary : KrColor.LabelTertiary));
    }

    /// <summary>
    /// Keeps the caption in the same ink as the glyph, so both change together in every state.
    /// </summary>
    private void SetInk(Brush ink)
    {
        _glyph.Foreground = ink;
        if (_caption != null)
        {
            _caption.Foreground = ink;
        }
    }
}
