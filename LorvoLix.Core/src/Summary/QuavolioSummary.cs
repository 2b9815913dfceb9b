/*
 * Names what a text card holds, the phases it moves through until it finishes or fails, and the
 * lengths a summary can take.
 */
namespace LorvoLix.Core.Summary;

/// <summary>
/// Whether a card holds a summary or a translation.
/// </summary>
public enum TextCardKind
{
    Summary,
    Translation,
}

/// <summary>
/// The phase a card is in.
/// </summary>
public enum TextCardPhase
{
    Waiting,
    Preparing,
    Writing,
    Finished,
    Failed,
}

/// <summary>How long a summary is.</summary>
public enum SummaryLength
{
    Brief,
    Short,
    Medium,
    Full,
}
