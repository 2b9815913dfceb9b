/*
 * Tells a Hebrew text layer stored back to front from one stored in reading order by where the
 * final letter forms sit: at the end of a word in real Hebrew, at its start when every word was
 * written reversed.
 */
namespace LorvoLix.Core.DocumentViewer;

/// <summary>
/// Some PDFs store Hebrew in visual order, so the extracted words come out reversed ("םולש" for
/// "שלום"). Such a text layer must not be read aloud; the page is recognized instead.
/// </summary>
public static class ReversedHebrew
{
    /// <summary>The five letters with a final form, in their final forms.</summary>
    const string FinalForms = "ךםןףץ";

    /// <summary>
    /// True when more Hebrew words start with a final form than end with one. Text without
    /// Hebrew, or whose words show neither, is not reversed.
    /// </summary>
    public static bool IsReversed(string text)
    {
        int forward = 0, backward = 0;
        foreach (var word in Words(text ?? string.Empty))
        {
            if (word.Length < 2) continue;
            if (FinalForms.Contains(word[^1])) forward++;
            if (FinalForms.Contains(word[0])) backward++;
        }
        return backward > forward;
    }

    /// <summary>The runs of Hebrew letters in the text; points and cantillation marks between
    /// letters neither break a word nor count as its letters.</summary>
    static IEnumerable<string> Words(string text)
    {
        var word = new System.Text.StringBuilder();
        foreach (var c in text)
        {
            if (c is >= '\u05D0' and <= '\u05EA')
                word.Append(c);
            else if (c is >= '\u0591' and <= '\u05C7' && word.Length > 0)
                continue;
            else if (word.Length > 0)
            {
                yield return word.ToString();
                word.Clear();
            }
        }
        if (word.Length > 0) yield return word.ToString();
    }
}
