/*
 * Turns library entries and pending conversions into tiles, then derives the filter, the count
 * line and the spoken phrase from those tiles alone. Every text comes from a Loc.L template in the
 * caller's language or Loc.Language, filled with invariant-culture numbers. Percent is the single
 * rounding rule behind both the converting line and the spoken progress.
 */
using System.Globalization;
using LorvoLix.Core.Home;
using LorvoLix.Core.Localization;

namespace LorvoLix.Core.Library;

/// <summary>The Library books a shelf displays.</summary>
/// <remarks>
/// Holds the shelf's shared answers in one place: which books are on the shelf, what a tile
/// reads, which tiles a filter shows, and what the shelf's status line says.
/// UI-agnostic, so it holds on every build.
/// </remarks>
public static class LibraryShelfContent
{
    /// <summary>The shelf's books: converting books first, then the library, most recently opened first.</summary>
    public static IReadOnlyList<LibraryBook> Books(
        IEnumerable<LibraryEntry> entries,
        IEnumerable<PendingConversion> pending,
        Func<string, bool> fileExists,
        Func<string, double?> durationOf,
        AppLanguage? language = null)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(pending);
        var lang = language ?? Loc.Language;
        // Pending items become tiles with no cover, path or progress. ConvertingFraction is
        // clamped to 0–1, so an overshooting 1.3 still draws a full bar while the text reads 100%
        // through Percent.
        IEnumerable<LibraryBook> working = pending.Select(p => new LibraryBook
        {
            Id = p.Token,
            Title = p.Title,
            // The status line at the fraction the bar shows, so the two move together.
            Meta = ConvertingText(p.Fraction, lang),
            ConvertingFraction = Math.Clamp(p.Fraction, 0, 1),
        });
        IEnumerable<LibraryBook> books = entries
            .OrderByDescending(e => e.LastOpened)
            .Select(e => Book(e, fileExists, durationOf, lang));
        // ToArray runs both lazy queries once, so fileExists and durationOf are called per entry
        // here and not again each time the result is enumerated.
        return working.Concat(books).ToArray();
    }

    /// <summary>One book as the shelf tile and the reading status line see it.</summary>
    public static LibraryBook Book(LibraryEntry entry, Func<string, bool> fileExists,
        Func<string, double?> durationOf, AppLanguage? language = null)
    {
        var lang = language ?? Loc.Language;
        // fileExists is never called for an entry without an audiobook path.
        var narratorPresent = entry.AudiobookPath is { } sourcePath && fileExists(sourcePath);
        var book = new LibraryBook
        {
            Id = entry.Id,
            Title = entry.Title,
            CoverPath = entry.CoverPath,
            HasAudiobook = entry.AudiobookPath is not null,
            IsStarred = entry.IsStarred,
            AudiobookPath = entry.AudiobookPath,
            IsOpenable = entry.IsReachable || narratorPresent,
        };

        // The audiobook branch comes first, so a book with a narrator never reads File not found
        // or Finished, even when its text is unreachable or done.
        if (entry.AudiobookPath is { } path)
        {
            var duration = durationOf(path);
            var meta = Loc.L("Audiobook", lang);
            // A null, zero or negative duration leaves the line as just Audiobook and the progress
            // null.
            if (duration is > 0)
            {
                meta = Joined(lang, meta, HomeFormat.Duration(duration.Value, lang));
            }

            // Example: a position of 900 over a duration of 3600 gives 0.25, and a position of
            // 4000 is capped at 1.
            return book with
            {
                Meta = meta,
                // Progress over the narrator's own length, where there is one. A book not
                // listened to yet has no position to show.
                Progress = duration is > 0 && entry.AudiobookPosition is > 0
                    ? Math.Min(entry.AudiobookPosition.Value / duration.Value, 1)
                    : null,
            };
        }

        if (!entry.IsReachable)
        {
            return book with { Meta = Loc.L("File not found", lang) };
        }

        if (entry.IsFinished)
        {
            return book with { Meta = Loc.L("Finished", lang), Progress = 1 };
        }

        // A fingerprint with zero sections counts as one, which avoids dividing by zero and
        // reading "of 0".
        var total = Math.Max(entry.Fingerprint.SectionCount, 1);
        // SectionIndex is zero-based: index 2 of 5 sections reads Section 3 of 5 with Progress
        // 0.4. Index 0 shows no bar, and an index past the count is capped at 1.
        return book with
        {
            Meta = string.Format(
                Invariant,
                Loc.L("Section {0} of {1}", lang),
                entry.SectionIndex + 1,
                total),
            Progress = entry.SectionIndex > 0
                ? Math.Min((double)entry.SectionIndex / total, 1)
                : null,
        };
    }

    /// <summary>What the filter shows: every book for All, only the starred ones for Starred.</summary>
    public static IReadOnlyList<LibraryBook> Visible(
        IReadOnlyList<LibraryBook> books, LibraryFilter filter) =>
        filter == LibraryFilter.Starred
            ? books.Where(b => b.IsStarred).ToArray()
            : books;

    /// <summary>The shelf's status line: the book count and the ordering.</summary>
    public static string CountLine(
        IReadOnlyList<LibraryBook> books, AppLanguage? language = null)
    {
        var lang = language ?? Loc.Language;
        // A preparation is not in the library yet, so it is left out of the count.
        var count = books.Count(b => !b.IsConverting);
        // Zero still takes the plural template, so an empty shelf reads 0 books.
        var countText = count == 1
            ? Loc.L("One book", lang)
            : string.Format(Invariant, Loc.L("{0} books", lang), count);
        return Joined(lang, countText, Loc.L("Most recent first", lang));
    }

    /// <summary>A tile as one spoken phrase: the reading meta with its separators as commas,
    /// then the progress, then whether it is starred.</summary>
    public static string SpokenMeta(LibraryBook book, AppLanguage? language = null)
    {
        var lang = language ?? Loc.Language;
        // Only the exact " · " separator becomes a comma. A language whose Joined template uses
        // another separator keeps that separator in the spoken text.
        var parts = new List<string> { book.Meta.Replace(" · ", ", ", StringComparison.Ordinal) };
        // A converting tile's percentage is already in its meta, so only ordinary tiles add
        // progress. A progress of 0.125 is spoken as 13% listened.
        if (!book.IsConverting && book.Progress is { } progress and > 0)
        {
            parts.Add(string.Format(
                Invariant, Loc.L("{0}% listened", lang), Percent(progress)));
        }

        if (book.IsStarred)
        {
            parts.Add(Loc.L("Starred", lang));
        }

        return string.Join(", ", parts);
    }

    /// <summary>The preparation tile's status line at <paramref name="fraction"/>.</summary>
    public static string ConvertingText(double fraction, AppLanguage? language = null) =>
        string.Format(
            Invariant,
            Loc.L("Converting… {0}%", language ?? Loc.Language),
            Percent(fraction));

    /// <summary>The fraction as the whole-number percentage the shelf's meta lines show.</summary>
    public static int Percent(double fraction) =>
        (int)Math.Round(
            Math.Clamp(double.IsFinite(fraction) ? fraction : 0, 0, 1) * 100,
            MidpointRounding.AwayFromZero);

    /// <summary>
    /// The joining pattern is itself localized, so a language can change both the separator and the
    /// order of the two parts.
    /// </summary>
    private static string Joined(AppLanguage language, string first, string second) =>
        string.Format(Invariant, Loc.L("{0} · {1}", language), first, second);

    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
}
