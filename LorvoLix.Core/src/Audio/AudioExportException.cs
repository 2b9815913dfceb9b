/*
 * Gives each way an export can fail a Kind and a reader-facing message, built by factory methods
 * that localize through Loc.L. ExportRateLimitedException carries the server's requested pause to
 * the retry rules.
 */
using LorvoLix.Core.Localization;

namespace LorvoLix.Core.Audio;

/// <summary>An export that could not finish, with what went wrong.</summary>
public sealed class AudioExportException : Exception
{
    public AudioExportException(AudioExportFailure kind, string message, Exception? inner = null)
        : base(message, inner)
    {
        Kind = kind;
    }

    /// <summary>
    /// Callers branch on this value instead of the message; RenderSectionAsync treats
    /// NoSpeakableText from the renderer as an empty section.
    /// </summary>
    public AudioExportFailure Kind { get; }

    public static AudioExportException NoSpeakableText() =>
        new(AudioExportFailure.NoSpeakableText, Loc.L("There's no text to turn into audio."));

    public static AudioExportException ProducedNoAudio() =>
        new(AudioExportFailure.ProducedNoAudio, Loc.L("The voice produced no audio for this reading."));

    public static AudioExportException Incomplete(int delivered, int requested) =>
        new(AudioExportFailure.IncompleteExport,
            Loc.L("Only {0} of {1} parts of the audio came back, so nothing was saved.", delivered, requested));

    /// <summary>
    /// Keeps the original error as the inner exception and shows its message after the path.
    /// </summary>
    public static AudioExportException NotWritable(string path, Exception inner) =>
        new(AudioExportFailure.DestinationNotWritable,
            Loc.L("Couldn't save the audio file to “{0}”: {1}", path, inner.Message), inner);

    public static AudioExportException NothingHeard() =>
        new(AudioExportFailure.NothingHeard, Loc.L("Read something aloud first, then save it as audio."));

    public static AudioExportException NoEncoder(Exception? inner = null) =>
        new(AudioExportFailure.NoEncoder,
            Loc.L("This PC is missing Windows' MP3 encoder (it comes with the Media Feature Pack), so the reading can't be saved as audio."),
            inner);
}

/// <summary>The voice service asked this export to slow down.</summary>
public sealed class ExportRateLimitedException : Exception
{
    public ExportRateLimitedException(TimeSpan? retryAfter, Exception? inner = null)
        : base("the voice service is rate limiting this export", inner)
    {
        RetryAfter = retryAfter;
    }

    /// <summary>
    /// This is null when the service gave no pause, and RetryDelay then falls back to its own
    /// backoff step.
    /// </summary>
    public TimeSpan? RetryAfter { get; }
}
