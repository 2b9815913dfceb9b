/*
 * Half-open range of UTF-16 indices; End is one past its last index.
 */
namespace LorvoLix.Core.Tts.Local.Text;

/// <summary>
/// A source range over UTF-16 text.
/// </summary>
public readonly record struct SourceSpan(int Start, int Length)
{
    public int End => Start + Length;
}
