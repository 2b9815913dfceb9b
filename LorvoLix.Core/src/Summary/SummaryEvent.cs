/*
 * Events that one summarizer run emits, in order: a start that carries charge and balance, counted
 * progress, draft text pieces, and a finish that also reports truncation.
 */
namespace LorvoLix.Core.Summary;

/// One event from a <see cref="DocumentSummarizer"/> run. The sequence for a single run is
/// fixed: <see cref="Started"/> once, zero or more <see cref="Progress"/> and
/// <see cref="Text"/> events in any order, then exactly one <see cref="Finished"/> - on
/// success, stop and failure alike. A consumer drawing a counter or a streaming draft must
/// not have to decide whether completion is already on its way.
public abstract record SummaryEvent
{
    public sealed record Started(decimal? Charged, decimal? Balance) : SummaryEvent;
    public sealed record Progress(int Done, int Total) : SummaryEvent;
    public sealed record Text(string Piece) : SummaryEvent;
    /// <summary>
    /// Charge and balance are nullable here as well, so a stop or failure can finish without them.
    /// </summary>
    public sealed record Finished(decimal? Charged, decimal? Balance, bool Truncated) : SummaryEvent;
}
