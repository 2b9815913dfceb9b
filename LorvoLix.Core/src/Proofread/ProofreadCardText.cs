/*
 * Turns a ProofreadReview into the card's wording: which changes are listed, a count summary, an
 * optional warning and a text label for each change. Every string goes through Loc.L, and the
 * summary joins two localized sentences with a space.
 */
using LorvoLix.Core.Localization;

namespace LorvoLix.Core.Proofread;

/// <summary>
/// What the Proofread card says about what came back. Kept off the card so it is
/// under a test.
/// </summary>
public static class ProofreadCardText
{
    /// <summary>The corrections that are actually shown, in order.</summary>
    public static IReadOnlyList<ProofreadChange> ListedChanges(ProofreadReview review) =>
        review.Changes.Where(c => c.Kind != ProofreadChangeKind.Unchanged).ToList();

    /// <summary>
    /// What the card says about what came back: how many corrections there are, and
    /// how many of them the reader has to check rather than can take on trust.
    /// </summary>
    public static string Summary(ProofreadReview review)
    {
        // Only ListedChanges are counted, so Unchanged entries never add to the totals or the
        // flagged count.
        var listed = ListedChanges(review);
        // If nothing is listed, HasChanges alone chooses between the two messages.
        if (listed.Count == 0)
            return review.HasChanges
                ? Loc.L("Punctuation fixed.")
                : Loc.L("No mistakes found.");

        var flagged = listed.Count(c => c.IsFlagged);
        var corrections = listed.Count == 1
            ? Loc.L("1 correction.")
            : Loc.L("{0} corrections.", listed.Count);
        if (flagged == 0) return corrections;

        var check = flagged == 1
            ? Loc.L("1 needs your check.")
            : Loc.L("{0} need your check.", flagged);
        // Example: three listed changes with one flagged give "3 corrections. 1 needs your check."
        return $"{corrections} {check}";
    }

    /// <summary>
    /// What the card warns about when the answer did not look right: either part of
    /// it was discarded, or it changed a lot of the text.
    /// </summary>
    public static string? Warning(ProofreadReview review)
    {
        // WasDiscarded only chooses which message to show; when there are no warnings, there is no
        // message.
        if (review.Warnings.Count == 0) return null;
        return review.WasDiscarded
            ? Loc.L("Part of the text was not checked, because the answer did not look right. It stays as you wrote it.")
            : Loc.L("The answer changed a lot of the text. Check it before you replace.");
    }

    /// <summary>What a change says in words, for the reader who is not looking at colour.</summary>
    public static string ChangeLabel(ProofreadChange change)
    {
        var original = change.Original.Trim();
        var corrected = change.Corrected.Trim();
        // Both sides are trimmed first; if both are blank, the label is Add with an empty text.
        if (original.Length == 0) return Loc.L("Add: {0}", corrected);
        if (corrected.Length == 0) return Loc.L("Remove: {0}", original);
        return $"{original} ← {corrected}";
    }
}
