/*
 * Voice-picker rows. The KrVoiceBadge extension methods give each badge one title, one tone and
 * one glyph, and any value other than OnDevice or Cloud falls to the Premium arm. KrVoiceRow is a
 * Grid that layers a private KrVoiceRadio under an optional preview button, which is placed as a
 * sibling rather than a child. The radio builds the whole visual (marker, name, badges,
 * descriptor, selection wash, chrome and focus ring). It repaints in Refresh whenever IsChecked,
 * pointer, press, enabled or keyboard-focus state changes, or when a preview state is forced.
 * Selection leaves the row through Selected. The preview button only raises PreviewRequested, and
 * the owner reports back through IsPreviewing, which swaps the button's glyph, name and tooltip.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI.Kit;

/// <summary>Badges a voice can carry.</summary>
public enum KrVoiceBadge { OnDevice, Premium, Cloud, Local = OnDevice, Free = Cloud }

/// <summary>Shared badge rendering: title, tone and glyph per case. One place to change a badge's look.</summary>
public static class KrVoiceBadges
{
    /// <summary>The badge's localized title, the same wording VoiceOver reads for the row.</summary>
    public static string Title(this KrVoiceBadge badge) => badge switch
    {
        KrVoiceBadge.OnDevice => Loc.L("On device"),
        KrVoiceBadge.Cloud => Loc.L("Cloud"),
        _ => Loc.L("Premium"),
    };

    /// <summary>The badge's tone: premium reads in the Accent role; on-device and cloud are neutral metadata, not a semantic verdict.</summary>
    public static KrBadgeTone Tone(this KrVoiceBadge badge) => badge == KrVoiceBadge.Premium ? KrBadgeTone.Accent : KrBadgeTone.Neutral;

    /// <summary>The badge's Segoe glyph.</summary>
    public static string Glyph(this KrVoiceBadge badge) => badge switch
    {
        KrVoiceBadge.OnDevice => "\uE7F8",
        KrVoiceBadge.Cloud => "\uE753",
        _ => "\uE734",
    };
}

/// <summary>A selectable voice row: its label, badges, descriptor and description, with its own Selected and Previewing state. No hand-rolled selection.</summary>
/// <remarks>
/// <para><b>Grouped selection.</b> A native `System.Windows.Controls.RadioButton` over the label, descriptor and badges, grouped by `group` — this is the selectable item of a `KrSelectionGroup`, and the group rule (arrow keys move the selection, Tab enters and leaves the group) is the primitive's own. The preview button is a sibling of the `RadioButton`, never nested inside it. The preview is a labelled button of its own.</para>
/// <para><b>Reading order.</b> The attached automation name is the reading path: the name, then the descriptor, then each badge, joined with commas. Word-boundary elision is purely visual and never touches `SpokenText`.</para>
/// <para><b>Preview state belongs to its single owner, not this component.</b> Exactly one preview plays at a time; the owner stops the running one before starting a new one (`KrVoiceSort`'s lane owns a `CancellationTokenSource`). The component only picks the glyph, the localized pair of names and the `PreviewState` test preview; it never stops the old preview or decides `isPreviewing` itself. Activating preview never selects this voice, and selecting never plays.</para>
/// <para>The preview `KrButton` sits 16 pt from the trailing edge; the whole row is at least 56 pt tall.</para>
/// </remarks>
public class KrVoiceRow : Grid
{
    /// <summary>
    /// Width and height of the round selection marker.
    /// </summary>
    private const double IndicatorSize = 18;
    /// <summary>
    /// Carries selection, the spoken name and all row drawing; the outer Grid only adds the preview
    /// button over it.
    /// </summary>
    private readonly KrVoiceRadio _radio;
    /// <summary>
    /// Null when hasPreview is false; IsPreviewing then only stores its value.
    /// </summary>
    private readonly KrButton? _preview;
    /// <summary>
    /// Kept separately so the getter returns the last value set, even for rows without a preview
    /// button.
    /// </summary>
    private bool _isPreviewing;

    /// <param name="name">The screen name — the spoken phrase begins with it and the preview button names it.</param>
    /// <param name="group">The exclusive group this row belongs to (a `KrVoiceMenu`'s radio group); a blank name throws.</param>
    /// <param name="descriptor">Optional secondary line: the one-line sound description.</param>
    /// <param name="badges">Badges in render order.</param>
    /// <param name="isSelected">Whether this row starts selected.</param>
    /// <param name="hasPreview">Whether to show the preview button; `PreviewRequested` then fires on a confirmed activation.</param>
    /// <remarks>Use a `KrSelectionGroup` or a `KrVoiceMenu` to get a shared group name and a single source of truth for selection across rows; this constructor exists for rows built by hand.</remarks>
    public KrVoiceRow(string name, string group, string? descriptor = null, IReadOnlyList<KrVoiceBadge>? badges = null, bool isSelected = false, bool hasPreview = false)
    {
        PersonaName = name;
        // A null list becomes empty, so the radio and SpokenText always get a list to iterate.
        Badges = badges ?? [];
        // Checked before the radio is built: null throws ArgumentNullException, and empty or
        // whitespace throws ArgumentException.
        System.ArgumentException.ThrowIfNullOrWhiteSpace(group);
        // With a preview button, the radio adds 40 to its trailing padding (16 + 40 = 56). That
        // keeps the name, badges and descriptor clear of the button, which sits 16 from the right
        // edge.
        _radio = new KrVoiceRadio(name, descriptor, Badges, group, hasPreview ? 40 : 0)
        {
            IsChecked = isSelected
        };
        // Subscribed after the initial IsChecked, so a row built selected does not raise Selected.
        // Any later change to checked does, whether it comes from a click, an arrow key or the
        // IsSelected setter. Losing selection raises nothing.
        _radio.Checked += (_, _) => Selected?.Invoke(this, EventArgs.Empty);
        Children.Add(_radio);

        if (hasPreview)
        {
            // A sibling, not a child: `RadioButton` (and `ButtonBase` under it) never activates a child's `Click`, so nesting the preview control would render it and silently disable it.
            _preview = KrButton.Icon("\uE768", Loc.L("Preview {0}", name), KrButtonKind.Secondary, KrButtonSize.Small);
            // Right-aligned and centred in the Grid's single cell, so the button sits over the
            // padding the radio reserved for it.
            _preview.HorizontalAlignment = HorizontalAlignment.Right;
            _preview.VerticalAlignment = VerticalAlignment.Center;
            _preview.Margin = KrLayout.After(16);
            // A click only raises PreviewRequested. It changes neither selection nor IsPreviewing;
            // the owner sets IsPreviewing in response.
            _preview.Click += (_, _) => PreviewRequested?.Invoke(this, EventArgs.Empty);
            // Added after the radio, so it draws above it and takes the clicks within its own
            // bounds.
            Children.Add(_preview);
        }
    }

    /// <summary>Fires when this row becomes selected.</summary>
    public event EventHandler? Selected;
    /// <summary>Fires on a confirmed preview activation. Never fires from `PreviewState` or `IsPreviewing`; the owner decides isPreviewing for its rows.</summary>
    public event EventHandler? PreviewRequested;

    /// <summary>The screen name this row speaks and labels its preview button with.</summary>
    public string PersonaName { get; }
    /// <summary>The row's badges in render order.</summary>
    public IReadOnlyList<KrVoiceBadge> Badges { get; }
    /// <summary>The radio control inside this row; attach a `KrSelectionGroup` instead of using this directly.</summary>
    public RadioButton Radio => _radio;
    /// <summary>Exposed for tests and a group built on top; `null` when the row has no preview.</summary>
    public KrButton? PreviewButton => _preview;
    /// <summary>The phrase VoiceOver speaks for the radio: the name, then the descriptor, then each badge, comma-joined.</summary>
    public string SpokenText => _radio.SpokenText;

    /// <summary>Whether this row is the group's selected item. Setting it carries no event trail of its own — attach a `KrSelectionGroup` for the single source of truth.</summary>
    public bool IsSelected
    {
        // Only true counts; a null IsChecked reads as not selected.
        get => _radio.IsChecked == true;
        // Goes through the radio, so WPF unchecks the other radios that share the GroupName, and a
        // change to checked raises Selected through the handler in the constructor.
        set => _radio.IsChecked = value;
    }

    /// <summary>The owner's preview state for this row. Never autostarts: the owner stops the running preview before starting another, `KrVoiceSort`'s lane does exactly that with its `CancellationTokenSource`. Changing this only picks the preview button's glyph, its localized name and its tooltip — it never plays, stops or activates a preview itself.</summary>
    public bool IsPreviewing
    {
        get => _isPreviewing;
        set
        {
            // Stored before the null check, so rows without a button still keep the value.
            _isPreviewing = value;
            if (_preview is null) return;
            // Swaps between two fixed glyphs: the first while previewing, the second (the one the
            // constructor uses) otherwise.
            _preview.SetGlyph(value ? "\uE71A" : "\uE768");
            // For a row named Ava, false gives the localized "Preview {0}" filled with Ava, and
            // true gives the localized "Stop preview". The same string becomes the button's
            // automation name and its tooltip.
            var label = value ? Loc.L("Stop preview") : Loc.L("Preview {0}", PersonaName);
            AutomationProperties.SetName(_preview, label);
            _preview.ToolTip = label;
        }
    }

    /// <summary>Previews a state for the testability hook; `null` reads the framework's own pointer and focus state. Never opens a preview or plays anything.</summary>
    public KrControlState? PreviewState
    {
        get => _radio.PreviewState;
        // Forwards to the radio only; the preview button keeps drawing from its own live state.
        set => _radio.PreviewState = value;
    }

    /// <summary>The row's one radio button: badges and labels are separate elements inside its content, so elision and font scaling never fight the control's own type.</summary>
    private sealed class KrVoiceRadio : RadioButton
    {
        /// <summary>
        /// The rounded card with a 1 pt border. It carries the Card fill, or in high contrast the
        /// selection fill and the outline.
        /// </summary>
        private readonly Border _chrome;
        /// <summary>
        /// The tint layer inside the chrome that shows selection, hover and press in the normal
        /// theme.
        /// </summary>
        private readonly Border _wash;
        /// <summary>
        /// A sibling of the chrome in the root grid, so it draws outside the card's bounds.
        /// </summary>
        private readonly Border _ring;
        /// <summary>
        /// Emptied and refilled with the marker shapes on every Refresh.
        /// </summary>
        private readonly Grid _indicator;
        private readonly TextBlock _name;
        /// <summary>
        /// Null when no descriptor was given; Refresh checks for that before recolouring it.
        /// </summary>
        private readonly KrWordBoundaryText? _descriptor;
        private KrControlState? _previewState;
        /// <summary>
        /// Same construction guard as the toggle: Refresh runs only once every part exists.
        /// </summary>
        private bool _built;

        /// <summary>The phrase read for this row: the name, the descriptor, then each badge, comma-joined.</summary>
        public string SpokenText { get; }

        /// <summary>Forces a control state; `null` reads the live framework. Never activates anything.</summary>
        public KrControlState? PreviewState
        {
            get => _previewState;
            set
            {
                _previewState = value;
                // Repaints at once, because setting a preview value raises no dependency-property
                // change.
                Refresh();
            }
        }

        /// <summary>
        /// Invoked when a property changes on the `dependency object`.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (!_built) return;
            // IsChecked is in this list because the marker, the wash and the high-contrast colours
            // all change with selection; no change here animates.
            if (ReferenceEquals(e.Property, IsCheckedProperty) || ReferenceEquals(e.Property, IsMouseOverProperty)
                || ReferenceEquals(e.Property, IsPressedProperty) || ReferenceEquals(e.Property, IsEnabledProperty)
                || ReferenceEquals(e.Property, IsKeyboardFocusedProperty)) Refresh();
        }

        private void Refresh()
        {
            // Same precedence as the toggle: preview, then disabled, pressed, hover, normal.
            var state = _previewState ?? (!IsEnabled ? KrControlState.Disabled : IsPressed ? KrControlState.Pressed : IsMouseOver ? KrControlState.Hover : KrControlState.Normal);
            var selected = IsChecked == true;
            // A Focused preview forces the ring on and other preview values hide it; with no
            // preview it follows KrFocus.ShowsRing.
            _ring.Visibility = (_previewState == KrControlState.Focused || _previewState == null && KrFocus.ShowsRing(this)) ? Visibility.Visible : Visibility.Collapsed;
            var highContrast = KrTheme.IsHighContrast;
            if (highContrast)
            {
                // WHY: Forced colours decide their own drawing and custom alpha has no meaning there — see KrToggle's mirrored high-contrast path.
                Opacity = 1;
                // A selected row fills with Highlight; the outline turns Highlight when the row is
                // selected, hovered or pressed, and is WindowText otherwise.
                _chrome.Background = selected ? SystemColors.HighlightBrush : SystemColors.WindowBrush;
                _chrome.BorderBrush = selected || state is KrControlState.Hover or KrControlState.Pressed ? SystemColors.HighlightBrush : SystemColors.WindowTextBrush;
                // No wash: Windows High Contrast answers hover and press with the outline alone.
                _wash.Background = Brushes.Transparent;
                // Disabled GrayText wins over selection; otherwise selected rows use HighlightText
                // so the text reads on the Highlight fill.
                var ink = state == KrControlState.Disabled ? SystemColors.GrayTextBrush : selected ? SystemColors.HighlightTextBrush : SystemColors.WindowTextBrush;
                _name.Foreground = ink;
                if (_descriptor is not null) _descriptor.TextBlock.Foreground = ink;
            }
            else
            {
                // Dims the whole row to 40 percent while disabled.
                Opacity = state == KrControlState.Disabled ? 0.4 : 1;
                // The card fill and transparent border stay fixed, so selection shows only through
                // the wash and the marker.
                _chrome.Background = KrColors.Brush(KrColor.Card);
                _chrome.BorderBrush = Brushes.Transparent;
                _name.Foreground = KrColors.Brush(KrColor.TextPrimary);
                if (_descriptor is not null) _descriptor.TextBlock.Foreground = KrColors.Brush(KrColor.TextSecondary);
                // Wash priority: a selected row gets AccentSoft whatever its pointer state;
                // otherwise a press tints at 0.07, a hover at 0.04, and rest is transparent.
                _wash.Background = selected ? KrColors.Brush(KrColor.AccentSoft)
                    : state == KrControlState.Pressed ? KrColors.Tint(KrColor.TextPrimary, 0.07)
                    : state == KrControlState.Hover ? KrColors.Tint(KrColor.TextPrimary, 0.04)
                    : Brushes.Transparent;
            }

            // The marker is redrawn last, on every pass, with the same high-contrast decision as
            // the colours above.
            DrawIndicator(selected, highContrast);
        }

        private void DrawIndicator(bool selected, bool highContrast)
        {
            // Cleared first, so the grid always holds either one outline circle or one filled
            // circle with a glyph.
            _indicator.Children.Clear();
            if (selected)
            {
                // The marker draws inside a filled circle, exactly the collection icon's treatment. A Windows-theme select clears the edge with the fill it sits on (the kit's shared drawing rule for a select control).
                var edge = highContrast ? (KrColor?)null : KrIndicator.SelectedEdge(KrTheme.AppearanceOf(KrTheme.Current));
                // The 1 pt edge is drawn only when KrIndicator.SelectedEdge returns a colour for
                // the current appearance; high contrast never gets an edge.
                _indicator.Children.Add(new System.Windows.Shapes.Ellipse { Fill = highContrast ? SystemColors.HighlightTextBrush : KrColors.Brush(KrColor.Accent), Stroke = edge is not null ? KrColors.Brush(edge.Value) : null, StrokeThickness = edge is not null ? 1 : 0 });
                // A 10 pt glyph over the 18 pt circle; in high contrast the colours invert to
                // Highlight on HighlightText.
                _indicator.Children.Add(new KrGlyph("\uE73E", 10, highContrast ? SystemColors.HighlightBrush : KrColors.Brush(KrColor.TextOnAccent)));
            }
            else
            {
                // An unselected row shows only a 1.5 pt outline with no fill.
                _indicator.Children.Add(new System.Windows.Shapes.Ellipse { Stroke = highContrast ? SystemColors.WindowTextBrush : KrColors.Brush(KrColor.Separator), StrokeThickness = 1.5 });
            }
        }

        /// <summary>
        /// reservedEnd is the extra trailing padding that keeps the content clear of the sibling
        /// preview button: 40 with a preview, 0 without.
        /// </summary>
        public KrVoiceRadio(string name, string? descriptor, IReadOnlyList<KrVoiceBadge> badges, string group, double reservedEnd)
        {
            _name = KrType.Text(name, KrTextStyle.Body, KrColor.TextPrimary);
            _name.FontWeight = FontWeights.SemiBold;
            _name.VerticalAlignment = VerticalAlignment.Center;

            // Badges wrap to a second line at the largest Dynamic Type sizes rather than overlapping the name, hence the `WrapPanel`, not a fixed `TextBlock`.
            var title = new WrapPanel { Orientation = Orientation.Horizontal };
            title.Children.Add(_name);
            // One KrBadge per entry, in list order, each 8 from the item before it and 2 above and
            // below; a badge listed twice renders twice.
            foreach (var badge in badges)
                title.Children.Add(new KrBadge(badge.Title(), badge.Tone(), badge.Glyph()) { Margin = KrLayout.Edges(8, 2, 0, 2) });

            var labels = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            labels.Children.Add(title);
            // A null or empty descriptor adds no element and leaves _descriptor null.
            if (!string.IsNullOrEmpty(descriptor))
            {
                // The descriptor is elided at a word boundary, the full description in the tooltip and spoken — never a character mid-word.
                _descriptor = new KrWordBoundaryText(descriptor, KrTextStyle.Caption, maxLines: 2, ink: KrColor.TextSecondary);
                _descriptor.Margin = KrLayout.Above(2);
                labels.Children.Add(_descriptor);
            }

            // The marker's fixed 18 by 18 square; DrawIndicator fills it.
            _indicator = new Grid { Width = IndicatorSize, Height = IndicatorSize, VerticalAlignment = VerticalAlignment.Center };
            var indicatorRow = new DockPanel { LastChildFill = true };
            // Docking the marker left with LastChildFill gives the labels all remaining width, 12
            // after the marker's margin, and the descriptor shortens against that width.
            DockPanel.SetDock(_indicator, Dock.Left);
            _indicator.Margin = KrLayout.After(12);
            indicatorRow.Children.Add(_indicator);
            indicatorRow.Children.Add(labels);

            // The row's Accent-soft selection wash, inside the chrome's 1 pt border and below the content.
            _wash = new Border { CornerRadius = KrLayout.Round(7) };
            // The wash is paint only and is never the hit target of a pointer event.
            _wash.IsHitTestVisible = false;

            // A radius of 8 with a 1 pt border, so the wash's radius of 7 follows the inner curve;
            // a MinHeight of 56 holds even for a one-line row.
            _chrome = new Border { CornerRadius = KrLayout.Round(8), BorderThickness = new Thickness(1), MinHeight = 56 };
            _chrome.SnapsToDevicePixels = true;
            var layers = new Grid();
            layers.Children.Add(_wash);
            // The content sits above the wash with 16 and 12 of padding; the trailing side adds
            // reservedEnd, giving 56 when a preview exists.
            layers.Children.Add(new Border { Padding = KrLayout.Edges(16, 12, 16 + reservedEnd, 12), Child = indicatorRow });
            _chrome.Child = layers;

            // The ring is a sibling of the chrome, drawn outside its bounds (the kit's one focus treatment): a destroying card owner — the sort placement lane — clips its cards' visuals, so a ring inside the chrome would be cut off (0.9.46).
            _ring = KrFocus.Ring(8);

            var root = new Grid();
            root.Children.Add(_chrome);
            // Added last so the ring draws above the chrome; its radius of 8 matches the chrome's
            // corners.
            root.Children.Add(_ring);

            // Empty parts are skipped. For example, name Ava, descriptor "Warm and clear" and
            // badges OnDevice and Premium give "Ava, Warm and clear, " followed by the two
            // localized badge titles, comma-joined. The descriptor here is always the full text,
            // never the shortened one.
            SpokenText = string.Join(", ", new[] { name, descriptor }.Where(part => !string.IsNullOrEmpty(part)).Concat(badges.Select(b => b.Title())));
            // Only radios with the same group string exclude each other.
            GroupName = group;
            Content = root;
            // Only the content above is drawn, so the primitive adds no bullet of its own beside
            // the custom marker.
            Template = KrButton.ContentOnlyTemplate();
            FocusVisualStyle = null; // the Krest ring is the focus indicator
            HorizontalContentAlignment = HorizontalAlignment.Stretch;
            // The automation name keeps the full descriptor even when the visible line is
            // shortened.
            AutomationProperties.SetName(this, SpokenText); // the reading path (see the type remark)
            _built = true;
            // The first paint, once _built allows OnPropertyChanged to repaint afterwards.
            Refresh();
        }
    }
}
