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

/// <summary>How a paste's text aligns within it: left, right, centered, or justified.</summary>
public enum PasteAlignment { Left, Right, Center, Justify }
