/*
 * Formats playback speed and remaining time as culture-invariant text. Number normalises a
 * multiplier, and Multiplier and Spoken build on it. Duration builds the clock that TimeLeft puts
 * inside a localised phrase. Both direction-sensitive strings pass through
 * InterfaceDirection.Isolate.
 */
using System.Globalization;
using LorvoLix.Core.Localization;

namespace LorvoLix.Core.Design;

/// <summary>Playback multipliers and remaining time as invariant, directional text.</summary>
public static class SpeedText
{
    /// The number part of a multiplier: at most two fractional digits, trailing zeros removed.
    public static string Number(double multiplier)
    {
        // Non-finite input reads as normal speed, so the text never shows NaN or infinity.
        if (double.IsNaN(multiplier) || double.IsInfinity(multiplier))
            multiplier = 1.0;
        // The value is rounded to hundredths before formatting. For example, 1.5 becomes "1.50",
        // then "1.5" after the trim, and 2.0 becomes "2.00", then "2.", then "2".
        var rounded = Math.Round(multiplier * 100, MidpointRounding.AwayFromZero) / 100;
        var text = rounded.ToString("0.00", CultureInfo.InvariantCulture).TrimEnd('0');
        return text.EndsWith('.') ? text[..^1] : text;
    }

    /// The number with the multiplication sign, isolated for the interface direction.
    public static string Multiplier(double multiplier) => InterfaceDirection.Isolate(Number(multiplier) + "×");

    /// The spoken multiplier; normal speed is named rather than read as "one times".
    public static string Spoken(double multiplier)
    {
        var number = Number(multiplier);
        // The comparison works on the rounded text, so 0.999 also reads as normal speed.
        return number == "1" ? Loc.L("Normal speed") : Loc.L("{0} times", number);
    }

    /// The multiplier rounded to five-hundredths below double speed, to a tenth at or above.
    public static double Approximate(double multiplier)
    {
        if (double.IsNaN(multiplier) || double.IsInfinity(multiplier))
            return 1.0;
        // For example, 1.37/0.05 = 27.4 rounds to 27, giving 1.35, and 2.46/0.1 = 24.6 rounds to
        // 25, giving 2.5. The product is not rounded again, so it can carry binary floating-point
        // error.
        var step = multiplier < 2 ? 0.05 : 0.1;
        return Math.Round(multiplier / step, MidpointRounding.AwayFromZero) * step;
    }

    /// A remaining duration as an invariant clock; an hour or more adds a prefix of whole hours.
    public static string Duration(TimeSpan remaining)
    {
        // Seconds are rounded and negatives clamp to zero. For example, 3725.4 s gives 1:02:05,
        // and 65 s gives 01:05.
        var total = (long)Math.Max(0, Math.Round(remaining.TotalSeconds, MidpointRounding.AwayFromZero));
        var hours = total / 3600;
        var minutes = total % 3600 / 60;
        var seconds = total % 60;
        return hours > 0
            ? $"{hours}:{minutes:00}:{seconds:00}"
            : $"{minutes:00}:{seconds:00}";
    }

    /// The time-left text: the remaining duration, isolated for the interface direction.
    public static string TimeLeft(TimeSpan remaining) => Loc.L("{0} left at this speed", InterfaceDirection.Isolate(Duration(remaining)));
}
