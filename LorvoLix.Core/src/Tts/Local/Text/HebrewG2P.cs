/*
 * Converts Hebrew text to IPA and tags a segment as Hebrew or English.
 */
namespace LorvoLix.Core.Tts.Local.Text;

/// <summary>
/// Hebrew grapheme-to-phoneme conversion.
/// </summary>
public interface IHebrewG2P : IDisposable
{
    /// <summary>The segment's IPA, spaces and punctuation intact.</summary>
    string Phonemize(string hebrew);
}

public enum SegmentLanguage
{
    Hebrew,
    English,
}
