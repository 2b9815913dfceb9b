using System;
using System.Collections.Generic;

namespace LorvoLix.Core.Tts.Local.Text.Normalization;

/// <summary>Caller-tunable behavior for <see cref="HebrewTextNormalizer"/>. The <see cref="Default"/>
/// instance reproduces the normalizer's baseline output.</summary>
public sealed record NormalizerOptions
{
    /// <summary>The normalizer's baseline options.</summary>
    public static NormalizerOptions Default { get; } = new();

    /// <summary>How wall-clock times are read.</summary>
    public ClockStyle Clock { get; init; }

    /// <summary>Governs the day/month order of numeric dates such as "1.8.1948".</summary>
    public DateOrder DateOrder { get; init; }

    /// <summary>How Hebrew calendar dates are read out.</summary>
    public HebrewDateStyle HebrewDateStyle { get; init; }

    /// <summary>When <see langword="true"/>, prices such as "12.50 שקל" carry the subunit.
    /// <see langword="false"/> drops it.</summary>
    public bool ReadMinorCurrency { get; init; } = true;

    /// <summary>The word used for the decimal point (".") in speech. Default "נקודה".</summary>
    public string DecimalWord { get; init; } = "נקודה";

    /// <summary>Expand measurement abbreviations. Disable to keep them verbatim for the model.</summary>
    public bool ExpandUnits { get; init; } = true;

    /// <summary>Expand common Hebrew abbreviations ("ד״ר" → "דוקטור").</summary>
    public bool ExpandAbbreviations { get; init; } = true;

    /// <summary>Remove markdown before normalization so the engine doesn't read the markup.</summary>
    public bool StripMarkdown { get; init; } = true;

    /// <summary>Collapse runs of whitespace.</summary>
    public bool CleanWhitespace { get; init; } = true;

    /// <summary>Per-word corrections, keyed by the word as it appears in the text, mapped to the
    /// gender the model should read it as.</summary>
    public IReadOnlyDictionary<string, NounGender> GenderOverrides { get; init; }
        = new Dictionary<string, NounGender>(StringComparer.Ordinal);
}
