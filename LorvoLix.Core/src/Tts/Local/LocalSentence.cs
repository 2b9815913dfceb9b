namespace LorvoLix.Core.Tts.Local;

/// <summary>
/// One sentence's phoneme text, carrying where it came from in the source text.
/// </summary>
public sealed record LocalSentence(string Phonemes, int SourceStart, int SourceLength);
