/*
 * The small text rules every document reader shares: file bytes become a string through the
 * byte-order-aware decoding the viewer uses, and a blank value (a missing title, an empty text
 * element) becomes null so a fallback can take its place.
 */
using LorvoLix.Core.DocumentViewer;

namespace LorvoLix.Core.Documents;

/// <summary>
/// Shared text helpers of the document readers.
/// </summary>
public static class DocumentText
{
    /// <summary>
    /// Bytes to text: a byte order mark first, then strict UTF-8, unmarked UTF-16, and finally
    /// Windows Hebrew or Windows Latin, the same order <see cref="TextFileDecoder"/> gives the
    /// viewer, so an imported file and the same file opened in the viewer read alike.
    /// </summary>
    public static string Decode(byte[] bytes) => TextFileDecoder.Decode(bytes);

    /// <summary>
    /// The value trimmed, or null when it is null, empty or only white space, so
    /// <c>NonBlank(title) ?? fileName</c> never yields a blank title.
    /// </summary>
    public static string? NonBlank(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value.Trim();
}
