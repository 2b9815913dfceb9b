/*
 * A read followed as the app follows it (begin, text, words spoken, sound played and paused, end)
 * lands in the history file and in Home's week figures; with the history off only the day's
 * totals are kept, and clearing forgets both.
 */
using LorvoLix.Core.History;
using LorvoLix.Core.Settings;

namespace LorvoLix.Core.Tests.History;

/// <summary>
/// Each test gets a fresh temporary folder, which Dispose deletes together with the history file.
/// </summary>
public sealed class ReadingHistoryStoreTests : IDisposable
{
    readonly string _folder = Directory.CreateTempSubdirectory("history-").FullName;

    public void Dispose() => Directory.Delete(_folder, true);

    [Fact]
    public void AFollowedReadIsKeptAndCountsInTheWeek()
    {
        var now = new DateTimeOffset(2025, 3, 5, 9, 0, 0, TimeSpan.Zero);
        // The tracker reads time through this closure, so each reassignment of now below moves its
        // clock.
        var tracker = new ReadingHistoryTracker(() => now);
        var path = Path.Combine(_folder, "history.json");
        var store = new ReadingHistoryStore(path, TimeZoneInfo.Utc);

        tracker.Begin(new HistorySource(ReadingHistoryKind.Screen, "Notepad", "notepad", null), TtsEngineKind.Edge);
        tracker.TextChanged("One two three");
        // The 2 seconds before Playing(true) do not count as listening.
        now = now.AddSeconds(2);
        tracker.Playing(true);
        tracker.SpokenThrough(3);
        now = now.AddSeconds(10);
        tracker.Paused(true);
        // Of the 92 seconds that pass, only the 10 before the pause and the 20 after it count,
        // which gives the 30 seconds asserted below.
        now = now.AddSeconds(60);       // paused: not listening
        tracker.Paused(false);
        tracker.TextChanged("Four five");   // the next section
        tracker.SpokenThrough(4);
        now = now.AddSeconds(20);
        store.Record(tracker.End()!, keepEntry: true);

        // A second store opened on the same path proves the entry was written to the file.
        var entry = Assert.Single(new ReadingHistoryStore(path, TimeZoneInfo.Utc).Entries);
        Assert.Equal(("Notepad", 5, 4, 30d), (entry.SourceAppName, entry.WordCount, entry.WordsHeard, entry.DurationSeconds));
        // RereadText joins the two texts the tracker was given, separated by a newline.
        Assert.Equal("One two three\nFour five", entry.RereadText);
        // The week ending on 8 March runs from 2 March to 8 March, so the read on 5 March lands at
        // Days[3].
        var week = store.Week(new DateOnly(2025, 3, 8));
        Assert.Equal((4, 1, 1, 30d), (week.Words, week.Pages, week.Readings, week.Seconds));
        Assert.Equal(7, week.Days.Count);
        Assert.Equal(30d, week.Days[3].Seconds);
        // Once a read has ended, a second End has nothing left to return.
        Assert.Null(tracker.End());
    }

    [Fact]
    public void WithTheHistoryOffOnlyTheDayTotalsStayUntilCleared()
    {
        var store = new ReadingHistoryStore(Path.Combine(_folder, "history.json"), TimeZoneInfo.Utc);
        // No SpokenThrough offset is set on this read.
        var read = new FinishedRead { Kind = ReadingHistoryKind.Selection, Text = "Private words", ListenedSeconds = 5, StartedAt = new DateTimeOffset(2025, 3, 5, 9, 0, 0, TimeSpan.Zero) };

        store.Record(read, keepEntry: false);
        Assert.Empty(store.Entries);
        // With keepEntry false no entry is stored, yet the day still counts the two words of
        // "Private words".
        Assert.Equal(2, store.Week(new DateOnly(2025, 3, 5)).Words);

        store.Clear();
        // Clear also removes the day totals, not just the entries.
        Assert.True(store.Week(new DateOnly(2025, 3, 5)).IsEmpty);
    }
}
