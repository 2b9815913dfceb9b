namespace LorvoLix.Core.Reader;

/// <summary>
/// Supplies, one at a time and on demand, the speakable text of a document it opens
/// section by section — a book.
/// </summary>
public interface IDocumentSectionProvider
{
    /// <returns>
    /// The text now, when it is already at hand, or <see langword="null"/>, in which case
    /// <paramref name="whenReady"/> may be called with it later.
    /// </returns>
    string? TextOfSection(int index, Action<string> whenReady);
}
