/*
 * The exception a translator throws for a failed translation, carrying a TranslateFailure kind so
 * the reader can say whether the network or the service was at fault.
 */
namespace LorvoLix.Core.Abstractions;

/// <summary>A translation failure of a known kind.</summary>
public sealed class TranslateException : Exception
{
    public TranslateFailure Kind { get; }

    public TranslateException(string message, TranslateFailure kind, Exception? inner = null)
        : base(message, inner)
    {
        Kind = kind;
    }
}
