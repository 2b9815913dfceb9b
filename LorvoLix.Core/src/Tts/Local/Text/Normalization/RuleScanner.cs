/*
 * Rewrites a string by walking it left to right and, at each position, asking every NormalizerRule
 * whose regex match starts there to render a replacement. The first rule that accepts replaces its
 * span, and scanning resumes at that span's end. Each rule keeps one cached Match, which is
 * re-searched from the current position only after the scan has passed its start. The nearest
 * upcoming match start lets unclaimed text be copied in a single chunk.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace LorvoLix.Core.Tts.Local.Text.Normalization;

/// <summary>A single normalization pass: a recognizer plus the function that turns a recognized
/// span into its spoken form. Rules are consulted at every position by <see cref="RuleScanner"/>;
/// higher <see cref="Priority"/> wins within an equal-position tie, and on equal priority the rule
/// whose match has the greater span (longest match) wins.</summary>
internal sealed class NormalizerRule
{
    /// <summary>
    /// Receives the match, the whole input string and the options, so one compiled rule can vary
    /// its output per call without rebuilding its regex.
    /// </summary>
    private readonly System.Func<Match, string, NormalizerOptions, string> _render;

    /// <param name="render">Returns the replacement for the matched span, or <see
    /// langword="null"/> to mean "do not apply this rule here". The scanner then falls through
    /// to the next candidate rule for the same position.</param>
    public NormalizerRule(
        string name,
        int priority,
        Regex pattern,
        System.Func<Match, string, NormalizerOptions, string> render,
        bool needsDigit = true)
    {
        _render = render;
        Name = name;
        Priority = priority;
        Pattern = pattern;
        NeedsDigit = needsDigit;
    }

    public string Name { get; }
    public int Priority { get; }
    public Regex Pattern { get; }

    /// <summary>When <see langword="true"/> (the default), the rule is skipped outright for text
    /// containing no ASCII digit.</summary>
    public bool NeedsDigit { get; }

    public string Render(Match match, string text, NormalizerOptions options) =>
        _render(match, text, options);

    /// <summary>
    /// Only CultureInvariant is set, so matching stays case-sensitive and no casing behavior
    /// depends on the current culture.
    /// </summary>
    public static Regex Compile(string pattern) =>
        new(pattern, RegexOptions.CultureInvariant);
}

/// <summary>Drives a set of <see cref="NormalizerRule"/>s left to right over a string, leaving text that
/// no rule claims untouched.</summary>
internal static class RuleScanner
{
    public static string Scan(string text, IReadOnlyList<NormalizerRule> rules, NormalizerOptions options)
    {
        var output = new StringBuilder(text.Length + 16);
        // Only ASCII 0–9 count here, so text whose only digits are other Unicode digits still
        // skips every digit-gated rule.
        bool hasDigit = text.AsSpan().IndexOfAnyInRange('0', '9') >= 0;

        // Cached match per rule, re-found only once the scan position has moved past the
        // rule's match, so each rule's regex is not rerun at every position.
        var matches = new Match[rules.Count];
        var skipped = new bool[rules.Count];
        for (int r = 0; r < rules.Count; r++)
        {
            if (!hasDigit && rules[r].NeedsDigit)
            {
                skipped[r] = true;
                continue;
            }
            // Found turns a failed match into null, and a null entry is never re-searched, so a
            // rule with no match past this point drops out for the rest of the string.
            matches[r] = Found(rules[r].Pattern.Match(text, 0));
        }

        // Hoisted out of the per-position loop (cleared at its top), so the scan allocates
        // once per string instead of once per character index.
        var candidates = new List<(int End, NormalizerRule Rule, Match Match)>();

        int i = 0;
        while (i < text.Length)
        {
            candidates.Clear();

            // The nearest start of a cached match past position i; text up to it is copied
            // unchanged when no rule matches here.
            int next = text.Length;

            for (int r = 0; r < rules.Count; r++)
            {
                if (skipped[r])
                {
                    continue;
                }

                var m = matches[r];
                if (m is not null && m.Index < i)
                {
                    // Stale: matched for an earlier position now being copied over.
                    matches[r] = Found(rules[r].Pattern.Match(text, i));
                }

                var current = matches[r];
                if (current is null)
                {
                    continue;
                }

                // A zero-length match is never a candidate; it caps next at one char past i. It
                // stays cached until i moves past it and it is re-searched.
                if (current.Index == i && current.Length > 0)
                {
                    candidates.Add((current.Index + current.Length, rules[r], current));
                }
                else if (current.Index == i && i + 1 < next)
                {
                    next = i + 1;
                }
                else if (current.Index > i && current.Index < next)
                {
                    next = current.Index;
                }
            }

            // Example: for "ab12" with the only match at index 2, next is 2, so "ab" is appended
            // in one step and i jumps straight to 2.
            if (candidates.Count == 0)
            {
                output.Append(text, i, next - i);
                i = next;
                continue;
            }

            // Prefer higher priority, then the longest match.
            var ordered = candidates
                .OrderByDescending(c => c.Rule.Priority)
                .ThenByDescending(c => c.End);

            string? replacement = null;
            int consumedTo = 0;
            foreach (var (candidateEnd, rule, match) in ordered)
            {
                // Rendering is lazy: a lower-ranked candidate is rendered only after every
                // higher-ranked one returned null.
                replacement = rule.Render(match, text, options);
                if (replacement is not null)
                {
                    consumedTo = candidateEnd;
                    break;
                }
            }

            if (replacement is not null)
            {
                output.Append(replacement);
                // Jumping to the winner's end means its span is never rescanned. Any other rule's
                // match that starts inside it becomes stale in the next round and is searched
                // again from the new position.
                i = consumedTo;
            }
            else
            {
                // Every candidate declined at this position: copy one char (a full surrogate
                // pair if this is a high surrogate — keeps non-BMP characters intact) and retry.
                int len = (char.IsHighSurrogate(text[i]) && i + 1 < text.Length) ? 2 : 1;
                output.Append(text, i, len);
                i += len;
            }
        }

        return output.ToString();
    }

    private static Match? Found(Match m) => m.Success ? m : null;
}
