using LorvoLix.Core.Documents;

namespace LorvoLix.Core.DocumentViewer;

/// <summary>Anything the reader can show: a text file, a formatted book or a scanned page.</summary>
public sealed class ReadableDocument(
    string path,
    string title,
    ReadableKind kind,
    IEnumerable<ReadableSection> sections,
    IReadOnlyList<FlowText>? pages = null,
    PdfLayout? pdf = null,
    IReadOnlyList<OutlineItem>? outline = null,
    IReadOnlyList<int>? chapterStartSections = null)
{
    /// <summary>The normalized text, never fewer than one section.</summary>
    readonly List<ReadableSection> _sections = AtLeastOne(sections);

    public string Path { get; } = path;
    public string Title { get; } = title;
    public ReadableKind Kind { get; } = kind;

    /// <summary>Flowable content per page for books.</summary>
    public IReadOnlyList<FlowText> Pages { get; } = pages ?? [];

    /// <summary>Fixed-layout PDF pages.</summary>
    public PdfLayout? Pdf { get; } = pdf;

    public IReadOnlyList<ReadableSection> Sections => _sections;
    public IReadOnlyList<OutlineItem> Outline { get; } = outline ?? [];

    /// <summary>Section index each book chapter begins at, for jumps and position phrasing.</summary>
    public IReadOnlyList<int>? ChapterStartSections { get; } = chapterStartSections;

    public ImportedDocument Imported => new(Title, _sections.Select(s => s.Text), ChapterStartSections);

    public bool IsEmpty => _sections.All(s => string.IsNullOrWhiteSpace(s.Text));

    public bool HasPagesToRecognize => _sections.Any(s => s.NeedsRecognition);

    public int PageCount => Kind switch
    {
        ReadableKind.Pdf => Pdf?.Pages.Count ?? 1,
        ReadableKind.Book => Pages.Count,
        _ => 1,
    };

    static List<ReadableSection> AtLeastOne(IEnumerable<ReadableSection> sections)
    {
        List<ReadableSection> list = [.. sections];
        if (list.Count == 0)
            list.Add(new ReadableSection(string.Empty, TextMap.Empty, 0));
        return list;
    }

    /// <summary>The index of the section a given page belongs to, never out of range.</summary>
    public int SectionForPage(int page)
    {
        var found = 0;
        for (var i = 0; i < _sections.Count; i++)
            if (_sections[i].Page <= page)
                found = i;
        return found;
    }

    /// <summary>Replaces a section once the engine has read it, keeping the rest in place.</summary>
    public void ReplaceSection(int index, ReadableSection section)
    {
        if (index >= 0 && index < _sections.Count)
            _sections[index] = section;
    }

    /// <summary>One-based chapter number for a section of a book, by where chapters begin.</summary>
    public int ChapterOf(int section)
    {
        var starts = ChapterStartSections ?? [];
        var chapter = 0;
        for (var i = 0; i < starts.Count; i++)
            if (starts[i] <= section)
                chapter = i;
        return chapter + 1;
    }
}

/// <summary>One stretch of text with the page it belongs to.</summary>
public sealed record ReadableSection(
    string Text,
    TextMap Map,
    int Page)
{
    /// <summary>Section whose words still have to be read out of an image.</summary>
    public bool NeedsRecognition { get; init; }

    /// <summary>The section's recognized words.</summary>
    public IReadOnlyList<Models.Word> Words { get; init; } = [];

    /// <summary>A page the engine has not reached yet ("…" until then).</summary>
    public static ReadableSection Pending(int page) => new(PendingText, TextMap.Empty, page)
    {
        NeedsRecognition = true,
    };

    public const string PendingText = "…";
}

public sealed record OutlineItem(string Title, int Level, int Section, int Offset);
