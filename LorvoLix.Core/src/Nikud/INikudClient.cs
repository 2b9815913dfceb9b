/*
 * Adds Hebrew vowel points to a segment asynchronously, passing any failure on to the caller.
 */
namespace LorvoLix.Core.Nikud;

public interface INikudClient
{
    /// <returns>The segment with nikud applied.</returns>
    /// <exception cref="Exception">Propagated to the caller.</exception>
    Task<string> VocalizeAsync(string hebrewSegment, CancellationToken ct = default);
}
