/*
 * Shortens text at word boundaries so it fits a width or a line count measured by the caller.
 * Candidates lists the full text, when it has no more than maxWords words, followed by ever
 * shorter word prefixes that end in an ellipsis. Fit and FitLines turn their limit into a
 * predicate, and Choose binary-searches the list for the widest candidate that passes. If even the
 * shortest candidate fails, the result flags that a character trim is still needed.
 */
namespace LorvoLix.Core.Design;

/// <summary>Chooses the widest overflow text that still stops at a spoken-word boundary.</summary>
public static class WordBoundaryCut
{
    public const string Ellipsis = "…";
    /// <summary>
    /// This default applies only to direct calls of Candidates; Fit and FitLines default to no word
    /// limit.
    /// </summary>
    public const int DefaultMaxWords = 24;

    /// <summary>
    /// Every text the resolver may choose from, widest first. Candidates hold the same remaining
    /// character run and differ only by omitted trailing words, so a monotonic measurement can choose
    /// the same result as checking every candidate one by one.
    /// </summary>
    public static IReadOnlyList<string> Candidates(string text, int maxWords = DefaultMaxWords)
    {
        text ??= "";
        var words = Words(text);
        // Text with one word or none has no shorter boundary, so the text itself is the only
        // candidate.
        if (words.Count <= 1 || maxWords <= 0)
            return [text];

        var result = new List<string>(Math.Min(words.Count, maxWords) + 1);
        // With more words than maxWords, the full text is left out. For example, 30 words and a
        // maxWords of 24 give prefixes of 24 words down to 1 word. Five words give the full text
        // and then prefixes of 4 down to 1.
        if (words.Count <= maxWords)
            result.Add(text);
        for (var count = Math.Min(words.Count - 1, maxWords); count >= 1; count--)
            result.Add(Shortened(words, count));
        return result;
    }

    public static WordBoundaryFit Fit(string text, Func<string, double> measure, double limit, int maxWords = int.MaxValue)
    {
        ArgumentNullException.ThrowIfNull(measure);
        // The measure must never rate a shorter candidate wider than a longer one, or the binary
        // search can skip a candidate that fits.
        return Choose(text, maxWords, candidate => measure(candidate) <= limit);
    }

    public static WordBoundaryFit FitLines(
        string text, Func<string, double> measureWidth, double maxWidth, int maxLines, int maxWords = int.MaxValue)
    {
        ArgumentNullException.ThrowIfNull(measureWidth);
        // A line limit below one is treated as one line.
        var lines = Math.Max(1, maxLines);
        return Choose(text, maxWords, candidate => LineCount(candidate, measureWidth, maxWidth) <= lines);
    }

    /// <summary>The greedy line count: add the next word when it still fits, otherwise wrap.</summary>
    public static int LineCount(string text, Func<string, double> measureWidth, double maxWidth)
    {
        var words = Words(text);
        // Empty text still occupies one line.
        if (words.Count == 0)
            return 1;
        // A width of NaN or infinity means nothing wraps.
        if (double.IsInfinity(maxWidth) || double.IsNaN(maxWidth))
            return 1;

        var lines = 1;
        var current = "";
        foreach (var word in words)
        {
            // A word wider than the whole line can never fit, so int.MaxValue makes every line
            // limit fail.
            if (measureWidth(word) > maxWidth)
                return int.MaxValue;
            var joined = current.Length == 0 ? word : current + " " + word;
            // The whole current line is measured with the new word, not word widths added
            // together. With character counts and a width of 10, "aaa bbb ccc" gives "aaa bbb" at
            // 7, and then 11 wraps, so the count is 2.
            if (measureWidth(joined) <= maxWidth)
            {
                current = joined;
            }
            else
            {
                lines++;
                current = word;
            }
        }
        return lines;
    }

    /// <summary>
    /// Index of the first candidate whose predicate holds, for a candidate list ordered so the predicate
    /// is monotonic — once a candidate fits, every later one fits. Uses a binary search, which measures
    /// a logarithmic number of candidates where the linear search measures every one.
    /// Returns -1 when there are no candidates, and the last index when none fits.
    /// </summary>
    public static int FirstFitting(IReadOnlyList<string> candidates, Func<string, bool> fits) =>
        Search(candidates, fits).Index;

    /// <summary>
    /// Found is false when no candidate passes; the index then points to the last and shortest
    /// candidate.
    /// </summary>
    private static (int Index, bool Found) Search(IReadOnlyList<string> candidates, Func<string, bool> fits)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        ArgumentNullException.ThrowIfNull(fits);
        if (candidates.Count == 0)
            return (-1, false);

        int low = 0, high = candidates.Count - 1;
        // If the shortest candidate fails, monotonicity means every candidate fails, so the loop
        // is skipped.
        if (!fits(candidates[high]))
            return (high, false);
        // Invariant: candidates[high] fits and nothing before low fits. For example, with five
        // candidates that fit from index 3: mid 2 fails, so low is 3; mid 3 fits, so high is 3;
        // the result is 3.
        while (low < high)
        {
            var mid = (low + high) / 2;
            if (fits(candidates[mid]))
                high = mid;
            else
                low = mid + 1;
        }
        return (low, true);
    }

    /// <summary>
    /// Runs of breaking whitespace count as one separator, and leading or trailing whitespace
    /// produces no empty words.
    /// </summary>
    public static IReadOnlyList<string> Words(string text)
    {
        var words = new List<string>();
        if (string.IsNullOrEmpty(text))
            return words;

        var start = -1;
        for (var index = 0; index < text.Length; index++)
        {
            var breakingSpace = IsBreakingSpace(text[index]);
            if (breakingSpace && start >= 0)
            {
                words.Add(text[start..index]);
                start = -1;
            }
            else if (!breakingSpace && start < 0)
            {
                start = index;
            }
        }
        if (start >= 0)
            words.Add(text[start..]);
        return words;
    }

    /// Whitespace other than the non-breaking spaces, which stay inside words.
    private static bool IsBreakingSpace(char c) => char.IsWhiteSpace(c) && c is not '\u00A0' and not '\u2007' and not '\u202F';

    /// The first words joined with single spaces, trailing punctuation and spaces trimmed, then the
    /// ellipsis. (A word's own inner punctuation stays inside the word.)
    private static string Shortened(IReadOnlyList<string> words, int count)
    {
        var joined = string.Join(' ', words.Take(count));
        // Trailing commas, dashes and spaces are removed before the ellipsis, so the one-word
        // prefix of "Hello, world" becomes "Hello…".
        return joined.TrimEnd(TrailingPunctuation) + Ellipsis;
    }

    private static readonly char[] TrailingPunctuation = [',', '.', ':', ';', '-', '–', '—', '־', ' ', '،'];

    private static WordBoundaryFit Choose(string text, int maxWords, Func<string, bool> fits)
    {
        text ??= "";
        var candidates = Candidates(text, maxWords);
        var (index, found) = Search(candidates, fits);
        // Candidates always holds at least one entry, so the index is never -1 here.
        var chosen = candidates[index];
        // A single word that fails keeps the original text, so IsShortened is false while
        // NeedsCharacterTrim is true.
        return new WordBoundaryFit(chosen, chosen != text, !found);
    }
}

/// <summary>A text and whether a preferred source text had to be shortened to it.</summary>
public sealed record WordBoundaryFit(string Text, bool IsShortened, bool NeedsCharacterTrim);
