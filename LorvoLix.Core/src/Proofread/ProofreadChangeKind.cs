/*
 * Classifies each edit a proofread proposes, where Flagged marks a span instead of changing it.
 */
namespace LorvoLix.Core.Proofread;

/// <summary>The kind of edit a proofread proposes.</summary>
public enum ProofreadChangeKind
{
    Punctuation,
    Spelling,
    JoinOrSplit,
    Grammar,
    Flagged,

    // A change of punctuation alone leaves every word unchanged, so the card counts and lists
    // only the other kinds.
    Unchanged = Punctuation,
}
