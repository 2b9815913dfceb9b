/*
 * Keeps every remembered document in one JSON file in the user's AppData: the recent-documents
 * list, the place reached in each, and the Library's own books (starred ones and those with an
 * audiobook) with their covers and listening positions. Each change is saved at once and then
 * announced through Changed, outside the lock, on the thread that made it. Documents outside the
 * Library are kept only up to MaxRecent, the oldest forgotten first. A damaged file starts an empty
 * list rather than failing the program.
 */
using System.Text.Json;
using LorvoLix.Core.Documents;

namespace LorvoLix.Core.Library;

/// <summary>The remembered documents and Library books, saved as JSON.</summary>
public sealed class LibraryStore
{
    /// <summary>How many documents outside the Library the list keeps, and the tray shows.</summary>
    public const int MaxRecent = 10;

    static readonly JsonSerializerOptions Options = new() { WriteIndented = true };

    readonly string _path;
    readonly object _gate = new();
    /// <summary>Most recently opened first.</summary>
    List<LibraryEntry> _entries;

    public LibraryStore(string? path = null)
    {
        _path = path ?? DefaultPath();
        _entries = Load();
    }

    public static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorvoLix", "library.json");

    /// <summary>Raised after every change has been saved.</summary>
    public event Action? Changed;

    /// <summary>Every remembered document, most recently opened first.</summary>
    public IReadOnlyList<LibraryEntry> Entries
    {
        get { lock (_gate) return _entries.ToArray(); }
    }

    /// <summary>The books on the Library shelf: starred, or with an audiobook.</summary>
    public IReadOnlyList<LibraryEntry> LibraryEntries
    {
        get { lock (_gate) return _entries.Where(InLibrary).ToArray(); }
    }

    public LibraryEntry? Entry(Guid id)
    {
        lock (_gate) return _entries.Find(e => e.Id == id);
    }

    /// <summary>The entry for a file, compared as full paths ignoring case.</summary>
    public LibraryEntry? EntryForPath(string path)
    {
        var key = Key(path);
        lock (_gate) return _entries.Find(e => Key(e.Path) == key);
    }

    /// <summary>The recent-documents rows, most recent first.</summary>
    public IReadOnlyList<RecentDocumentItem> RecentItems()
        => Entries.Take(MaxRecent).Select(RecentDocumentItem.From).ToArray();

    /// <summary>Where a reading of <paramref name="document"/> starts, from what the entry remembers:
    /// its place when the text is the same, the beginning when it is finished or unknown, and a
    /// restart with a notice when the text has changed since.</summary>
    public static ResumePoint ResumePointFor(LibraryEntry? entry, ImportedDocument document)
    {
        if (entry is null || entry.IsFinished) return ResumePoint.Beginning;
        if (entry.Fingerprint != DocumentFingerprint.Of(document))
            // A fingerprint taken by an older extraction differs without the file having changed,
            // so only one of the current extraction says the document did.
            return entry.Extraction == LibraryEntry.CurrentExtraction
                ? ResumePoint.Beginning with { Restarted = true }
                : ResumePoint.Beginning;
        var section = Math.Clamp(entry.SectionIndex, 0, Math.Max(0, document.Sections.Count - 1));
        return new ResumePoint(section, entry.CharacterOffset ?? 0, Restarted: false);
    }

    /// <summary>Remembers that <paramref name="document"/> at <paramref name="path"/> was opened now,
    /// starting at <paramref name="resume"/>; an entry for the same file is updated and moves to the top.</summary>
    public LibraryEntry Record(ImportedDocument document, string path, ResumePoint resume)
    {
        LibraryEntry recorded;
        lock (_gate)
        {
            var key = Key(path);
            var existing = _entries.Find(e => Key(e.Path) == key);
            recorded = (existing ?? new LibraryEntry { Id = Guid.NewGuid() }) with
            {
                Title = document.Title,
                Path = Path.GetFullPath(path),
                Fingerprint = DocumentFingerprint.Of(document),
                SectionIndex = resume.SectionIndex,
                CharacterOffset = resume.CharacterOffset,
                LastOpened = DateTimeOffset.UtcNow,
                IsFinished = false,
                Extraction = LibraryEntry.CurrentExtraction,
            };
            if (existing is not null) _entries.Remove(existing);
            _entries.Insert(0, recorded);
            // Documents outside the Library past MaxRecent are forgotten, the oldest first.
            var outside = _entries.Where(e => !InLibrary(e)).Skip(MaxRecent).ToList();
            _entries.RemoveAll(outside.Contains);
        }
        Saved();
        return recorded;
    }

    /// <summary>The place reached: a section and the character offset in it.</summary>
    public void UpdateProgress(Guid id, int section, int offset)
        => Update(id, e => e with { SectionIndex = section, CharacterOffset = offset, IsFinished = false });

    public void MarkFinished(Guid id) => Update(id, e => e with { IsFinished = true });

    public void ToggleStar(Guid id) => Update(id, e => e with { IsStarred = !e.IsStarred });

    public void SetAudiobookPath(Guid id, string path)
        => Update(id, e => e with { AudiobookPath = path, AudiobookPosition = null });

    public void SetAudiobookPosition(Guid id, double seconds)
        => Update(id, e => e with { AudiobookPosition = seconds });

    /// <summary>Forgets the audiobook and where it was listened to; the document stays.</summary>
    public void ClearAudiobook(Guid id)
        => Update(id, e => e with { AudiobookPath = null!, AudiobookPosition = null });

    public void SetCoverPath(Guid id, string path) => Update(id, e => e with { CoverPath = path });

    /// <summary>Clears the reading list: documents outside the Library are forgotten, and the
    /// Library's books only lose the place reached in them.</summary>
    public void Clear()
    {
        lock (_gate)
            _entries = _entries.Where(InLibrary)
                .Select(e => e with { SectionIndex = 0, CharacterOffset = null, IsFinished = false })
                .ToList();
        Saved();
    }

    static bool InLibrary(LibraryEntry entry) => entry.IsStarred || entry.AudiobookPath is not null;

    void Update(Guid id, Func<LibraryEntry, LibraryEntry> change)
    {
        lock (_gate)
        {
            var index = _entries.FindIndex(e => e.Id == id);
            // An unknown id changes nothing and announces nothing.
            if (index < 0) return;
            _entries[index] = change(_entries[index]);
        }
        Saved();
    }

    void Saved()
    {
        Save();
        Changed?.Invoke();
    }

    List<LibraryEntry> Load()
    {
        try
        {
            if (!File.Exists(_path)) return [];
            return (JsonSerializer.Deserialize<List<LibraryEntry>>(File.ReadAllText(_path), Options) ?? [])
                .OrderByDescending(e => e.LastOpened).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or NotSupportedException)
        {
            return [];
        }
    }

    void Save()
    {
        try
        {
            string json;
            lock (_gate) json = JsonSerializer.Serialize(_entries, Options);
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // Written beside the file and moved over it, so a crash mid-write keeps the old list.
            File.WriteAllText(_path + ".tmp", json);
            File.Move(_path + ".tmp", _path, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
        {
            // A failed save keeps the list in memory for this run.
            System.Diagnostics.Trace.WriteLine("[library] could not save the library: " + ex.Message);
        }
    }

    static string Key(string path)
    {
        try { return Path.GetFullPath(path).ToUpperInvariant(); }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return path.ToUpperInvariant();
        }
    }
}
