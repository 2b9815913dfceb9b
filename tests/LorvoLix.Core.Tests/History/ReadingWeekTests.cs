/*
 * A week of reads becomes history entries through FinishedRead, is grouped into days by
 * HomeContent, and sums into the home page's week figures.
 */
using LorvoLix.Core.History;
using LorvoLix.Core.Home;
using LorvoLix.Core.Localization;

namespace LorvoLix.Core.Tests.History;

public sealed class ReadingWeekTests
{
    [Fact]
    public void AWeekOfReadsSumsIntoTheHomeFigures()
    {
        // 3 March 2025 was a Monday, and all seven daily reads fall from that day onward.
        var monday = new DateTimeOffset(2025, 3, 3, 9, 0, 0, TimeSpan.Zero);
        // The commas and the dash are not counted as words, so each daily read counts four words.
        var reads = Enumerable.Range(0, 7).Select(day => new FinishedRead
        {
            Kind = ReadingHistoryKind.Screen,
            Text = "One, two — three four.",
            StartedAt = monday.AddDays(day),
            ListenedSeconds = 600,
        }).Concat(
        [
            // Heard only up to "two": two words of four.
            new FinishedRead { Kind = ReadingHistoryKind.Document, Text = "One two three four", StartedAt = monday.AddHours(2), ListenedSeconds = 30, SpokenThroughOffset = 7 },
            // Stopped at once: a reading, but no words heard.
            new FinishedRead { Kind = ReadingHistoryKind.Region, Text = "Gone", StartedAt = monday.AddHours(3), ListenedSeconds = 0.5 },
            // Nothing to read: no entry.
            new FinishedRead { Text = "  ", StartedAt = monday },
        ]);

        // ToEntry returns null for whitespace-only text, and OfType drops it, which leaves nine
        // entries.
        var entries = reads.Select(r => r.ToEntry()).OfType<ReadingHistoryEntry>().ToList();
        var days = HomeContent.GroupByDay(entries, HomeContent.HistoryPageSize, TimeZoneInfo.Utc);
        var week = new ReadingWeekSummary(
            [.. days.Select(d => new ReadingWeekDay(d.Day, d.Entries.Sum(e => e.DurationSeconds), d.Entries.Count))],
            entries.Sum(e => e.DurationSeconds), entries.Sum(e => e.WordsHeard), 0, entries.Count);

        Assert.Equal(7, days.Count);
        // The last day group is Monday, holding the daily read plus the document and region reads
        // started that morning.
        Assert.Equal((DateOnly.FromDateTime(monday.Date), 3), (days[^1].Day, days[^1].Entries.Count));
        // Offset 7 in "One two three four" covers "One two", which adds two words heard; the
        // 0.5-second region read adds a reading but no words.
        Assert.Equal((9, 7 * 4 + 2), (week.Readings, week.Words));
        // 7 × 600 + 30 + 0.5 = 4230.5 seconds, about 70.5 minutes, which the summary reports as
        // 71.
        Assert.Equal(71, week.Minutes);
        Assert.Equal("1 h 11 min", HomeFormat.Duration(week.Seconds, AppLanguage.English));
        Assert.Equal("One, two — three four.", entries[0].RereadText);
        // Entry 7 is the document read, and its reread text is empty, unlike the screen reads that
        // keep their full text.
        Assert.Equal("", entries[7].RereadText);
    }

    [Fact]
    public void ALongReadIsKeptAsAShortSnippet()
    {
        // Two hundred words separated by spaces and newlines force the snippet to be cut and its
        // whitespace collapsed.
        var text = string.Join("  \n", Enumerable.Repeat("word", 200));

        var entry = new FinishedRead { Kind = ReadingHistoryKind.Selection, Text = text, ListenedSeconds = 5 }.ToEntry()!;

        Assert.Equal(200, entry.WordCount);
        // The snippet is cut to between 100 characters and SnippetLength, ends with an ellipsis,
        // and has its newlines removed.
        Assert.InRange(entry.Snippet.Length, 100, ReadingHistoryText.SnippetLength);
        Assert.EndsWith("word…", entry.Snippet);
        Assert.DoesNotContain("\n", entry.Snippet);
    }
}
