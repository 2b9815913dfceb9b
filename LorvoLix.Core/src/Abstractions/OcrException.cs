/*
 * The one exception text recognition throws for its own outcomes, carrying an OcrFailure kind so
 * callers branch on the kind rather than the message. NoText is the recognizer's answer that the
 * image holds nothing readable; HebrewUnavailable says the Hebrew engine cannot be had, and may
 * keep the failure that led there as its inner exception. Each access builds a new instance.
 */
namespace LorvoLix.Core.Abstractions;

/// <summary>A text recognition failure of a known kind.</summary>
public sealed class OcrException : Exception
{
    public OcrFailure Kind { get; }

    public OcrException(string message, OcrFailure kind, Exception? inner = null)
        : base(message, inner)
    {
        Kind = kind;
    }

    /// <summary>The recognizer ran and found no readable text.</summary>
    public static OcrException NoText =>
        new("No readable text was found.", OcrFailure.NoText);

    /// <summary>Hebrew recognition is not available, with no cause to report.</summary>
    public static OcrException HebrewUnavailable => HebrewUnavailableBecause(null);

    /// <summary>Hebrew recognition is not available because of <paramref name="cause"/>.</summary>
    public static OcrException HebrewUnavailableBecause(Exception? cause) =>
        new("Hebrew text recognition is not available.", OcrFailure.HebrewUnavailable, cause);
}
