/*
 * Replaces symbol and private-use characters with spaces so search text skips them, while every
 * other character keeps the same UTF-16 offset.
 */
namespace LorvoLix.Core.DocumentViewer;

using System.Text;

/// <summary>
/// Characters with no place in a search section: the object replacement
/// character, bullets, box and check marks and private-use symbol-font glyphs.
/// They are replaced by spaces of the same UTF-16 length, so offsets keep
/// matching the text.
/// </summary>
public static class SilentMarks
{
    /// <summary>
    /// Holds Unicode scalar values, compared against Rune values rather than chars.
    /// </summary>
    static readonly HashSet<int> Marks = new()
    {
        0xFFFC, 0x2022, 0x25E6, 0x25AA, 0x25AB, 0x25A0, 0x25A1, 0x25CF, 0x25CB,
        0x25BA, 0x25B6, 0x27A2, 0x27A4, 0x2713, 0x2714,
    };

    /// <summary>Whether a scalar value is silenced.</summary>
    public static bool IsSilent(int scalar) => Marks.Contains(scalar)
        || scalar is >= 0xE000 and <= 0xF8FF   // Private Use
        || scalar is >= 0xF0000 and <= 0x10FFFF;

    public static string Silenced(string text)
    {
        // A first pass returns the input unchanged when there is nothing to replace, so no copy is
        // made.
        bool any = false;
        foreach (Rune rune in text.EnumerateRunes())
            if (IsSilent(rune.Value)) { any = true; break; }
        if (!any) return text;
        var builder = new StringBuilder(text.Length);
        // A scalar may span two UTF-16 units; replace it by as many spaces so
        // the offsets stay the same.
        foreach (Rune rune in text.EnumerateRunes())
        {
            // A supplementary-plane private-use character such as U+F0000 is two UTF-16 units and
            // becomes two spaces. U+2022 becomes one.
            if (IsSilent(rune.Value)) builder.Append(' ', rune.Utf16SequenceLength);
            else builder.Append(rune.ToString());
        }
        return builder.ToString();
    }
}
