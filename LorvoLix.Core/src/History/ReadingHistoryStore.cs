/*
 * Keeps the reading history on this PC: the entries Home lists, newest first, and one row of totals
 * per local day, which stays even while the history itself is off. Record turns a FinishedRead into
 * its entry and adds it to its day; Week sums the seven days ending on a given one for Home's
 * figures. Everything is saved as one JSON file after each change, and file errors are swallowed:
 * a missing or unreadable file starts empty, and a failed save keeps only what is in memory.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using LorvoLix.Core.Settings;

namespace LorvoLix.Core.History;

/// <summary>The reading history file, in LocalAppData: it never leaves this PC.</summary>
public sealed class ReadingHistoryStore
{
    /// <summary>The most entries kept; the oldest go first.</summary>
    public const int MaxEntries = 1000;

    static readonly JsonSerializerOptions Options = new()
    {
        Converters = { new TolerantEnumConverterFactory() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    readonly string _path;
    readonly TimeZoneInfo _zone;
    readonly object _lock = new();
    List<ReadingHistoryEntry> _entries = [];
    List<ReadingDayStats> _days = [];

    public ReadingHistoryStore(string? path = null, TimeZoneInfo? zone = null)
    {
        _path = path ?? DefaultPath();
        _zone = zone ?? TimeZoneInfo.Local;
        Load();
    }

    public static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorvoLix", "history.json");

    /// <summary>Raised after every change, on the thread that made it.</summary>
    public event Action? Changed;

    /// <summary>The kept entries, newest first.</summary>
    public IReadOnlyList<ReadingHistoryEntry> Entries { get { lock (_lock) return [.. _entries]; } }

    /// <summary>
    /// Adds a finished read to its day's totals and, with <paramref name="keepEntry"/>, to the list.
    /// Returns the entry, or null for a read with nothing in it.
    /// </summary>
    public ReadingHistoryEntry? Record(FinishedRead read, bool keepEntry)
    {
        if (read.ToEntry() is not { } entry) return null;
        lock (_lock)
        {
            var day = DayKey(DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(entry.StartedAt, _zone).DateTime));
            var index = _days.FindIndex(d => d.Day == day);
            var totals = index >= 0 ? _days[index] : new ReadingDayStats { Day = day };
            totals = totals with
            {
                Seconds = totals.Seconds + entry.DurationSeconds,
                Words = totals.Words + entry.WordsHeard,
                Pages = totals.Pages + (entry.Kind.RecognizesPage() ? 1 : 0),
                Readings = totals.Readings + 1,
            };
            if (index >= 0) _days[index] = totals;
            else _days.Add(totals);
            if (keepEntry)
            {
                _entries.Insert(0, entry);
                if (_entries.Count > MaxEntries) _entries.RemoveRange(MaxEntries, _entries.Count - MaxEntries);
            }
            Save();
        }
        Changed?.Invoke();
        return entry;
    }

    /// <summary>Removes one entry from the list; the day totals keep it.</summary>
    public void Delete(Guid id)
    {
        lock (_lock)
        {
            if (_entries.RemoveAll(e => e.Id == id) == 0) return;
            Save();
        }
        Changed?.Invoke();
    }

    /// <summary>Forgets every entry and every day's totals.</summary>
    public void Clear()
    {
        lock (_lock)
        {
            _entries = [];
            _days = [];
            Save();
        }
        Changed?.Invoke();
    }

    /// <summary>The seven days ending on <paramref name="today"/>, oldest first, with their sums.</summary>
    public ReadingWeekSummary Week(DateOnly today)
    {
        lock (_lock)
        {
            var days = Enumerable.Range(0, 7).Select(i => today.AddDays(i - 6))
                .Select(date => (date, totals: _days.FirstOrDefault(d => d.Day == DayKey(date))))
                .ToList();
            return new ReadingWeekSummary(
                [.. days.Select(d => new ReadingWeekDay(d.date, d.totals?.Seconds ?? 0, d.totals?.Readings ?? 0))],
                days.Sum(d => d.totals?.Seconds ?? 0),
                days.Sum(d => d.totals?.Words ?? 0),
                days.Sum(d => d.totals?.Pages ?? 0),
                days.Sum(d => d.totals?.Readings ?? 0));
        }
    }

    static string DayKey(DateOnly day) => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    void Load()
    {
        try
        {
            if (!File.Exists(_path)) return;
            var file = JsonSerializer.Deserialize<HistoryFile>(File.ReadAllText(_path), Options);
            _entries = [.. file?.Entries ?? []];
            _days = [.. file?.Days ?? []];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            _entries = [];
            _days = [];
        }
    }

    void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(new HistoryFile(_entries, _days), Options));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Kept in memory; the next change tries again.
        }
    }

    sealed record HistoryFile(List<ReadingHistoryEntry>? Entries, List<ReadingDayStats>? Days);
}
