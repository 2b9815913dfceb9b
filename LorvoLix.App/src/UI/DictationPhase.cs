/*
 * A closed set of dictation states, modelled as nested records so that callers can match on the
 * record type.
 */
namespace LorvoLix.App.UI;

/// <summary>A dictation pill's current state.</summary>
public abstract record DictationPhase
{
    /// <summary>
    /// Because the constructor is private, only the records nested here can derive from this one.
    /// </summary>
    private DictationPhase() { }

    public sealed record Listening : DictationPhase;
    public sealed record Writing : DictationPhase;
    public sealed record Tidying : DictationPhase;
    public sealed record Done : DictationPhase;
    public sealed record Failed(string Message) : DictationPhase;
}
