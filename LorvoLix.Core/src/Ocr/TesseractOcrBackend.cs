/*
 * Records which Tesseract route produced a read, and whether a pass covered the whole image or
 * only part of it.
 */
namespace LorvoLix.Core.Ocr;

/// <summary>Which path produced a Tesseract read.</summary>
public enum TesseractOcrPath
{
    Small,
    Legacy,
    SampledStrips,
    SampledSingle,
    SampleMissed,
    StripsFailed,

    /// <summary>The page reader's name for <see cref="Small"/>: a capture read whole in up to two passes.</summary>
    SmallCompact = Small,

    /// <summary>The page reader's name for <see cref="Legacy"/>: the two-pass read, forced.</summary>
    ForcedLegacy = Legacy,
}

/// <summary>Whether a Tesseract pass read the whole image or a part of it.</summary>
public enum TesseractPass
{
    Whole,
    Part,
}
