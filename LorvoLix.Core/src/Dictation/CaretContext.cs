/*
 * Models the text before the caret as a closed set of three cases, so callers can pattern match on
 * Start, After or Unknown.
 */
namespace LorvoLix.Core.Dictation;

/// <summary>
/// What the text just before the caret looks like: the start of the document, a character, or
/// unknown.
/// </summary>
public abstract record CaretContext
{
    /// <summary>
    /// The private constructor lets only the nested records derive, which keeps these three cases
    /// the complete set.
    /// </summary>
    private CaretContext() { }

    /// <summary>The caret is at the start of the document.</summary>
    public sealed record Start : CaretContext;

    /// <summary>The text before the caret ends in <paramref name="Character"/>.</summary>
    public sealed record After(char Character) : CaretContext;

    /// <summary>What is before the caret is not known.</summary>
    public sealed record Unknown : CaretContext;
}
