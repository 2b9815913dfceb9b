/*
 * The small rules between the microphone and the caret: how long one press may record, how loud a
 * batch of samples is and how that shows on the level meter, which answers are short enough to be
 * heard again before they are typed, what to say when nothing was heard, and how dictated text
 * joins the character already before the caret.
 */
using LorvoLix.Core.Localization;

namespace LorvoLix.Core.Dictation;

/// <summary>Measures of a recording and the shape of the text it becomes.</summary>
public static class DictationText
{
    /// <summary>The longest one press records; the recording ends there even if the key is held.</summary>
    public static readonly TimeSpan MaxRecording = TimeSpan.FromMinutes(2);

    /// <summary>An answer of at most this many words is checked for speech before it is typed.</summary>
    public const int ShortAnswerWords = 3;

    /// <summary>The quietest level the meter shows, in decibels below full scale.</summary>
    private const double MeterFloorDb = -50;

    /// <summary>The root mean square of the samples; 0 for none.</summary>
    public static double Rms(ReadOnlySpan<float> samples)
    {
        if (samples.Length == 0) return 0;
        double sum = 0;
        foreach (var sample in samples) sum += (double)sample * sample;
        return Math.Sqrt(sum / samples.Length);
    }

    /// <summary>
    /// The meter's level, 0 to 1, on a decibel scale: -50 dB and below is 0, full scale is 1, so
    /// an RMS of 0.01 (-40 dB) shows as 0.2.
    /// </summary>
    public static double Level(double rms) =>
        rms <= 0 ? 0 : Math.Clamp((20 * Math.Log10(rms) - MeterFloorDb) / -MeterFloorDb, 0, 1);

    /// <summary>
    /// True for a short answer, which the model may have made up out of noise: it is heard again
    /// before it is typed. Blank text needs no check.
    /// </summary>
    public static bool NeedsSpeechCheck(string text)
    {
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        return words.Length is > 0 and <= ShortAnswerWords;
    }

    /// <summary>
    /// Why a press typed nothing: no sound at all, a key let go too soon, or sound without
    /// words.
    /// </summary>
    public static string EmptyMessage(double speechSeconds, bool silent) =>
        silent ? Loc.L("No sound came from the microphone. Check that a microphone is connected and turned on.")
        : speechSeconds < 0.3 ? Loc.L("Hold the key while you speak.")
        : Loc.L("No speech was heard.");

    /// <summary>
    /// The text as it joins what is before the caret: trimmed, with a space in front when it
    /// follows a letter, digit or closing mark and starts with a letter or digit. At the start of
    /// the document, after white space, or when the caret's surroundings are unknown, nothing is
    /// added.
    /// </summary>
    public static string Spaced(string text, CaretContext context)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0 || context is not CaretContext.After(var before)) return trimmed;
        var joins = !char.IsWhiteSpace(before) && before is not ('(' or '[' or '{' or '"' or '\'' or '/' or '-')
            && char.IsLetterOrDigit(trimmed[0]);
        return joins ? " " + trimmed : trimmed;
    }
}
