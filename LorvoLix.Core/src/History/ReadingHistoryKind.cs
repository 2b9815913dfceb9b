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

    // The same kinds under the names the home page gives them: a recent document reopened, and
    // text read again from Home.
    RecentDocument = Document,
    Custom = Text,
}
