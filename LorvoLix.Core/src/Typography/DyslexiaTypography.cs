/*
 * Holds the dyslexia display options with their clamped ranges, and turns a paragraph into styled
 * runs for the host to render. StyledRuns classifies every UTF-16 unit by script and whitespace,
 * and lets neutral units inherit a neighbouring script. It then marks each word's bold prefix
 * through BoldPrefixLength and merges equal neighbours into runs. TilesExactly and PreservesText
 * are the checks a caller applies before trusting a split.
 */
using System;
using System.Collections.Generic;
using LorvoLix.Core.Models;
using LorvoLix.Core.Settings;

namespace LorvoLix.Core.Typography;

/// <summary>
/// Dyslexia-friendly presentation settings for one locale. All three dyslexia tools
/// — character/word spacing, bionic reading and line focus — share these
/// options. The defaults ARE the experience; most students never open the
/// panel, so they are the product's first impression.
/// </summary>
public readonly record struct DyslexiaPaneOptions(
    double LetterSpacing,
    double WordSpacing,
    double LineSpacing,
    bool Bionic,
    bool LineFocus)
{
    /// <summary>Validating factory: every stored edit goes through the allowed ranges.</summary>
    public static DyslexiaPaneOptions Clamped(
        double letterSpacing, double wordSpacing, double lineSpacing,
        bool bionic, bool lineFocus) =>
        new(
            Math.Clamp(letterSpacing, AppSettings.MinLetterSpacing, AppSettings.MaxLetterSpacing),
            Math.Clamp(wordSpacing, AppSettings.MinWordSpacing, AppSettings.MaxWordSpacing),
            Math.Clamp(lineSpacing, AppSettings.MinLineSpacing, AppSettings.MaxLineSpacing),
            bionic,
            lineFocus);
}

/// <summary>
/// A run of the source with the styling LorvoLix applies on top of the theme:
/// the script the text is read in (which picks the <i>configured</i> voice*)
/// and the part emphasised for bionic reading. All ranges index the original
/// UTF-16 string. *A run holds one script — not one language; Hebrew and
/// Arabic share the Right-to-Left family, so voice choice must not read a
/// family for it.
/// </summary>
public readonly record struct StyledTextRun(TextRange Range, TextScript Script, bool Bold);

/// <summary>
/// Text-styling decisions that are not drawing: the bold prefix length the
/// research (see DyslexiaPane.razor) recommends, and how a paragraph's
/// text becomes the ordered runs the host renders.
/// </summary>
public static class DyslexiaTypography
{
    /// <summary>
    /// The share of a word that bionic reading bolds, rounded up and never
    /// less than one character — the compromise value from the research note.
    /// </summary>
    public static int BoldPrefixLength(int wordLength) =>
        wordLength <= 0 ? 0 : Math.Max(1, (int)Math.Ceiling(wordLength * 0.4));

    /// <summary>
    /// The source split into styled runs: one per change of script or bold,
    /// split so the runs tile the source exactly, with each word's bionic
    /// prefix bolded (only when <paramref name="bionic"/> is on). Words are
    /// maximal runs between whitespace, and whitespace never bolds — a bolded
    /// space would mark nothing and blur the next word's start.
    ///
    /// Neutral characters (digits, punctuation, spaces) take the script they
    /// sit with: before the first letter by the first letter's script, within
    /// the text by the preceding letter. Without that, "(דוד)" would sprinkle
    /// brackets into the Hebrew voice and digits into whichever voice opened.
    /// </summary>
    public static IReadOnlyList<StyledTextRun> StyledRuns(string text, bool bionic)
    {
        // An empty or null text yields no runs. Every other text yields at least one, because the
        // final pass always closes the last run.
        if (string.IsNullOrEmpty(text))
            return Array.Empty<StyledTextRun>();

        var length = text.Length;
        var scripts = new TextScript[length];
        var spaces = new bool[length];
        for (var i = 0; i < length; i++)
        {
            // Indexes and word lengths count UTF-16 code units, so a character outside the basic
            // plane counts as two units.
            scripts[i] = TextScripts.Of(text[i]);
            spaces[i] = char.IsWhiteSpace(text[i]);
        }

        // The first non-neutral character opens the text, falling back to
        // Latin for a fully neutral paragraph.
        var before = TextScript.Latin;
        foreach (var script in scripts)
            if (script != TextScript.Neutral) { before = script; break; }

        var effective = new TextScript[length];
        var carry = before;
        for (var i = 0; i < length; i++)
        {
            // Example: in "(ab) 7", with a and b letters of one script, the brackets, the space
            // and the 7 all take that script, so the text is a single script throughout.
            if (scripts[i] == TextScript.Neutral)
            {
                effective[i] = carry;
            }
            else
            {
                effective[i] = scripts[i];
                carry = scripts[i];
            }
        }

        var bold = new bool[length];
        if (bionic)
        {
            var at = 0;
            while (at < length)
            {
                // Whitespace units are skipped and never bolded. A word runs up to the next
                // whitespace unit, so its punctuation and digits belong to it and can be bolded.
                if (spaces[at]) { at++; continue; }
                var wordEnd = at;
                while (wordEnd < length && !spaces[wordEnd]) wordEnd++;
                // Example: a 5-unit word gives ceil(2.0) = 2 bold units, a 3-unit word ceil(1.2) =
                // 2, and a 1-unit word 1; the prefix never exceeds the word.
                var prefix = BoldPrefixLength(wordEnd - at);
                for (var i = at; i < wordEnd; i++)
                    if (i - at < prefix) bold[i] = true;
                at = wordEnd;
            }
        }

        var runs = new List<StyledTextRun>();
        var runStart = 0;
        // A run closes when the script or the bold flag changes, and always at the end. Example:
        // "ab 12" with bionic on and a and b in one script gives (start 0, length 1) bold, (1, 2)
        // plain for "b ", (3, 1) bold, then (4, 1) plain.
        for (var i = 1; i <= length; i++)
        {
            if (i != length && effective[i] == effective[i - 1] && bold[i] == bold[i - 1])
                continue;

            runs.Add(new StyledTextRun(new TextRange(runStart, i - runStart),
                effective[i - 1], bold[i - 1]));
            runStart = i;
        }

        return runs;
    }

    /// <summary>
    /// True when the runs tile the string exactly — from 0 to the end, in
    /// order, with no gap, overlap, or empty run. The host trusts this
    /// property when it splits a paragraph into DOM spans:
    /// a tiling that is not
    /// exact would duplicate or drop a character, so the host falls back to
    /// unstyled text whenever the property does not hold.
    /// </summary>
    public static bool TilesExactly(string text, IReadOnlyList<StyledTextRun> runs)
    {
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(runs);

        var expected = 0;
        foreach (var run in runs)
        {
            // Each run must start where the previous one ended, the first at 0, and must be
            // non-empty. The last must end at the text's length, so an empty text tiles only with
            // no runs.
            if (run.Range.Location != expected || run.Range.Length <= 0)
                return false;

            expected = run.Range.End;
        }

        return expected == text.Length;
    }

    /// <summary>
    /// True when concatenating the pieces in order reproduces the original
    /// exactly. The structural styling (heading and paragraph tags)
    /// relies on this to present markup WITHOUT ever losing a
    /// character — source that cannot be strip-reconstituted is shown
    /// unchanged.
    /// </summary>
    public static bool PreservesText(string original, IEnumerable<string> pieces)
    {
        ArgumentNullException.ThrowIfNull(original);
        ArgumentNullException.ThrowIfNull(pieces);
        // string.Concat treats a null piece as empty, so a null piece alone does not break the
        // match.
        return string.Concat(pieces) == original;
    }
}
