/*
 * Shows one chip per player-size preset above a fixed-height preview of the playback controls
 * drawn at the stored scale. Clicking a chip goes through Write, which stores that preset's scale
 * and calls Sync. Sync checks the chip nearest the stored scale and rebuilds the preview picture,
 * with _syncing set so that the chip events it raises are ignored. The preview's height is worked
 * out once in the constructor from the largest preset. Its accessibility peer presents it as a
 * single image with no children.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;

namespace LorvoLix.App.UI.Setup;

/// <summary>
/// The size of the playback controls, with a picture of them at that size.
/// </summary>
internal sealed class SetupPlayerStep : SetupStepView
{
    private const string Group = "setup-player-size";

    /// <summary>
    /// Chips keyed by their preset scale; Sync checks the one whose key equals the nearest preset.
    /// </summary>
    private readonly Dictionary<double, KrChip> _chips = new();
    private readonly Border _preview;
    private bool _syncing;

    public SetupPlayerStep(SetupEnvironment environment) : base(environment)
    {
        var sizes = new KrGroupPanel { Orientation = Orientation.Horizontal, Margin = KrLayout.Below(16) };
        AutomationProperties.SetName(sizes, Loc.L("Player size"));
        foreach (var (title, scale) in AppSettings.SizePresets)
        {
            var chip = new KrChip(Loc.L(title), Group) { Margin = KrLayout.After(4) };
            var value = scale;
            // Checked also fires when Sync checks a chip, and Write returns early then because
            // _syncing is set.
            chip.Checked += (_, _) => Write(value);
            _chips[scale] = chip;
            sizes.Children.Add(chip);
        }

        // The frame has to stand in for the largest size: it is measured once,
        // up front, which is what keeps the preview from pushing the window
        // bigger as the size changes.
        _preview = new PictureFrame { Height = ReservedHeight() };
        // A preview wider than the card scrolls sideways instead of widening
        // it; its height is already reserved.
        _preview.Child = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };
        // The name is set on the frame, whose peer reports an image, so assistive technology hears
        // one picture with this name.
        AutomationProperties.SetName(_preview, Loc.L("The player, at the size you have chosen"));
        var stack = new StackPanel();
        stack.Children.Add(sizes);
        stack.Children.Add(_preview);
        // Uses the same 2 × 348 width as the reading and key helper steps, so moving between them
        // does not change the layout width.
        var card = new KrCard(stack, 16) { Width = 2 * 348 };
        Content = card;
    }

    public override string StepTitle => Loc.L("Choose the player's size");

    public override string StepSubtitle => Loc.L("It shows while LorvoLix reads. "
        + "Drag the player anywhere, or hold Ctrl and scroll over it to resize it.");

    /// <summary>
    /// The player's scale the preview is showing.
    /// </summary>
    internal double PreviewScale { get; private set; }

    public override void DidAppear() => Sync();

    private void Sync()
    {
        _syncing = true;
        var stored = Environment.Settings.Settings.PlaybackControlsScale;

        // Only the presets are choosable, so a stored value that is not one of
        // them selects the nearest.
        var nearest = AppSettings.SizePresets
            .OrderBy(p => Math.Abs(p.Multiplier - stored))
            .First().Multiplier;
        // With presets at 0.8, 1.0 and 1.25 and a stored 1.1, the distances are 0.3, 0.1 and 0.15,
        // so the 1.0 chip is checked.
        foreach (var (scale, chip) in _chips)
            chip.IsChecked = scale == nearest;

        // The preview uses the stored scale itself rather than the nearest preset. A scale of 1.37
        // set by Ctrl-scrolling is drawn at 1.37 while the nearest preset's chip is checked.
        PreviewScale = stored;
        ((ScrollViewer)_preview.Child!).Content = PlayerPicture(stored);
        _syncing = false;
    }

    /// <summary>
    /// Stores the chip's scale and re-syncs at once, so the preview redraws at the new size.
    /// </summary>
    private void Write(double scale)
    {
        if (_syncing) return;
        Environment.Settings.Mutate(s => s.PlaybackControlsScale = scale);
        Sync();
    }

    /// <summary>
    /// What the player looks like at <paramref name="scale"/>: its drawing
    /// with its shadow, without working buttons.
    /// </summary>
    private static FrameworkElement PlayerPicture(double scale)
    {
        // If PreviewPill returns something other than a Border, it is shown as it is, without a
        // shadow.
        var pill = PlaybackControlsVisual.PreviewPill(scale);
        if (pill is not Border fill)
            return pill;
        var card = KrFloatingSurface.Shadowed(fill);
        // When the shadowed surface is a Grid with a Border underneath, that border's corners are
        // set from the pill's top-left radius times the scale, so at a radius of 12 and scale 1.5
        // it gets 18 before KrLayout.Round.
        if (card is Grid g && g.Children.Count > 1 && g.Children[0] is Border plate)
        {
            plate.CornerRadius = KrLayout.Round(fill.CornerRadius.TopLeft * scale);
        }
        // Centred, so smaller scales sit in the middle of the frame reserved for the largest.
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        return card;
    }

    /// <summary>
    /// How tall the preview has to be: the largest size it will ever show,
    /// with room for the box's own shadow and the horizontal bar a scrolled
    /// preview draws.
    /// </summary>
    private static double ReservedHeight()
    {
        // The picture is measured with unlimited room, so it reports its natural height. With,
        // say, 56.4 for the picture and a 17-unit scroll bar, the frame gets ceil(73.4) = 74.
        var largest = AppSettings.SizePresets.Max(p => p.Multiplier);
        var preview = PlayerPicture(largest);
        preview.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
        return Math.Ceiling(preview.DesiredSize.Height + SystemParameters.HorizontalScrollBarHeight);
    }

    private sealed class PictureFrame : Border
    {
        /// <summary>
        /// Replaces the default peer so the frame is exposed as one image instead of a tree of
        /// controls.
        /// </summary>
        protected override AutomationPeer OnCreateAutomationPeer() => new PicturePeer(this);

        private sealed class PicturePeer(PictureFrame owner) : FrameworkElementAutomationPeer(owner)
        {
            protected override AutomationControlType GetAutomationControlTypeCore() =>
                AutomationControlType.Image;

            protected override string GetClassNameCore() => "PlayerSizePreview";

            // A picture, not a control: its children would only double-announce
            // the playback controls' own accessibility.
            protected override List<AutomationPeer>? GetChildrenCore() => null;
        }
    }
}
