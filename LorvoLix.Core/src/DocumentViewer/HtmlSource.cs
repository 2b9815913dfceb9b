/*
 * Turns raw HTML bytes into a string. A byte-order mark sends the bytes straight to
 * TextFileDecoder. Otherwise a charset found by DeclaredEncoding is tried with strict fallbacks,
 * and a missing declaration or a failed decode also ends in TextFileDecoder. DeclaredEncoding
 * reads only the leading bytes as Latin-1, matches a meta charset with the generated regex, and
 * maps the Hebrew spellings to code page 1255.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace LorvoLix.Core.DocumentViewer;

/// <summary>Decode an HTML file to text. A meta charset declaration wins when it names a
/// real encoding so a Hebrew page from the 1990s still reads as Hebrew, and everything
/// else falls back to the same BOM-then-UTF-8-then-Windows-1252 order plain text uses.</summary>
public static partial class HtmlSource
{
    public static string Decode(byte[] bytes)
    {
        var span = bytes.AsSpan();
        // A UTF-8 or UTF-16 (little- or big-endian) byte-order mark outranks any meta declaration,
        // because the bytes state their own encoding.
        if (span.StartsWith(new byte[] { 0xEF, 0xBB, 0xBF })
            || span.StartsWith(new byte[] { 0xFF, 0xFE })
            || span.StartsWith(new byte[] { 0xFE, 0xFF }))
            return TextFileDecoder.Decode(bytes);

        var declared = DeclaredEncoding(bytes);
        if (declared is not null)
        {
            // The declared encoding throws on any byte it cannot map, so a wrong declaration is
            // dropped here instead of producing replacement characters.
            try { return declared.GetString(bytes); }
            catch (DecoderFallbackException) { }
        }

        return TextFileDecoder.Decode(bytes);
    }

    /// <summary>The `charset=` named in a `&lt;meta&gt;`, or null when the page says nothing
    /// usable. Read as Latin-1 first, which maps every byte to one char and so cannot throw,
    /// or the very declaration below could never be seen. Hebrew in any of its spellings
    /// resolves to Windows-1255 because that is what the web actually sends for it.</summary>
    public static Encoding? DeclaredEncoding(byte[] bytes)
    {
        var head = Encoding.Latin1.GetString(bytes, 0, Math.Min(bytes.Length, HeadBytes));
        var match = CharsetPattern().Match(head);
        if (!match.Success) return null;

        // Lower-casing gives HebrewNames and GetEncoding one spelling, so "ISO-8859-8-I" becomes
        // "iso-8859-8-i" and resolves to 1255.
        var name = match.Groups[1].Value.ToLowerInvariant();
        try
        {
            // Registering the provider makes code pages such as 1255 available alongside the
            // built-in encodings. It runs on every call.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            var codePage = Array.IndexOf(HebrewNames, name) >= 0
                ? 1255
                : Encoding.GetEncoding(name).CodePage;
            return Encoding.GetEncoding(codePage, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
        }
        catch (Exception e) when (e is ArgumentException or NotSupportedException)
        {
            // An unknown or unsupported name counts as no declaration, so Decode uses its
            // fallback.
            return null;
        }
    }

    // A declaration can only legitimately appear in the first 1 KB, but real pages put a
    // lot of script and metadata above it, so look at the first 4 KB instead.
    private const int HeadBytes = 4096;

    // <meta charset="windows-1255"> and <meta ... content="text/html; charset=...">, and
    // the space-tolerant spelling Hebrew pages from the 1990s actually use.
    [GeneratedRegex(@"<meta[^>]+charset\s*=\s*[""']?\s*([A-Za-z0-9_:.\-]+)", RegexOptions.IgnoreCase)]
    private static partial Regex CharsetPattern();

    private static readonly string[] HebrewNames =
        { "iso-8859-8", "iso-8859-8-i", "iso_8859-8", "windows-1255", "cp1255" };
}
