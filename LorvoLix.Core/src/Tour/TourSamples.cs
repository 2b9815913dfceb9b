/*
 * Holds the tour's sample content, with each string passed through Loc.L. The canned helpers
 * compare incoming text with the sample article or the proofread sample, ignoring whitespace, and
 * return prepared answers instead of calling a real service. WriteSampleDocument writes a Markdown
 * sample under LorvoLix/Tour, and IsSampleDocument recognises a path in that folder by its last
 * two folder names. SummaryStream replays a finished summary as Started, then word chunks, then
 * Finished, so the tour can show streaming output without a live summariser.
 */
using System.Runtime.CompilerServices;
using System.Text;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Summary;

namespace LorvoLix.Core.Tour;

/// <summary>Sample texts, canned replies and the sample document the tour uses.</summary>
public static class TourSamples {
    /// <summary>
    /// Each sample property calls Loc.L on every read, so it follows the current language rather
    /// than a cached value.
    /// </summary>
    public static string SelectionSentence => Loc.L("LorvoLix reads aloud any text you select.");

    public static string PauseParagraph => Loc.L("Reading is easier when you can stop and think. Pause the voice whenever you like, and carry on from the same word. Nothing is lost.");

    public static string HighlightSentence => Loc.L("Each word lights up as it is read, so your eyes always know where to look.");

    public static string ScreenHeadline => Loc.L("The library opens at eight");

    public static string ScreenBody => Loc.L("This week you can borrow new books, and on Friday there is a story hour for children.");

    public static string RegionCard => Loc.L("Only this card is read. The text around it stays quiet.");

    public static string RegionDecoy => Loc.L("This line is outside the frame, so it is not read.");

    /// <summary>A paragraph in the language other than the one being translated into.</summary>
    public static string ForeignParagraph(string translatingInto) =>
        translatingInto.StartsWith("en", StringComparison.OrdinalIgnoreCase)
            ? "קריאה בקול עוזרת להרבה אנשים להבין טקסט טוב יותר. עם קלי אפשר לשמוע כל טקסט שעל המסך."
            : "Reading out loud helps many people understand a text better. With LorvoLix, any text on the screen can be heard.";

    /// <summary>
    /// True when translating into English, because the paragraph returned is then the Hebrew one.
    /// </summary>
    public static bool ForeignParagraphIsRightToLeft(string translatingInto) =>
        translatingInto.StartsWith("en", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The input that CannedProofread recognises. ProofreadCorrected below is what it returns for
    /// it.
    /// </summary>
    public static string ProofreadText => Loc.L("Yesterday I went to the libary and red a realy intresting book about space.");

    public static string ProofreadCorrected => Loc.L("Yesterday I went to the library and read a really interesting book about space.");

    public static string SummaryTitle => Loc.L("Why we need bees");

    /// <summary>
    /// The article that CannedSummary recognises. Summary gives one canned result per length.
    /// </summary>
    public static string SummaryArticle => Loc.L("Bees do much more than make honey. As they move from flower to flower, they carry pollen that helps plants make fruit and seeds. About a third of the food we eat depends on this work. In recent years there are fewer bees, because of pesticides, disease and the loss of wild flowers. Farmers and cities are now planting flowers along roads and on roofs, and using fewer chemicals, to help the bees come back.");

    /// <summary>
    /// Brief and Short have their own texts, and every other SummaryLength value falls through to
    /// the longest one.
    /// </summary>
    public static string Summary(SummaryLength length) => length switch
    {
        SummaryLength.Brief => Loc.L("Bees pollinate the plants we eat, and there are fewer of them, so people are helping them come back."),
        SummaryLength.Short => Loc.L("Bees carry pollen that helps plants make fruit. A third of our food depends on them. There are fewer bees now, so people are planting flowers and using fewer chemicals."),
        _ => Loc.L("Bees do more than make honey: they carry pollen that lets plants make fruit and seeds, and about a third of our food depends on it. Pesticides, disease and fewer wild flowers have cut their numbers. Farmers and cities are planting flowers and using fewer chemicals to bring them back."),
    };

    /// <summary>The canned summary when the text is the sample article, else null.</summary>
    public static string? CannedSummary(string text, SummaryLength length) =>
        Matches(text, SummaryArticle) ? Summary(length) : null;

    /// <summary>The corrected sample when the text is the proofread sample, else null.</summary>
    public static string? CannedProofread(string text) => Matches(text, ProofreadText) ? ProofreadCorrected : null;

    /// <summary>Whether the text equals the sample, ignoring differences in whitespace.</summary>
    public static bool Matches(string text, string sample) => string.Equals(
        Normalized(text), Normalized(sample), StringComparison.Ordinal);

    /// <summary>
    /// A null separator splits on any whitespace, and empty entries are dropped before rejoining
    /// with single spaces, so "  a\n b " becomes "a b". Case and punctuation still have to match
    /// exactly.
    /// </summary>
    private static string Normalized(string text) =>
        string.Join(' ', text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    public static string SampleHeading => Loc.L("A short guide to listening");

    /// <summary>The folder the sample document is written to.</summary>
    public static string SampleFolder(string? root = null) =>
        Path.Combine(root ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorvoLix", "Tour");

    /// <summary>Writes the sample document and returns its path.</summary>
    public static string WriteSampleDocument(string? root = null)
    {
        var folder = SampleFolder(root);
        Directory.CreateDirectory(folder);
        // The file name is the localized title plus .md, so each language gets its own file in the
        // same folder.
        var named = Path.Combine(folder, $"{Loc.L("LorvoLix sample document")}.md");
        string[] lines =
        {
            $"# {SampleHeading}",
            "",
            Loc.L("This is a sample document. LorvoLix opened it in its own window, and it reads it to you."),
            "",
            Loc.L("Watch the page: the word being read is highlighted, and the page turns by itself."),
            "",
            Loc.L("Click any word, and the reading jumps there."),
            "",
            Loc.L("Your own files open the same way: PDF, Word, EPUB books, and even scanned pages."),
        };
        // The text is written to a .tmp file first and then moved over the final name with
        // overwrite. A partly written file therefore never sits under the real name, and an
        // earlier copy is replaced. Lines are joined with \n, a newline ends the file, and the
        // encoding writes a UTF-8 byte-order mark.
        var temporary = named + ".tmp";
        File.WriteAllText(temporary, string.Join("\n", lines) + "\n", new UTF8Encoding(true));
        File.Move(temporary, named, true);
        return named;
    }

    /// <summary>Whether the path lies in the sample document's folder.</summary>
    public static bool IsSampleDocument(string? path)
    {
        // A null or empty path is never a sample document.
        if (string.IsNullOrEmpty(path)) return false;
        // A relative path is resolved against the current directory before its folders are
        // checked.
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        return folder != null
            && string.Equals(Path.GetFileName(folder), "Tour", StringComparison.OrdinalIgnoreCase)
            && string.Equals(Path.GetFileName(Path.GetDirectoryName(folder)), "LorvoLix", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Streams a ready summary three words at a time, with a short pause between chunks.</summary>
    public static async IAsyncEnumerable<SummaryEvent> SummaryStream(
        string summary,
        TimeSpan? pace = null,
        [EnumeratorCancellation] CancellationToken ct = default)
    {
        // The default pause between chunks is 60 ms.
        var beat = pace ?? TimeSpan.FromMilliseconds(60);
        // Started is always the first event, even for an empty summary.
        yield return new SummaryEvent.Started(null, null);
        // The text is split on single spaces only, so two spaces in a row produce an empty word.
        // For seven words, chunks start at offsets 0, 3 and 6 and hold 3, 3 and 1 words.
        var words = summary.Split(' ');
        for (var offset = 0; offset < words.Length; offset += 3)
        {
            // A zero or negative pace skips the delay, so every chunk is produced at once.
            if (beat > TimeSpan.Zero)
            {
                await Task.Delay(beat, ct).ConfigureAwait(false);
            }
            // Cancellation is checked on every chunk, including when no delay ran.
            ct.ThrowIfCancellationRequested();
            var end = Math.Min(offset + 3, words.Length);
            var chunk = string.Join(' ', words[offset..end]);
            // Every chunk after the first starts with a space, so joining the Text events gives
            // back the original space-separated summary.
            yield return new SummaryEvent.Text(offset == 0 ? chunk : $" {chunk}");
        }
        // Finished comes only after the last chunk. A cancelled stream throws before reaching it.
        yield return new SummaryEvent.Finished(null, null, false);
    }
}
