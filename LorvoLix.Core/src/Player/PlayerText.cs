/*
 * Decides, one caption line at a time, whether text reads right to left by finding its first
 * strong character: a Hebrew or Arabic code point means yes, any other letter means no.
 */
namespace LorvoLix.Core.Player;

/// <summary>
/// Direction of a caption line, pure BCL. WinUI's player owns the caption views (for
/// Space-to-seek) and needs the same signal the library browser shows: anchor the text
/// to its right edge when the line reads right-to-left.
/// </summary>
public static class PlayerText
{
    /// <summary>
    /// True when the text should be laid out and anchored right-to-left - the first
    /// strong (letter) character is a Hebrew/Arabic one. Decided per line rather than
    /// per flow so a Hebrew line in an English cue still aligns the way Hebrew reads.
    /// </summary>
    public static bool StartsRightToLeft(string? text)
    {
        if (string.IsNullOrEmpty(text))
            return false;
        // Digits, spaces and punctuation are skipped, so "12. " followed by Hebrew still returns
        // true, while "(Hi" stops at H and returns false.
        foreach (char c in text)
        {
            // Checked before IsLetter because Hebrew and Arabic letters are letters too; any code
            // point in these ranges counts, even an Arabic-Indic digit.
            if (IsRightToLeft(c)) return true;
            if (char.IsLetter(c)) return false;
        }
        return false;
    }

    private static bool IsRightToLeft(char c)
        => c is >= '\u0590' and <= '\u05FF'      // Hebrew
            or >= '\u0600' and <= '\u08FF'       // Arabic
            or >= '\uFB1D' and <= '\uFB4F'       // Hebrew presentation forms
            or >= '\uFB50' and <= '\uFDFF'       // Arabic presentation forms A
            or >= '\uFE70' and <= '\uFEFF';      // Arabic presentation forms B
}
