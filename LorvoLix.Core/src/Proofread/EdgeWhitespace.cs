/*
 * Measures and restores the white space at the two ends of a text, so a corrected piece can get
 * back the original's leading and trailing blanks while its middle stays as returned. Lengths
 * feeds KeepingEdges, and Same compares two texts after unifying line endings and trimming.
 */
namespace LorvoLix.Core.Proofread;

/// <summary>
/// The blank space around a text. The model often strips it off, or adds some of
/// its own, so the original's is put back around the corrected text.
/// </summary>
public static class EdgeWhitespace
{
    /// <summary>How much white space a text begins and ends with.</summary>
    public static (int Leading, int Trailing) Lengths(string text)
    {
        var leading = 0;
        while (leading < text.Length && char.IsWhiteSpace(text[leading]))
            leading++;

        // All blank. There is then nothing to put back or take off.
        if (leading == text.Length)
            return (0, 0);

        var trailing = 0;
        // This loop cannot run past the start: the check above proves there is at least one
        // non-blank character, so the loop stops there. Example: "  abc\n" gives (2, 1).
        while (char.IsWhiteSpace(text[^(trailing + 1)]))
            trailing++;

        return (leading, trailing);
    }

    /// <summary>The text with its white space taken off.</summary>
    public static string Trim(string text) => text.Trim();

    /// <summary>
    /// The corrected text with the original's white space put back in place of the
    /// model's. The middle is left exactly as the corrector wrote it.
    /// </summary>
    public static string KeepingEdges(string original, string text)
    {
        var (leading, trailing) = Lengths(original);
        if (string.IsNullOrWhiteSpace(original))
            return text;

        // Example: original "  abc\n" and text "ABC " give "  ABC\n". A whitespace-only original
        // returns the text as given, with no edges added.
        return original[..leading] + Trim(text) + original[^trailing..];
    }

    /// <summary>
    /// Whether two texts are the same apart from their white space and line endings.
    /// A model that strips the blank space off is treated as not having changed anything.
    /// </summary>
    public static bool Same(string a, string b) => Normalize(a) == Normalize(b);

    /// <summary>
    /// CRLF and lone CR both become LF before trimming, so texts that differ only in line-ending
    /// style inside also compare equal.
    /// </summary>
    private static string Normalize(string text) =>
        text.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
}
