/*
 * Exception for a failed local speech rendering that keeps a short reason separate from the
 * message.
 */
namespace LorvoLix.Core.Tts.Local;

/// <summary>
/// A failure to render Hebrew to speech, carrying the reason that stopped it.
/// </summary>
public sealed class LocalVoiceException : Exception
{
    public LocalVoiceException(string reason, string message, Exception? inner = null)
        : base(message, inner)
    {
        // Reason is stored apart from Message, so callers can branch on it without parsing the
        // text.
        Reason = reason;
    }

    public string Reason { get; }
}
