/*
 * Prices a proofread before it is sent and then holds the returned corrections for the reader to
 * judge. ProofreadCost.For chunks the text, sums a credit estimate for each piece that needs
 * checking, and phrases how much of the balance that uses. ProofreadReview keeps plain text and
 * proposed changes interleaved in document order. Joined merges per-request reviews into one and
 * renumbers change ids. Text rebuilds the final string, taking each change's id-keyed override or
 * else its default, where flagged changes stay out unless accepted.
 */
using System.Text;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Localization;

namespace LorvoLix.Core.Proofread;

/// <summary>
/// What it costs to go through a selection — shown before anything is
/// sent, because proofreading is the one feature that is paid for by
/// the request.
/// </summary>
public sealed record ProofreadCost(int Characters, int Pieces, decimal Credits, int Pages, string CostSentence)
{
    /// <summary>The most a single proofread will take on. Past this, the
    /// reader is asked to split it — checking rewrites the whole text,
    /// so a long run is a long wait and a long bill.</summary>
    public const int MaxSelectionUnits = 10000;

    /// <summary>Above this many characters the reader is asked first,
    /// however much balance they have left.</summary>
    public const int AskAbove = 3000;

    /// <summary>Leading and trailing whitespace is not part of what the
    /// reader is buying, so it is not counted.</summary>
    public static int Units(string? text) => (text ?? "").Trim().Length;

    /// <summary>
    /// The limit is inclusive, so a selection of exactly 10,000 trimmed characters is still
    /// allowed.
    /// </summary>
    public static bool IsTooLong(string? text) => Units(text) > MaxSelectionUnits;

    public static bool IsLong(string? text) => Units(text) > AskAbove;

    /// <summary>
    /// PagesFor(10000) is (10000 + 1499) / 1500 = 7 by integer division, so the message offers
    /// about 7 pages.
    /// </summary>
    public static string TooLongMessage => Loc.L(
        "The selected text is too long to proofread at once. Select up to about {0} pages at a time.",
        PagesFor(MaxSelectionUnits));

    /// <summary>Approximate printed pages for a character count — the
    /// only unit a reader thinks of a selection in. 1,500 characters is
    /// counted as a page.</summary>
    public static int PagesFor(int units) => Math.Max(1, (units + 1500 - 1) / 1500);

    /// <summary>The cost of checking this text: the estimate for every
    /// piece of it that needs proofreading.</summary>
    public static ProofreadCost For(string text, decimal? monthlyAllotment, decimal? balance)
    {
        // Pieces that do not need proofreading are neither priced nor counted in Pieces, while
        // Characters and Pages below still measure the whole trimmed text.
        var pieces = ProofreadChunker.Split(text, 600).Where(p => p.NeedsProofreading).ToList();
        var credits = pieces.Sum(p => CreditPricing.EstimateProofreadRequest(p.Text));
        var units = Units(text);
        // The arguments line up with SentenceFor's parameters as cost, remaining balance and
        // monthly allotment.
        return new ProofreadCost(units, pieces.Count, credits, PagesFor(units),
            SentenceFor(credits, balance, monthlyAllotment));
    }

    /// <summary>
    /// What the reader gets asked before anything is sent. It speaks
    /// once, and the worry it answers is never about the balance going
    /// up — proofreading cannot add to it; it can only run it down.
    /// </summary>
    public static string? SentenceFor(decimal cost, decimal? credits, decimal? allotment)
    {
        // The shortfall check runs before any allotment is considered, so a cost above the
        // remaining balance always gets the warning. A null balance skips this check.
        if (credits is { } left && cost > left)
        {
            return Loc.L("There is not enough balance left for all of it, so part of the text will not be checked.");
        }
        var inAllotment = allotment.HasValue && allotment.Value > 0m;
        // The basis is the allotment when it is positive, otherwise the balance when it is
        // positive. With neither, there is nothing to divide by and no sentence is returned.
        var basis = inAllotment ? allotment : credits is > 0m ? credits : null;
        if (basis is not { } of)
        {
            return null;
        }
        // For example, a cost of 3 against an allotment of 200 gives 1.5 percent, and a cost of 1
        // gives 0.5 percent, which takes the "less than one percent" wording.
        var percent = cost / of * 100m;
        if (percent < 1m)
        {
            return inAllotment
                ? Loc.L("This uses less than one percent of this month's balance.")
                : Loc.L("This uses less than one percent of the balance you have left.");
        }
        // Rounding up means the figure is never below the true share, so the 1.5 percent example
        // reads as about 2%.
        var whole = CreditPricing.ToInt(Math.Ceiling(percent));
        return inAllotment
            ? Loc.L("This uses about {0}% of this month's balance.", whole)
            : Loc.L("This uses about {0}% of the balance you have left.", whole);
    }

    /// <summary>"Proofread about N pages?" — named in pages, because the
    /// credit figure is not the unit a reader thinks of a request in.</summary>
    public string Title => Loc.L("Proofread about {0} pages?", Pages);

    /// <summary>
    /// Dropping a null CostSentence keeps the message from starting with a stray space.
    /// </summary>
    public string Message => string.Join(" ",
        new[] { CostSentence, Loc.L("It can take a minute or two, and it can be stopped at any time.") }
            .Where(s => s != null));
}

/// <summary>One change the model proposed, identified by
/// <paramref name="Id"/>.
/// </summary>
public sealed record ProofreadChange(
    int Id,
    string Original,
    string Corrected,
    ProofreadChangeKind Kind,
    ProofreadFlagReason? Flag = null)
{
    /// <summary>Flags are the one kind the reader must choose: clients
    /// that auto-apply them break dates, and names, and clinical
    /// meaning. Everything else arrives accepted.</summary>
    public bool IsFlagged => Kind == ProofreadChangeKind.Flagged;

    /// <summary>
    /// Flagged changes start rejected and every other kind starts accepted. Text falls back to this
    /// value whenever the reader has made no choice.
    /// </summary>
    public bool IsAppliedByDefault => !IsFlagged;
}

/// <summary>
/// One slice of a review, in document order. Plain text and proposed
/// changes carry exactly the same shape, which is what lets a renderer
/// show both without caring which it has.
/// </summary>
public sealed record ProofreadSegment(string Text, ProofreadChange Change)
{
    /// <summary>
    /// A plain segment has a null Change, and Text reads only its Text.
    /// </summary>
    public static ProofreadSegment Plain(string text) => new(text, null);

    /// <summary>
    /// A change segment has a null Text, because its output comes from either Original or
    /// Corrected.
    /// </summary>
    public static ProofreadSegment Of(ProofreadChange change) => new(null, change);
}

/// <summary>
/// Why the reader should look harder at a review than usual. A
/// paraphrase passes a formatting check while rewriting the author; an
/// answer that shares nothing with the question should not be shown at
/// all.
/// </summary>
public abstract record ProofreadWarning
{
    public sealed record ManyWordsChanged(double Ratio) : ProofreadWarning;

    public sealed record LengthChanged(double Ratio) : ProofreadWarning;

    /// <summary>The model answered the question instead of correcting
    /// it — a prompt-injection shape, not a sloppy answer.</summary>
    public sealed record AnswerDiscarded : ProofreadWarning;
}

/// <summary>
/// A reader's look at a proofread, before anything is written into the
/// document. <see cref="Segments"/> holds the unchanged text and the
/// proposed changes in order, so the reader can see every change in its
/// place, and unchanged regions are never swallowed.
/// </summary>
public sealed class ProofreadReview
{
    /// <summary>
    /// The lists are stored as given, without copying. Later changes to them by the caller show
    /// through Segments and Warnings.
    /// </summary>
    public ProofreadReview(
        string original,
        IReadOnlyList<ProofreadSegment> segments,
        IReadOnlyList<ProofreadWarning> warnings)
    {
        Original = original;
        Segments = segments;
        Warnings = warnings;
    }

    /// <summary>The text as it was sent, for comparison.</summary>
    public string Original { get; }

    /// <summary>The review in document order — unchanged text interleaved
    /// with the proposed changes, which is what lets the reader see each
    /// change in its place.</summary>
    public IReadOnlyList<ProofreadSegment> Segments { get; }

    /// <summary>The warnings attached to this review.</summary>
    public IReadOnlyList<ProofreadWarning> Warnings { get; }

    /// <summary>Just the changes, for showing a list.</summary>
    public IReadOnlyList<ProofreadChange> Changes =>
        Segments.Where(s => s.Change != null).Select(s => s.Change).ToList();

    public bool HasChanges => Segments.Any(s => s.Change != null);

    /// <summary>
    /// This is true when any review joined into this one had its answer discarded.
    /// </summary>
    public bool WasDiscarded => Warnings.Any(w => w is ProofreadWarning.AnswerDiscarded);

    /// <summary>A selection longer than a request is checked request by
    /// request, and read back as one. Ids are renumbered across the join
    /// — each request numbers its own changes, and once the sections are
    /// concatenated the same id could appear twice, and an override map
    /// could not say which change it meant.
    ///
    /// The comparison text is the originals joined in the same order.</summary>
    public static ProofreadReview Joined(IReadOnlyList<ProofreadReview> reviews)
    {
        var segments = new List<ProofreadSegment>();
        // Ids start at 0 and run across every review. For example, reviews whose changes are
        // numbered 0, 1 and then 0 become 0, 1 and 2. Overrides keyed by the separate reviews' ids
        // therefore do not carry over to the joined review.
        var id = 0;
        foreach (var review in reviews)
        {
            foreach (var segment in review.Segments)
            {
                // Only change segments are rebuilt. Plain segments are passed through unchanged.
                segments.Add(segment.Change is { } c
                    ? ProofreadSegment.Of(c with { Id = id++ })
                    : segment);
            }
        }
        // The originals are concatenated with no separator. Warnings are kept in review order, and
        // duplicates are not merged.
        return new ProofreadReview(
            string.Concat(reviews.Select(r => r.Original)),
            segments,
            reviews.SelectMany(r => r.Warnings).ToList());
    }

    /// <summary>
    /// The text to take back: every segment of it, with the changes the
    /// reader has (re)decided on — by id. An id the map does not name
    /// keeps <see cref="ProofreadChange.IsAppliedByDefault"/>.
    /// </summary>
    public string Text(IReadOnlyDictionary<int, bool>? overrides = null)
    {
        var sb = new StringBuilder();
        foreach (var segment in Segments)
        {
            if (segment.Change is { } change)
            {
                // An override for the id wins. Otherwise the default applies. For example, a
                // flagged change with id 3 gives Corrected under {3: true} and Original with no
                // entry.
                var keep = overrides is not null && overrides.TryGetValue(change.Id, out var decided)
                    ? decided
                    : change.IsAppliedByDefault;
                sb.Append(keep ? change.Corrected : change.Original);
            }
            else
            {
                // Unchanged text is always written through, so text between changes is never lost.
                sb.Append(segment.Text);
            }
        }
        return sb.ToString();
    }
}
