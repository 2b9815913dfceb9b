/*
 * Limits a slider to the range 0 to 1 and gives it an automation peer that reports the value as a
 * whole percentage. The percentage is given both as the item status and after the accessible name.
 */
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI;

// A slider over a fraction between 0 and 1 whose assistive technology announces the same
// number the control shows: the peer's default values are computed separately from the
// slider's own range, so a screen reader would have read a decimal against a percentage.
internal sealed class PercentSlider : Slider
{
    public PercentSlider()
    {
        Minimum = 0;
        Maximum = 1;
    }

    protected override AutomationPeer OnCreateAutomationPeer() => new PercentSliderPeer(this);

    private sealed class PercentSliderPeer(PercentSlider slider) : SliderAutomationPeer(slider)
    {
        protected override string GetItemStatusCore() => Percent(slider.Value);

        protected override string GetNameCore()
        {
            var name = base.GetNameCore();
            var percent = Percent(slider.Value);
            // With no name set, the percentage alone is the name. Otherwise a name of Speed reads
            // as "Speed, 46%".
            return string.IsNullOrEmpty(name) ? percent : name + ", " + percent;
        }

        /// <summary>
        /// Clamps, scales and rounds: 0.456 gives 45.6 and reads as "46%", while 1.3 clamps to 1
        /// and reads as "100%". Math.Round rounds halves to even, so 0.125 gives 12.5 and reads as
        /// "12%".
        /// </summary>
        private static string Percent(double value) =>
            InterfaceDirection.Isolate($"{(int)System.Math.Round(System.Math.Clamp(value, 0, 1) * 100)}%");
    }
}
