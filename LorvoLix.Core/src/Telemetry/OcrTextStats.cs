/*
 * Counts that describe a recognized text without carrying any of it: how many characters and
 * words, how many words are Hebrew and how many Latin, and how many of the Latin ones look like
 * recognition noise inside Hebrew text. OcrNoiseClassifier.Stats computes them.
 */
namespace LorvoLix.Core.Telemetry;

/// <summary>What an OCR statement looked like, in counts only.</summary>
/// <param name="Characters">Length of the text.</param>
/// <param name="Words">Whitespace-separated words.</param>
/// <param name="HebrewWords">Words with Hebrew letters and no Latin letter.</param>
/// <param name="LatinWords">Words with at least one Latin letter.</param>
/// <param name="NoiseWords">Latin words the classifier calls noise in Hebrew text; counted only
/// when the text is mostly Hebrew, and zero otherwise.</param>
public sealed record OcrTextStats(
    int Characters,
    int Words,
    int HebrewWords,
    int LatinWords,
    int NoiseWords);
