/*
 * Holds a document's text as an ordered list of styled blocks, and builds that list.
 * FlowTextBuilder collects appended text into runs for a current block whose layout SetBlock
 * chooses, collapsing white space unless told not to. EndBlock or LineBreak turns those runs into
 * a FlowBlock and resets the layout. Build hands the blocks to FlowText, which joins them with
 * newlines into one string and records where each block starts, so offsets in that string map back
 * to blocks. From the runs' point sizes FlowText derives a body size that drives the legibility
 * scale and heading detection, and Parts splits the text into pieces that share the whole text's
 * body size.
 */
using System.Text;

namespace LorvoLix.Core.DocumentViewer;

/// <summary>One paragraph, heading, list item, or other flowing block of text.</summary>
public sealed record FlowBlock(FlowBlockKind Kind, IReadOnlyList<FlowRun> Runs)
{
    /// <summary>1–6 for a heading, 0 for anything else.</summary>
    public int HeadingLevel { get; init; }

    /// <summary>A CSS text-align on the block, if it has one.</summary>
    public FlowAlignment Alignment { get; init; }

    /// <summary>A table cell's grid position, so a row's cells can be drawn as one line.</summary>
    public FlowCell? Cell { get; init; }

    /// <summary>
    /// True when the paragraph sits right against the one above it - the gap
    /// scanned sheets leave between lines - so renderers can spread a page
    /// edge to edge without opening gaps between the paragraphs.
    /// </summary>
    public bool Tight { get; init; }

    /// <summary>Nesting level of a list item, 0 for one that is not in a list.</summary>
    public int Indent { get; init; }

    /// <summary>
    /// The block's text without its styling, the way a reader sees it, so
    /// tools that only care about words do not need to walk the runs.
    /// </summary>
    public string Text => string.Concat(Runs.Select(r => r.Text));
}

/// <summary>
/// The text of a document as the reader flows it: an ordered list of blocks,
/// converted once from the format the element stream and PDFium deliver, so
/// the page view and the text tools read exactly the same text.
///
/// <see cref="Text"/> is the concatenation of the blocks' text, which lets
/// every consumer work with plain offsets - a search match can be mapped back
/// to the block it sits in with <see cref="BlockStarts"/> without any of them
/// caring that the text now carries formatting.
/// </summary>
public sealed class FlowText
{
    /// <summary>
    /// Each block after the first is preceded by one '\n', so offsets in Text count those
    /// separators: blocks "Ab" and "Cde" give Text "Ab\nCde" and BlockStarts [0, 3]. An empty list
    /// gives an empty Text and no starts.
    /// </summary>
    public FlowText(IReadOnlyList<FlowBlock> blocks)
    {
        Blocks = blocks;

        var starts = new int[blocks.Count];
        var builder = new StringBuilder();
        for (var i = 0; i < blocks.Count; i++)
        {
            if (i > 0)
                builder.Append('\n');
            starts[i] = builder.Length;
            foreach (var run in blocks[i].Runs)
                builder.Append(run.Text);
        }
        BlockStarts = starts;
        Text = builder.ToString();
    }

    public IReadOnlyList<FlowBlock> Blocks { get; }

    /// <summary>The character offset each block starts at in <see cref="Text"/>.</summary>
    public IReadOnlyList<int> BlockStarts { get; }

    public string Text { get; }

    /// <summary>A layout needs lines it can actually draw: text smaller than this averages out under a pixel of ink, so a whole page of it renders as a grey block and every tool that needs a glyph — find, copy, line analysis — comes back empty.</summary>
    public const double MinimumBodySize = 16;

    /// <summary>
    /// Splits the text into consecutive parts, one per first-block index;
    /// every part takes its body size from the whole text rather than from
    /// its own blocks.
    /// </summary>
    public IReadOnlyList<FlowText> Parts(IReadOnlyList<int> firstBlocks)
    {
        // The parts must cover the text from its start, and with the check below the indices must
        // rise strictly and stay below Blocks.Count: [0, 4, 9] over 12 blocks gives blocks 0–3,
        // 4–8 and 9–11.
        if (firstBlocks.Count == 0 || firstBlocks[0] != 0)
            throw new ArgumentException("The first part starts at block 0.", nameof(firstBlocks));
        // Computed once over all blocks and stored with the computed flag set, so each part's
        // BodySize returns it, even a null size, without counting its own runs.
        var size = (true, BodySize());
        var parts = new FlowText[firstBlocks.Count];
        for (var i = 0; i < firstBlocks.Count; i++)
        {
            var first = firstBlocks[i];
            var last = i + 1 < firstBlocks.Count ? firstBlocks[i + 1] : Blocks.Count;
            // A repeated index, or one at or past the end, gives last <= first and throws, so a
            // part is never empty.
            if (last <= first || last > Blocks.Count)
                throw new ArgumentException("Parts must be ascending and inside the text.", nameof(firstBlocks));
            // Each part gets fresh offsets: its Text and BlockStarts start again at 0 at its first
            // block, so offsets in a part differ from offsets in the whole.
            var part = new FlowBlock[last - first];
            for (var j = first; j < last; j++)
                part[j - first] = Blocks[j];
            // The story's own scale: a chapter is told apart from the book around it by typography, not by matching headings, so judging the part alone would scale a chapter whose text is smaller than its running headers by the headers' size and bury every letter in them.
            parts[i] = new FlowText(part) { _wholeBodySize = size };
        }
        return parts;
    }

    /// <summary>The size that most of the text is written in, if the document says how big its letters are. Measured by the characters rather than by the runs, so a drop capital or a sentence set in monospace does not decide the size of a page.</summary>
    private (bool Computed, double? Size) _wholeBodySize;
    /// <summary>
    /// Returns the stored size when Parts set one; otherwise the runs are counted afresh on every
    /// call.
    /// </summary>
    public double? BodySize()
    {
        if (_wholeBodySize.Computed)
            return _wholeBodySize.Size;
        // Sizes are rounded to whole points before counting, so 11.6 and 12.4 both count toward
        // 12. For 300 characters at 11.6, 40 at 18 and 100 without a size, the result is 12. With
        // 400 unsized characters it is null, because unsized text outweighs the commonest size.
        var characters = new Dictionary<double, int>();
        var unsized = 0;
        foreach (var run in Blocks.SelectMany(b => b.Runs))
        {
            if (run.Size is { } size)
                characters[Math.Round(size)] = characters.GetValueOrDefault(Math.Round(size)) + run.Text.Length;
            else
                unsized += run.Text.Length;
        }

        // No run states a size, which includes a text with no blocks, so the size is unknown.
        if (characters.Count == 0)
            return null;
        var most = characters.MaxBy(c => c.Value);
        // A tie with the unsized count goes to the stated size.
        return most.Value >= unsized ? most.Key : null;
    }

    /// <summary>How much bigger than the stated size a layout should measure the text so it draws at a legible size: 1 when the text is already at least <see cref="MinimumBodySize"/> points, when its size is unknown, or when it is already large.</summary>
    public double Scale()
    {
        // A body of 8 points gives 16 / 8 = 2, and 20 points gives 0.8, raised to 1. A null, zero
        // or negative size gives 1, which also keeps the division away from zero.
        var size = BodySize();
        return size is > 0 ? Math.Max(1, MinimumBodySize / size.Value) : 1;
    }

    /// <summary>The block a character offset falls in.</summary>
    public int BlockAt(int offset)
    {
        // Binary search for the last block whose start is at or before the offset. With starts [0,
        // 3, 10], offset 5 gives 1 and offset 10 gives 2, and the '\n' at offset 2 counts as part
        // of block 0. Offsets below 0 and a text with no blocks both give 0, and offsets past the
        // end give the last block.
        var low = 0;
        var high = BlockStarts.Count - 1;
        var answer = 0;
        while (low <= high)
        {
            var mid = (low + high) / 2;
            if (BlockStarts[mid] <= offset)
            {
                answer = mid;
                low = mid + 1;
            }
            else
            {
                high = mid - 1;
            }
        }
        return answer;
    }

    /// <summary>
    /// Headings worth putting into a table of contents: every heading the
    /// document marked with an <c>h</c> element, plus short blocks that stand
    /// out from the body, which is how scans and OCR output say which lines
    /// are headings. Each carries its nesting level — 0 for the largest — and
    /// the character offset it starts at, so opening one is just scrolling to
    /// that offset.
    /// </summary>
    public IReadOnlyList<(string Text, int Level, int Start)> Headings()
    {
        // Candidates stay in document order, and Rank only orders them for levels. Marked headings
        // get 100 minus their level (h1 99, h6 94), so they rank above any detected line under 94
        // points.
        var body = BodySize();
        var candidates = new List<(string Text, double Rank, int Start)>();
        for (var i = 0; i < Blocks.Count; i++)
        {
            var block = Blocks[i];
            // Blank blocks and blocks longer than 120 characters after trimming are never
            // headings; the trimmed text is what the contents list shows.
            if (block.Text.Trim() is not { Length: > 0 and <= 120 } text)
                continue;
            // Table cells are left out even when they are marked as headings or set large.
            if (block.Cell is not null)
                continue;
            if (block.Kind == FlowBlockKind.Heading)
            {
                candidates.Add((text, 100 - block.HeadingLevel, BlockStarts[i]));
                continue;
            }
            if (body is null)
                continue;
            // A line set clearly larger than the text around it is a heading
            // even when the source never marked it as one, which is the only
            // thing scans and OCR output have to go on.
            var size = block.Runs.FirstOrDefault(r => r.Text.Trim().Length > 0)?.Size;
            // Only the first non-blank run's size is judged, and both sides are rounded. With a
            // 12-point body the threshold is round(14.4) = 14, so a 14-point line counts and a
            // 13-point one does not. The unrounded size becomes the rank.
            if (size is { } s && Math.Round(s) >= Math.Round(body.Value * 1.2))
                candidates.Add((text, s, BlockStarts[i]));
        }

        // Level is the rank of the size among the distinct sizes in use,
        // capped at three, so a contents listing reads with its real hierarchy.
        var ranks = candidates.Select(c => c.Rank).Distinct().OrderByDescending(r => r).ToList();
        // With h1 (99), h2 (98), an 18-point line and a 14-point line, the levels come out 0, 1, 2
        // and 2. Sizes are compared unrounded, so 14.2 and 14.4 are separate ranks.
        return candidates.Select(c => (c.Text, Math.Min(ranks.IndexOf(c.Rank), 2), c.Start)).ToList();
    }
}

/// <summary>
/// Builds a <see cref="FlowText"/> one block at a time, joining runs with the
/// document's own breaks between blocks so renderers and offset math see the
/// same text.
/// </summary>
public sealed class FlowTextBuilder
{
    private readonly List<FlowBlock> _blocks = [];
    /// <summary>
    /// Runs of the block being built. AddRun never adds an empty run, so any run here means the
    /// block has text.
    /// </summary>
    private readonly List<FlowRun> _runs = [];
    /// <summary>
    /// Layout of the current block, applied only when EndBlock creates it, so the last SetBlock
    /// before then decides the whole block. EndBlock resets each of these to its default.
    /// </summary>
    private FlowBlockKind _kind;
    private int _level;
    private FlowAlignment _alignment;
    private FlowCell? _cell;
    private int _indent;
    /// <summary>
    /// Set by LineBreak for the block that continues a line, and cleared by EndBlock.
    /// </summary>
    private bool _tight;
    /// <summary>
    /// White space was seen after some text and becomes one space only if visible text follows, in
    /// this call or a later one. EndBlock drops it, so trailing white space never reaches a block.
    /// </summary>
    private bool _pendingSpace;

    /// <summary>
    /// Collapses HTML's rendered white space into single spaces — a line wrap
    /// or an indented tag never becomes a word gap — which is how HTML text
    /// means it. A format that writes its lines the way it wants them drawn
    /// (the element streams the readers produce) turns this off, so the
    /// spaces it put there appear where it put them and its line positions
    /// keep their meaning; a run's leading space is kept either way, because
    /// it says the run starts a gap after whatever came before it.
    /// </summary>
    public bool CollapseWhiteSpace { get; init; } = true;

    /// <summary>
    /// Counts finished blocks only, not the one still being built.
    /// </summary>
    public int BlockCount => _blocks.Count;

    /// <summary>Sets how the current block is laid out.</summary>
    public void SetBlock(
        FlowBlockKind kind,
        int headingLevel = 0,
        FlowAlignment alignment = FlowAlignment.Natural,
        FlowCell? cell = null,
        int indent = 0)
    {
        // Replaces all five settings, so any argument left out goes back to its default. Runs
        // already appended and the tight flag are untouched.
        _kind = kind;
        _level = headingLevel;
        _alignment = alignment;
        _cell = cell;
        _indent = indent;
    }

    /// <summary>Changes the current block's alignment.</summary>
    public void SetAlignment(FlowAlignment alignment) => _alignment = alignment;

    /// <summary>True if the current block already holds text that later chunks continue.</summary>
    public bool HasText => _runs.Any(r => r.Text.Length > 0);

    /// <summary>Appends text to the current block, collapsing white space the way HTML does.</summary>
    public void Append(string text, FlowStyle style = FlowStyle.None, double? size = null)
    {
        if (text.Length == 0)
            return;

        // Lines kept as written: tabs become single spaces, carriage returns vanish and line feeds
        // become spaces, with no collapsing, so "a\t\tb" keeps two spaces.
        if (!CollapseWhiteSpace || _kind == FlowBlockKind.Preformatted)
        {
            AddRun(text.Replace('\t', ' ').Replace("\r", string.Empty).Replace('\n', ' '), style, size);
            return;
        }

        // HTML collapses each run of white space to one space, which decides
        // word gaps; NBSP stays (HTML does not collapse it) and keeps its
        // meaning as an explicit space
        var builder = new StringBuilder(text.Length);
        foreach (var ch in text)
        {
            if (char.IsWhiteSpace(ch) && ch != '\u00A0')
            {
                // White space before any text in the block is dropped rather than remembered.
                if (builder.Length > 0 || HasText)
                    _pendingSpace = true;
            }
            else
            {
                // The pending space goes in front of the next visible character, so it takes that
                // text's style: Append("Hello ") then Append("world", Bold) gives "Hello" and a
                // bold " world".
                if (_pendingSpace && (builder.Length > 0 || HasText))
                    builder.Append(' ');
                _pendingSpace = false;
                builder.Append(ch);
            }
        }
        // Input that was all white space leaves an empty string, which AddRun ignores, while its
        // pending space stays set.
        AddRun(builder.ToString(), style, size);
    }

    /// <summary>Closes the current line: the next text starts a new block the same way it was.</summary>
    public void LineBreak()
    {
        // EndBlock resets the layout, so it is captured first to reopen the next block with it.
        var (kind, level, alignment, cell, indent) = (_kind, _level, _alignment, _cell, _indent);
        var had = HasText;
        EndBlock();
        // A break with nothing before it adds no block, marks nothing tight, and leaves the
        // defaults that EndBlock set.
        if (!had)
            return;
        // A list item's continuation line is a paragraph with the same indent, so only its first
        // line is a list item.
        SetBlock(kind == FlowBlockKind.ListItem ? FlowBlockKind.Paragraph : kind, level, alignment, cell, indent);
        _tight = true;
    }

    /// <summary>Closes the current block if it holds any text.</summary>
    public void EndBlock()
    {
        if (HasText)
        {
            // Heading levels are clamped to 1–6, so a level 0 heading becomes 1 and a level 9
            // heading becomes 6.
            _blocks.Add(new FlowBlock(_kind, Merge(_runs))
            {
                HeadingLevel = _kind == FlowBlockKind.Heading ? Math.Clamp(_level, 1, 6) : 0,
                Alignment = _alignment,
                Cell = _cell,
                Tight = _tight,
                Indent = _indent,
            });
        }
        // The reset happens even when no block was added, so a SetBlock with no text after it is
        // discarded.
        _runs.Clear();
        _pendingSpace = false;
        _tight = false;
        _kind = FlowBlockKind.Paragraph;
        _level = 0;
        _alignment = FlowAlignment.Natural;
        _cell = null;
        _indent = 0;
    }

    public FlowText Build()
    {
        // Flushes the block in progress. The array copy keeps later appends out of the returned
        // text, but _blocks is not cleared, so a second Build includes the earlier blocks again.
        EndBlock();
        return new FlowText(_blocks.ToArray());
    }

    private void AddRun(string text, FlowStyle style, double? size)
    {
        if (text.Length == 0)
            return;
        // a block never starts with a space the way element streams deliver
        // it, without that space losing its meaning mid-block
        if (_runs.Count == 0)
            text = text.TrimStart(' ');
        // Only plain spaces are trimmed, and NBSP stays. When trimming empties the text, nothing
        // is added, so the next run is still first and is trimmed too; a block's first run
        // therefore begins with something other than a space.
        if (text.Length > 0)
            _runs.Add(new FlowRun(text, style, size));
    }

    /// <summary>
    /// Joins neighbouring runs that carry the same style and size, and trims
    /// the spaces at the end of the block, dropping runs that held nothing else.
    /// </summary>
    private static FlowRun[] Merge(List<FlowRun> runs)
    {
        var merged = new List<FlowRun>();
        foreach (var run in runs)
        {
            // Runs join only when both style and size are equal, and a null size matches only
            // null.
            if (merged.Count > 0 && merged[^1].Style == run.Style && merged[^1].Size == run.Size)
            {
                merged[^1] = merged[^1] with { Text = merged[^1].Text + run.Text };
                continue;
            }
            merged.Add(run);
        }

        // Trailing spaces are trimmed run by run from the end: runs "Hi" (bold) and " " (plain)
        // leave just "Hi". Because the first run begins with a non-space, at least one run always
        // survives.
        while (merged.Count > 0)
        {
            var trimmed = merged[^1].Text.TrimEnd(' ');
            if (trimmed.Length > 0)
            {
                merged[^1] = merged[^1] with { Text = trimmed };
                break;
            }
            merged.RemoveAt(merged.Count - 1);
        }
        return [.. merged];
    }
}
