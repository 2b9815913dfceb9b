/*
 * Names where the read that is about to start comes from: its history kind, the application it was
 * heard in and, when the text is already known before the read begins, that text.
 */
namespace LorvoLix.Core.History;

/// <summary>
/// Where a read comes from, handed to <see cref="ReadingHistoryTracker.Begin"/>. A null name or id
/// records the read without an application; a null <paramref name="SourceText"/> waits for the
/// text the read speaks.
/// </summary>
public sealed record HistorySource(
    ReadingHistoryKind Kind, string? SourceAppName, string? SourceAppId, string? SourceText);
