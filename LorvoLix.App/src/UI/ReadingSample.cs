/*
 * Builds a live preview of the reading pane. Render turns settings and entitlement into styled
 * runs of a fixed bilingual sample, tags the runs that cover the highlighted word, and queues a
 * placement pass. ReadingTextStyle supplies those runs: it splits a segment by script and
 * whitespace into bold, sized runs with a face assigned to each, and falls back to one plain run
 * when styling would change the text. After layout, PlaceHighlight measures the real line boxes of
 * the word and the sentence in the TextBlock. It transforms them into the coordinates of the
 * overlay drawn beneath the text and hands them to it.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using LorvoLix.App.Platform;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Licensing;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Models;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Support;
using LorvoLix.Core.Typography;

namespace LorvoLix.App.UI;

/// <summary>
/// Renders the same text and reading cue a screen-out reader shows — the style presets, dyslexia
/// typography, the per-text-block tint, and the word highlight painted behind the glyphs through
/// the overlay surface it has on screen. It works stopped or reading, so the controls can show
/// their effect on this app's own text.
/// </summary>
public sealed class ReadingSample : Border
{
    public const string Sample = "קלי מקריא בקול · LorvoLix reads aloud";

    public const string HighlightedWord = "קלי";

    public const string HighlightedSentence = "קלי מקריא בקול";

    /// <summary>
    /// Identity marker stored in Run.Tag on highlight pieces; IsWord compares by reference, so no
    /// other tag value can count as the word, even one that is equal.
    /// </summary>
    private static readonly object WordTag = new();

    /// <summary>
    /// BlockLineHeight makes every line exactly LineHeight tall even when space runs carry a larger
    /// font size, so word spacing does not make the lines uneven.
    /// </summary>
    private readonly TextBlock _text = new()
    {
        TextWrapping = TextWrapping.Wrap,
        FontWeight = FontWeights.Normal,
        LineStackingStrategy = LineStackingStrategy.BlockLineHeight
    };

    private readonly ScreenHighlightSurface _surface = new();

    private ReadingFaceMetrics _face;

    /// <summary>
    /// Set while a placement pass is queued and cleared when it runs, so any number of triggers
    /// before then collapse into a single pass.
    /// </summary>
    private bool _placeScheduled;

    /// <summary>
    /// Starts from the default look so the brush properties and PlaceHighlight have one before the
    /// first Render.
    /// </summary>
    private ReadingPageLook _look = ReadingPageLook.Current(true, null);

    public ReadingSample()
    {
        BorderThickness = new Thickness(1);
        CornerRadius = KrLayout.Round(8);
        Padding = KrLayout.Pad(12, 8);
        // The surface is added before the TextBlock, so in the shared grid cell it renders
        // underneath and the highlight sits behind the glyphs.
        var layers = new Grid();
        layers.Children.Add(_surface);
        layers.Children.Add(_text);
        Child = layers;
        AutomationProperties.SetName(this, Loc.L("Reading sample"));
        // Rewrapping moves the words, so every size change re-measures the highlight; Loaded
        // covers the first layout.
        _text.SizeChanged += (_, _) => SchedulePlacement();
        Loaded += (_, _) => SchedulePlacement();
    }

    /// <summary>
    /// Joins the current runs, so it equals Sample whenever styling kept the text, however the runs
    /// are split.
    /// </summary>
    public string SampleText => string.Concat(Runs.Select(r => r.Text));

    public IReadOnlyList<Run> Runs => [.. _text.Inlines.OfType<Run>()];

    public IReadOnlyList<Run> HighlightedRuns => [.. Runs.Where(IsWord)];

    /// <summary>The contiguous stretch of sample text painted with the word highlight — what a reader
    /// would consider the spoken word — with any dyslexia styling between its runs left out.</summary>
    public string HighlightedText
    {
        get
        {
            var all = Runs.ToList();
            var first = all.FindIndex(IsWord);
            var last = all.FindLastIndex(IsWord);
            if (first < 0)
            {
                return null;
            }
            // The range runs from the first tagged run to the last; if any untagged run lies
            // between them the result is null, and with no tagged runs it is null as well.
            var highlighted = all.GetRange(first, last - first + 1);
            return highlighted.All(IsWord)
                ? string.Concat(highlighted.Select(r => r.Text))
                : null;
        }
    }

    /// <summary>The word highlight as the reader's current choice draws it.</summary>
    public Brush WordFill => _look.Highlight.Word;

    /// <summary>The quieter sentence tint as the reader's current choice draws it.</summary>
    public Brush SentenceTint => _look.Highlight.Sentence;

    /// <summary>The backdrop the sample's words are drawn into: the foreground the reader chose,
    /// looked up against the page it is actually on.</summary>
    public Brush PageBrush => _look.Page;

    /// <summary>Where the word highlight currently sits, in DIPs relative to this sample.</summary>
    public RectD ShownWord => _surface.ShownWord;

    /// <summary>The reading direction the sample lays its words in.</summary>
    public FlowDirection TextFlowDirection => _text.FlowDirection;

    /// <summary>True when the per-text-block tint is in effect, so controls can show it beside
    /// other styling, which stays off.</summary>
    public bool IsBlockTinted => _text.Background != null;

    /// <summary>Re-renders the sample from the settings, including whether reading and dyslexia
    /// styling apply under the current entitlement.</summary>
    public void Render(AppSettings settings, ILicense license)
    {
        var size = settings.ReadingPaneFontSize;
        var family = ReadingTextStyle.FamilyFor(settings.ReadingPaneFontName);
        // Dyslexia options apply only under a license entitled to the reading toolkit; without one
        // the sample is drawn plain, as if the options were off.
        var dyslexia = license != null && license.IsEntitled(PremiumFeature.DyslexiaPane)
            ? settings.DyslexiaOptions
            : null;
        _look = ReadingPageLook.Current(settings.ReadingPanePaper, settings.HighlightColorHex);
        Background = _look.Page;
        BorderBrush = KrColors.Brush(KrColor.Rule);
        _text.Foreground = _look.Ink;
        _text.FontSize = size;
        _text.FontFamily = family;
        // Line height is a multiple of the font size: size 20 with no dyslexia options gives 20 ×
        // 1.6 = 32 DIPs.
        _text.LineHeight = size * (dyslexia?.LineSpacing ?? 1.6);
        // The sample carries Hebrew, so the pane's direction follows the text rather than the
        // interface language — a Hebrew value is laid out right to left whatever displays it.
        _text.FlowDirection = TextDirection.Base(Sample) == TextDirectionKind.RightToLeft
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;
        _text.TextAlignment = TextAlignment.Left;
        // Inlines are rebuilt from scratch on every render, so runs styled the earlier way never
        // mix with the new ones.
        _text.Inlines.Clear();
        // Dyslexia runs may draw in the bundled Latin and Hebrew faces, so the metrics used for
        // the highlight boxes include those faces as well as the chosen family.
        _face = dyslexia is not null
            ? ReadingFaceMetrics.For(family, size, [BundledFonts.Latin, BundledFonts.Hebrew])
            : ReadingFaceMetrics.For(family, size, []);
        IReadOnlyList<Run> pieces = dyslexia is { } options
            ? ReadingTextStyle.DyslexiaRuns(Sample, size, options, family)
            : [new Run(Sample)];
        // Offset in the unstyled sample; WithHighlight counts characters across the styled runs,
        // which spell the same text, so the offset lands on the same characters.
        var wordStart = Sample.IndexOf(HighlightedWord, StringComparison.Ordinal);
        foreach (var piece in WithHighlight(pieces, wordStart, wordStart + HighlightedWord.Length, _look.WordInk))
        {
            _text.Inlines.Add(piece);
        }
        // A disabled pane still shows the sample, only dimmed, so the controls keep previewing
        // their effect.
        Opacity = settings.ReadingPaneEnabled ? 1 : 0.4;
        // Drops the old highlight at once, because its boxes belong to the previous layout; the
        // queued placement draws the new one.
        _surface.Clear();
        SchedulePlacement();
    }

    /// <summary>The same text split at character offsets [start, end), each part keeping its
    /// style, the one inside the range tagged as the highlight. Exposed for the tests that prove
    /// the highlight stays exact over dyslexia styling, and paints the word in the colour the
    /// reader chose as legible with readable text.</summary>
    internal static IEnumerable<Run> WithHighlight(
        IEnumerable<Run> runs,
        int start,
        int end,
        Brush ink = null)
    {
        // Example: runs "ab" and "cde" with range [1, 4) give "a", then a tagged "b", then a
        // tagged "cd", then "e"; cuts that collapse to zero width are skipped.
        var at = 0;
        foreach (var run in runs)
        {
            var text = run.Text;
            var runStart = at;
            // at advances here, so each run's end becomes the next run's start on one running
            // character offset.
            var runEnd = at += text.Length;
            int[] cuts =
            [
                runStart,
                Math.Clamp(start, runStart, runEnd),
                Math.Clamp(end, runStart, runEnd),
                runEnd
            ];
            for (var i = 0; i < cuts.Length - 1; i++)
            {
                // Zero-width spans appear when the range lies outside the run or touches one of
                // its edges.
                if (cuts[i + 1] <= cuts[i])
                {
                    continue;
                }
                var piece = CopyStyle(run, text.Substring(cuts[i] - runStart, cuts[i + 1] - cuts[i]));
                // Because the cuts are clamped to the range, every piece lies wholly inside or
                // wholly outside it, and only the inside pieces are tagged and recoloured.
                if (cuts[i] >= start && cuts[i + 1] <= end)
                {
                    piece.Tag = WordTag;
                    if (ink != null)
                    {
                        piece.Foreground = ink;
                    }
                }
                yield return piece;
            }
        }
    }

    internal static bool IsWord(Run run) => ReferenceEquals(run.Tag, WordTag);

    /// <summary>
    /// The highlight is positioned the way the reader positions it on a real page: exact layout
    /// boxes in client DIPs, transformed into the overlay surface's own space at the moment of
    /// placement rather than estimated from a font model.
    /// </summary>
    private void SchedulePlacement()
    {
        if (_placeScheduled)
        {
            return;
        }
        _placeScheduled = true;
        // Loaded priority runs after the pending layout pass, so ActualWidth and the text layout
        // are current when the boxes are measured.
        Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Loaded,
            new Action(() =>
            {
                _placeScheduled = false;
                PlaceHighlight();
            }));
    }

    private void PlaceHighlight()
    {
        // Skips the pass when the text has not been laid out yet or the face metrics carry no font
        // size.
        if (_text.ActualWidth <= 0 || _face.FontSize <= 0)
        {
            return;
        }
        var wordStart = Sample.IndexOf(HighlightedWord, StringComparison.Ordinal);
        var sentenceStart = Sample.IndexOf(HighlightedSentence, StringComparison.Ordinal);
        var wordBoxes = Boxes(wordStart, wordStart + HighlightedWord.Length);
        // With no box for the word nothing is shown, not even the sentence tint.
        if (wordBoxes.Count == 0)
        {
            return;
        }
        var sentenceBoxes = sentenceStart >= 0
            ? Boxes(sentenceStart, sentenceStart + HighlightedSentence.Length)
            : [];
        try
        {
            // Boxes come in the TextBlock's coordinates; converting them at this moment keeps the
            // highlight aligned after padding or wrapping shifts the text.
            var toSurface = _text.TransformToVisual(_surface);
            var sentence = sentenceBoxes.Select(b => ToRectD(toSurface.TransformBounds(b))).ToList();
            // Only the word's first line box is used, while the sentence keeps one box for each
            // line it spans.
            var word = ToRectD(toSurface.TransformBounds(wordBoxes[0]));
            _surface.Show(
                word,
                sentence,
                _look.Highlight,
                false);
        }
        catch (InvalidOperationException)
        {
            // The surface is not in a presented tree right now; the next layout retries.
        }
    }

    private IReadOnlyList<Rect> Boxes(int start, int end)
    {
        var from = ReadingHighlightGeometry.PointerAt(_text.ContentStart, _text.ContentEnd, start);
        var to = ReadingHighlightGeometry.PointerAt(_text.ContentStart, _text.ContentEnd, end);
        // If either offset has no pointer in the current content, no boxes are returned and the
        // caller places nothing.
        return from != null && to != null
            ? ReadingHighlightGeometry.LineBoxes(from, to, _face, true)
            : [];
    }

    private static RectD ToRectD(Rect rect) => new(rect.X, rect.Y, rect.Width, rect.Height);

    private static Run CopyStyle(Run source, string text)
    {
        // Tag and Foreground are not copied; WithHighlight sets them only on the piece inside the
        // range.
        var run = new Run(text);
        // Only what the source declares: sampling the effective FontWeight would write Normal
        // down on one part and silently make it normal instead of bold.
        foreach (DependencyProperty property in new[]
        {
            TextElement.FontFamilyProperty,
            TextElement.FontWeightProperty,
            TextElement.FontSizeProperty
        })
        {
            var local = source.ReadLocalValue(property);
            if (!ReferenceEquals(local, DependencyProperty.UnsetValue))
            {
                run.SetValue(property, local);
            }
        }
        return run;
    }
}

/// <summary>
/// Shared between the reading pane and its settings preview so the sample and the real pane never
/// drift: both draw dyslexia typography and the script faces of a string the same way.
/// </summary>
internal static class ReadingTextStyle
{
    /// <summary>
    /// Adds the runs that DyslexiaRuns builds, in order, to the end of the paragraph.
    /// </summary>
    public static void AppendDyslexiaRuns(Paragraph paragraph, string segment, double size, DyslexiaPaneOptions options, FontFamily fallback)
    {
        foreach (var run in DyslexiaRuns(segment, size, options, fallback))
        {
            paragraph.Inlines.Add(run);
        }
    }

    public static IReadOnlyList<Run> DyslexiaRuns(string segment, double size, DyslexiaPaneOptions options, FontFamily fallback)
    {
        // StyledPieces yields nothing when the styled runs do not tile the segment, so the
        // preservation check below also decides that case.
        var styled = StyledPieces(segment, size, options, fallback).ToList();
        if (DyslexiaTypography.PreservesText(segment, styled.Select(r => r.Text)))
        {
            return styled;
        }

        // Typography is decoration, never a change to the line's words: if styling changes a
        // character, draw the whole line with the one plain face instead.
        Diagnostics.Log($"ReadingPane: dyslexia styling altered a {segment.Length}-character line; drawing it plain");
        return [new Run(segment) { FontFamily = fallback, FontSize = size }];
    }

    private static IEnumerable<Run> StyledPieces(string segment, double size, DyslexiaPaneOptions options, FontFamily fallback)
    {
        // Whitespace runs get a larger size to widen the gaps between words: size 18 with
        // WordSpacing 4 draws spaces at 22, and zero or negative spacing leaves them at 18.
        var spaceSize = options.WordSpacing > 0 ? size + options.WordSpacing : size;
        var styledRuns = DyslexiaTypography.StyledRuns(segment, options.Bionic);
        if (!DyslexiaTypography.TilesExactly(segment, styledRuns))
        {
            yield break;
        }
        foreach (var styled in styledRuns)
        {
            var hebrew = styled.Script == TextScript.Hebrew;
            // When a bundled face is missing, the caller's fallback family is used instead.
            var family = hebrew
                ? BundledFonts.Hebrew ?? fallback
                : BundledFonts.Latin ?? fallback;
            var part = segment.Substring(styled.Range.Location, styled.Range.Length);
            // Each styled range is split into whitespace and non-whitespace pieces, so only the
            // spaces take the enlarged size.
            foreach (var (piece, isSpace) in SplitBy(part, char.IsWhiteSpace))
            {
                // Hebrew text is split again by which characters draw in the Hebrew face, and the
                // rest use the fallback; spaces and non-Hebrew pieces always take the script's
                // family.
                foreach (var (run, useFamily) in (hebrew && !isSpace
                             ? SplitBy(piece, ReadingPaneRules.DrawsInHebrewFace)
                             : [(piece, true)]))
                {
                    yield return new Run(run)
                    {
                        FontFamily = useFamily ? family : fallback,
                        FontWeight = styled.Bold ? FontWeights.Bold : FontWeights.Normal,
                        FontSize = isSpace ? spaceSize : size
                    };
                }
            }
        }
    }

    /// <summary>
    /// Example with IsWhiteSpace: "ab  c" yields ("ab", false), ("  ", true), ("c", false); an
    /// empty string yields nothing. Matches is the test's result for the whole stretch.
    /// </summary>
    private static IEnumerable<(string Text, bool Matches)> SplitBy(string segment, Func<char, bool> test)
    {
        for (var start = 0; start < segment.Length;)
        {
            var matches = test(segment[start]);
            var end = start;
            while (end < segment.Length && test(segment[end]) == matches)
            {
                end++;
            }
            yield return (segment.Substring(start, end - start), matches);
            start = end;
        }
    }

    /// <summary>
    /// Unknown names, null included, fall to the default family; the dyslexic option uses the
    /// bundled cascade when it is present.
    /// </summary>
    public static FontFamily FamilyFor(string fontName) => fontName switch
    {
        "serif" => new FontFamily("Georgia"),
        "rounded" => new FontFamily("Segoe UI"),
        "mono" => new FontFamily("Consolas"),
        "dyslexic" => BundledFonts.DyslexicCascade ?? new FontFamily("Segoe UI"),
        _ => new FontFamily("Segoe UI")
    };
}
