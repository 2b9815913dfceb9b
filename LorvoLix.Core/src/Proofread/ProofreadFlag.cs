/*
 * Gives the reason a proofread span was flagged rather than changed, and how a paste's text is
 * aligned.
 */
namespace LorvoLix.Core.Proofread;

/// <summary>Why the model flagged a span rather than changed it.</summary>
public enum ProofreadFlagReason
{
    DifferentWord,
    WordAddedOrRemoved,
    ProtectedChanged,
    UnknownWord,
}

