/*
 * Describes one reading session as an immutable record whose properties can be set only at
 * creation; each instance gets a fresh random Id, and Snippet and RereadText start empty rather
 * than null.
 */
using LorvoLix.Core.Settings;

namespace LorvoLix.Core.History;

/// <summary>
/// One reading session kept in the reading history.
/// </summary>
public sealed record ReadingHistoryEntry
{
    /// <summary>
    /// A with-expression copies this Id, so only a record created without an explicit Id gets a new
    /// Guid.
    /// </summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    public DateTimeOffset StartedAt { get; init; }

    public string SourceAppName { get; init; }

    public string? SourceAppId { get; init; }

    public ReadingHistoryKind Kind { get; init; }

    public int CharacterCount { get; init; }

    /// <summary>
    /// Words the voice spoke.
    /// </summary>
    public int WordCount { get; init; }

    /// <summary>
    /// Words heard during the session.
    /// </summary>
    public int WordsHeard { get; init; }

    public double DurationSeconds { get; init; }

    public TtsEngineKind Engine { get; init; }

    public string Snippet { get; init; } = "";

    /// <summary>The text to read again for this session.</summary>
    public string RereadText { get; init; } = "";

    public string? DocumentTitle { get; init; }

    public Guid? LibraryEntryId { get; init; }
}
