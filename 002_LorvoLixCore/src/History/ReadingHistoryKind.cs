/*
 * Tags each reading-history entry with where its text came from.
 */
namespace LorvoLix.Core.History;

public enum ReadingHistoryKind
{
    Screen,
    Region,
    Translation,
    Selection,
    // A library document's reading.
    Document,
    // Replayed text.
    Text,
}
