/*
 * Offers the highlight colour as a row of radio-button swatches, one per preset plus a custom
 * option, and stores the choice as a hex string in the settings store. Each preset click and each
 * confirmed dialog colour goes through Choose, which writes the store, calls Sync to repaint every
 * swatch from the stored value, and then raises Changed and Chosen in that order. Sync decides the
 * checked swatch: a preset whose colour matches the stored value, or else the custom swatch
 * showing the stored colour. HighlightSwatch draws each option as stacked ellipses and a glyph,
 * with a hover and selection ring.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Shapes;
using DrawingColor = System.Drawing.Color;
using ColorDialog = System.Windows.Forms.ColorDialog;
using DialogResult = System.Windows.Forms.DialogResult;
using LorvoLix.Core.Design;

using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Highlight;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;

namespace LorvoLix.App.UI;

/// <summary>
/// The highlight-color control: the preset swatches from HighlightPolicy plus a
/// "Custom color..." chooser. The stored value is a "#RRGGBB" string.
///
/// Each swatch is a disc with a ring that shows on hover and on selection. A
/// selected swatch also gets a checkmark drawn in the black or white that reads
/// against that swatch's own color (see HighlightPolicy.Ink). "Custom color..."
/// shows the current color when no preset matches it, and otherwise a neutral
/// disc with a palette glyph.
///
/// All swatches are radio buttons in one group, so arrowing between them and
/// landing on one selects it, and whichever option was last chosen reads as
/// the active one.
/// </summary>
public sealed class HighlightColorPicker : StackPanel
{
    /// <summary>
    /// The named presets as "#RRGGBB" values.
    /// </summary>
    public static IReadOnlyList<(string name, string hex)> Presets => HighlightPolicy.Swatches;

    private const double Spacing = 8;

    /// <summary>
    /// A per-instance group name, so swatches of two pickers in the same window never uncheck each
    /// other.
    /// </summary>
    private readonly string _group = $"highlight-{Guid.NewGuid():N}";
    private readonly SettingsStore _store;
    private readonly List<HighlightSwatch> _swatches = new();
    private readonly HighlightSwatch _custom;

    public HighlightColorPicker(SettingsStore store)
    {
        _store = store;

        Orientation = Orientation.Horizontal;
        AutomationProperties.SetName(this, Loc.L("Highlight color"));

        foreach (var (name, hex) in Presets)
        {
            var swatch = new HighlightSwatch(Loc.L(name), _group)
            {
                Tag = hex,
                Margin = KrLayout.After(Spacing)
            };
            swatch.Click += (_, _) => Choose(hex);
            _swatches.Add(swatch);
            Children.Add(swatch);
        }

        _custom = new HighlightSwatch(Loc.L("Custom color…"), _group);
        _custom.Click += (_, _) => PickCustom();
        Children.Add(_custom);

        Sync();
    }

    /// <summary>Fires after the stored color changes (preset or custom).</summary>
    public event Action? Changed;

    /// <summary>Fires after the user picks a color, like <see cref="Changed"/>: a
    /// preset on click, a custom color only once the dialog is confirmed.</summary>
    public event Action? Chosen;

    /// <summary>The preset swatches, in preset order - exposed for headless GUI tests
    /// that need to drive selection without a pointer.</summary>
    public IReadOnlyList<RadioButton> Swatches => _swatches;

    /// <summary>The "Custom color..." swatch - exposed for the same headless tests.</summary>
    public RadioButton CustomSwatch => _custom;

    /// <summary>Re-reads the store and updates each swatch's check/ring.</summary>
    public void Sync()
    {
        // Sync reads the stored value rather than IsChecked, so clicks and outside changes to the
        // store both end in the same state.
        string current = _store.Settings.HighlightColorHex;
        KrAppearance appearance = KrTheme.AppearanceOf(KrTheme.Current);
        bool anyPreset = false;
        foreach (var swatch in _swatches)
        {
            // Matching goes through IsSameHighlight, not string equality. If several presets
            // match, each one is checked and the custom swatch stays unselected.
            bool selected = HighlightPolicy.IsSameHighlight(current, (string?)swatch.Tag);
            anyPreset |= selected;
            swatch.Show(HighlightPolicy.BaseColor((string?)swatch.Tag, appearance), selected);
        }
        // Null makes the custom swatch show its neutral disc with the palette glyph. With no
        // preset matched, it shows the stored colour and is checked.
        _custom.Show(anyPreset ? null : HighlightPolicy.BaseColor(current, appearance), selected: !anyPreset);
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new KrGroupPeer(this);

    private void Choose(string hex)
    {
        // The store is written before Sync and before the events, so handlers read the new value.
        _store.Mutate(s => s.HighlightColorHex = hex);
        Sync();
        Changed?.Invoke();
        Chosen?.Invoke();
    }

    /// <summary>
    /// WinForms' color dialog, seeded with the current base color. Cancelling
    /// only re-syncs the swatches.
    /// </summary>
    private void PickCustom()
    {
        KrAppearance appearance = KrTheme.AppearanceOf(KrTheme.Current);
        KrRgba seed = HighlightPolicy.BaseColor(_store.Settings.HighlightColorHex, appearance);
        using var dialog = new ColorDialog
        {
            FullOpen = true,
            Color = DrawingColor.FromArgb((int)seed.R, (int)seed.G, (int)seed.B)
        };

        // Clicking the custom radio button has already checked it. Sync on cancel puts the check
        // back on the swatch that matches the stored colour.
        if (dialog.ShowDialog() != DialogResult.OK) { Sync(); return; }
        // Formats the picked colour as uppercase two-digit hex channels, for example R 255, G 128,
        // B 0 gives "#FF8000".
        Choose($"#{dialog.Color.R:X2}{dialog.Color.G:X2}{dialog.Color.B:X2}");
    }
}

/// <summary>One swatch: a WPF RadioButton drawn as a disc with a ring and a
/// checkmark or palette glyph.
/// </summary>
internal sealed class HighlightSwatch : RadioButton
{
    private const double Disc = 24;
    private const double Outer = 30;
    private const double RingWidth = 2;
    private const string PaletteGlyph = "\uE790";

    private readonly Ellipse _ring;
    private readonly Ellipse _disc;
    private readonly KrGlyph _mark;
    private readonly Border _focus;

    public HighlightSwatch(string label, string group)
    {
        // The ring is 30 wide and the disc 24, so a ring of width 2 sits in the 3-unit band around
        // the disc.
        _ring = new Ellipse { Width = Outer, Height = Outer, StrokeThickness = RingWidth };
        _disc = new Ellipse { Width = Disc, Height = Disc, StrokeThickness = 1 };
        _mark = new KrGlyph("\uE73E", KrType.Size(KrTextStyle.Caption1))
        {
            FontWeight = System.Windows.FontWeights.Bold
        };
        _focus = KrFocus.Ring(Outer / 2);

        // Later children draw on top: the ring first, then the disc, the glyph, and last the focus
        // border. The transparent background keeps the whole square hit-testable.
        var canvas = new Grid
        {
            Width = Outer,
            Height = Outer,
            Background = System.Windows.Media.Brushes.Transparent
        };
        canvas.Children.Add(_ring);
        canvas.Children.Add(_disc);
        canvas.Children.Add(_mark);
        canvas.Children.Add(_focus);

        GroupName = group;
        Content = canvas;
        // The content-only template drops the standard radio look, leaving just the grid. The
        // focus border replaces the default focus visual removed below.
        Template = KrButton.ContentOnlyTemplate();
        FocusVisualStyle = null;
        ToolTip = label;
        AutomationProperties.SetName(this, label);

        IsKeyboardFocusedChanged += (_, _) =>
            _focus.Visibility = KrFocus.ShowsRing(this) ? Visibility.Visible : Visibility.Collapsed;
        MouseEnter += (_, _) => PaintRing();
        MouseLeave += (_, _) => PaintRing();
    }

    /// <summary>Paints this swatch as <paramref name="color"/>'s disc, or as a neutral
    /// disc with a palette glyph when <paramref name="color"/> is null - the
    /// "Custom color..." option while a preset is selected.</summary>
    public void Show(KrRgba? color, bool selected)
    {
        IsChecked = selected;
        bool contrast = KrTheme.IsHighContrast;
        _disc.Stroke = contrast ? System.Windows.SystemColors.WindowTextBrush : KrColors.Tint(KrColor.Red, 0.18);

        if (color is { } rgba)
        {
            // Alpha is forced to 1, both for the disc fill and for the colour handed to Ink when
            // choosing the checkmark colour.
            _disc.Fill = KrColors.Frozen(KrColors.ToColor(rgba with { A = 1 }));
            _mark.Text = "\uE73E";
            _mark.FontFamily = KrIcons.Font;
            _mark.Foreground = KrColors.Frozen(KrColors.ToColor(
                HighlightPolicy.Ink(rgba with { A = 1 })));
            // A coloured swatch shows its mark only when selected. The neutral custom disc below
            // always shows its glyph.
            _mark.Visibility = selected ? Visibility.Visible : Visibility.Collapsed;
        }
        else
        {
            _disc.Fill = contrast ? System.Windows.SystemColors.ControlBrush : KrColors.Brush(KrColor.FillQuaternary);
            _mark.Text = PaletteGlyph;
            _mark.Foreground = contrast ? System.Windows.SystemColors.ControlTextBrush : KrColors.Brush(KrColor.SecondaryLabel);
            _mark.Visibility = Visibility.Visible;
        }

        // IsChecked may have just changed, and the ring depends on it.
        PaintRing();
    }

    // A selected swatch is ringed in the tint regardless of hover; an unselected
    // swatch is ringed only while hovered.
    private void PaintRing()
    {
        bool selected = IsChecked == true;
        // In high contrast only system brushes are used: the highlight brush for the selected
        // swatch, control text on hover, otherwise transparent.
        _ring.Stroke = KrTheme.IsHighContrast
            ? (selected ? System.Windows.SystemColors.HighlightBrush : IsMouseOver ? System.Windows.SystemColors.ControlTextBrush : System.Windows.Media.Brushes.Transparent)
            : selected ? KrColors.Brush(KrColor.Tint) : IsMouseOver ? KrColors.Tint(KrColor.Red, 0.25) : System.Windows.Media.Brushes.Transparent;
    }
}
