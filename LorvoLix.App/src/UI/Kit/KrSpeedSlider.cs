/*
 * Pairs a KrSlider with a right-aligned text readout in a two-column grid: the slider stretches
 * and the readout takes only its own width. Both the readout and the slider's spoken value pass
 * the slider value through the caller's mapping and, when requested, through
 * SpeedText.Approximate, so the number shown and the number announced agree.
 */
using System.Windows;
using System.Windows.Controls;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Kit;

/// <summary>
/// A slider that keeps a live readout of the speed it selects. The readout
/// and the slider's spoken value both show the multiplier returned by the
/// mapping passed to the constructor.
/// </summary>
public class KrSpeedSlider : Grid
{
    public KrSlider Slider { get; }

    private readonly System.Func<double, double> _multiplierFor;
    private readonly bool _approximate;
    private readonly TextBlock _readout;

    /// <summary>
    /// <paramref name="approximate"/> passes the shown multiplier through
    /// <see cref="SpeedText.Approximate(double)"/> before it is displayed or spoken.
    /// </summary>
    public KrSpeedSlider(string accessibleName,
        System.Func<double, double> multiplierFor,
        double minimum = 0, double maximum = 1.0,
        double value = 0.5, bool approximate = false)
    {
        // A mapping is required; null throws before any child is built.
        _multiplierFor = multiplierFor ?? throw new System.ArgumentNullException(nameof(multiplierFor));
        _approximate = approximate;

        // The SpokenValue lambda receives the slider value and speaks it through the same Shown
        // mapping the readout uses.
        Slider = new KrSlider(accessibleName, minimum, maximum, value)
        {
            SpokenValue = shown  => SpeedText.Spoken(Shown(shown)),
            VerticalAlignment = VerticalAlignment.Center,
        };

        _readout = KrType.Text(string.Empty, KrTextStyle.CaptionStrong, KrColor.TextPrimary);
        _readout.VerticalAlignment = VerticalAlignment.Center;
        _readout.TextAlignment = TextAlignment.Right;
        // MinWidth 44 keeps the readout column at least that wide, so short texts do not widen the
        // slider.
        _readout.MinWidth = 44;
        _readout.Margin = KrLayout.Before(12);

        ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        SetColumn(Slider, 0);
        SetColumn(_readout, 1);
        Children.Add(Slider);
        Children.Add(_readout);

        Slider.ValueChanged += (_, _) => UpdateReadout();
        // The constructor's value was set before the handler was attached, so the first readout is
        // written here.
        UpdateReadout();
    }

    /// <summary>The multiplier as the engine will actually run, rounded for display.</summary>
    private double Shown(double value)
    {
        // For example, with a mapping that doubles its input, a slider value of 0.5 gives a raw
        // multiplier of 1 before any approximation.
        double raw = _multiplierFor(value);
        return _approximate ? SpeedText.Approximate(raw) : raw;
    }

    /// <summary>The text beside the control.</summary>
    public string ReadoutText => _readout.Text;

    private void UpdateReadout() =>
        _readout.Text = SpeedText.Multiplier(Shown(Slider.Value));
}
