/*
 * Holds what the shortcut column of one tray row shows: the chord the user set and, while a keypad
 * is connected, the keypad button that reaches the same action. Display joins the two, the button
 * first, and gives null when neither is left, so the row can switch its shortcut column off.
 */
namespace LorvoLix.App.UI.Tray;

/// <summary>
/// The chord and keypad button beside one tray row. Kept as one value so that setting one never
/// wipes out the other.
/// </summary>
public record struct TrayShortcut(string? Chord, int? KeypadButton)
{
    /// <summary>Right-to-left mark: keeps the button's digit at the reading start of the column.</summary>
    private const char Rlm = '\u200F';

    /// <summary>
    /// The column text, for example "1 · Ctrl+Shift+R", or null when there is neither a chord nor
    /// a button.
    /// </summary>
    public readonly string? Display(bool rightToLeft)
    {
        var chord = string.IsNullOrEmpty(Chord) ? null : Chord;
        if (KeypadButton is not { } button)
            return chord;

        var digit = button.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (rightToLeft)
            digit = Rlm + digit + Rlm;
        return chord is null ? digit : digit + " · " + chord;
    }
}
