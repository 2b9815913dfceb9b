/*
 * Converts a finished listening session into the history file's entry and maps read names and
 * telemetry kinds onto history kinds. ToEntry drops sessions with blank text and cleans up the
 * listened time. It then works out how many words were heard and fills the entry's counts, snippet
 * and reread text through ReadingHistoryText. The chosen kind later decides whether reread text is
 * kept.
 */
using LorvoLix.Core.Settings;
using LorvoLix.Core.Telemetry;

namespace LorvoLix.Core.History;

/// <summary>
/// One read the user finished, as an immutable value rather than the
/// <see cref="ReadingHistoryEntry"/> the history file stores: <see cref="ToEntry"/> is the one
/// mapping from one to the other.
/// </summary>
public sealed record FinishedRead
{
    public ReadingHistoryKind Kind { get; init; }
    public string Text { get; init; } = "";
    public DateTimeOffset StartedAt { get; init; }

    /// <summary>Seconds spent listening — what <see cref="ReadingHistoryEntry.DurationSeconds"/> records.</summary>
    public double ListenedSeconds { get; init; }

    /// <summary>
    /// How many characters of <see cref="Text"/> the run got through before it ended. Null when
    /// unknown; <see cref="ToEntry"/> then counts the whole text as heard once at least a second
    /// was listened to.
    /// </summary>
    public int? SpokenThroughOffset { get; init; }

    public TtsEngineKind Engine { get; init; }
    public string SourceAppName { get; init; } = "";
    public string SourceAppId { get; init; } = "";

    /// <summary>The title of the document that was read, if any.</summary>
    public string DocumentTitle { get; init; } = "";

    /// <summary>The library entry the read belongs to, if any.</summary>
    public Guid? LibraryEntryId { get; init; }

    internal ReadingHistoryEntry? ToEntry()
    {
        // Blank or whitespace-only text produces no entry, so callers must expect null.
        if (string.IsNullOrWhiteSpace(Text))
            return null;

        // Non-finite and negative times record as 0 seconds. A known spoken offset decides the
        // words heard whatever the time. Without an offset, 0.6 seconds counts no words, while 1.0
        // second counts every word.
        var listened = double.IsFinite(ListenedSeconds) ? Math.Max(ListenedSeconds, 0) : 0;
        // One heard only briefly is not a reading: a read that ended almost at once may as well
        // not have happened.
        var wordsHeard = SpokenThroughOffset is { } spokenThrough
            ? ReadingHistoryText.WordCount(Text, spokenThrough)
            : listened >= 1
                ? ReadingHistoryText.WordCount(Text)
                : 0;
        // WordCount always covers the whole text, while WordsHeard may be smaller. Document reads
        // store an empty RereadText, and every other kind stores one built by ReadingHistoryText.
        return new ReadingHistoryEntry
        {
            StartedAt = StartedAt,
            SourceAppName = SourceAppName,
            SourceAppId = SourceAppId,
            Kind = Kind,
            CharacterCount = Text.Length,
            WordCount = ReadingHistoryText.WordCount(Text),
            WordsHeard = wordsHeard,
            DurationSeconds = listened,
            Engine = Engine,
            Snippet = ReadingHistoryText.Snippet(Text),
            RereadText = Kind == ReadingHistoryKind.Document
                ? ""
                : ReadingHistoryText.RereadText(Text),
            DocumentTitle = DocumentTitle,
            LibraryEntryId = LibraryEntryId
        };
    }
}

/// <summary>
/// Maps read names and telemetry read kinds onto the kinds the reading history records.
/// </summary>
public static class ReadingHistoryKinds
{
    /// <summary>Whether a kind identifies the page that was read.</summary>
    public static bool RecognizesPage(this ReadingHistoryKind kind) =>
        kind is ReadingHistoryKind.Screen or ReadingHistoryKind.Region or ReadingHistoryKind.Translation;

    /// <summary>
    /// Matching is exact and case-sensitive, and "text" yields Selection rather than Text. Any
    /// other name falls back to Text, whereas From falls back to Document, so the two mappings
    /// differ on unlisted input.
    /// </summary>
    public static ReadingHistoryKind FromReadName(string name) => name switch
    {
        "full_screen" => ReadingHistoryKind.Screen,
        "region" => ReadingHistoryKind.Region,
        "translate" => ReadingHistoryKind.Translation,
        "text" => ReadingHistoryKind.Selection,
        "document" => ReadingHistoryKind.Document,
        _ => ReadingHistoryKind.Text
    };

    /// <summary>
    /// A read's history kind from its telemetry kind; any kind not listed counts as a document.
    /// </summary>
    public static ReadingHistoryKind From(TelemetryReadKind kind) => kind switch
    {
        TelemetryReadKind.FullScreen => ReadingHistoryKind.Screen,
        TelemetryReadKind.Region => ReadingHistoryKind.Region,
        TelemetryReadKind.Translate => ReadingHistoryKind.Translation,
        TelemetryReadKind.Selection => ReadingHistoryKind.Selection,
        _ => ReadingHistoryKind.Document
    };
}
