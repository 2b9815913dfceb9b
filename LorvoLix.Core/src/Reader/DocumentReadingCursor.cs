/*
 * Where a document read stands: the document's title, the text of each section as the read knows
 * it, and the section being read. The cursor is a value: moving it or storing a section's text
 * gives a new cursor and leaves the old one as it was. When a section's speech ends it says
 * whether the document is done, and otherwise where the read continues, the start of the next
 * section.
 */
using LorvoLix.Core.Documents;

namespace LorvoLix.Core.Reader;

/// <summary>The section of an opened document being read, and the sections' texts.</summary>
public sealed class DocumentReadingCursor
{
    /// <summary>What the end of a section's speech means for the document.</summary>
    /// <param name="Finished">The section was the document's last.</param>
    /// <param name="SectionIndex">Where the read continues: the next section.</param>
    /// <param name="CharacterOffset">The offset in that section to continue from.</param>
    public readonly record struct SpeechEnd(bool Finished, int SectionIndex, int CharacterOffset);

    private readonly string[] _sections;

    private DocumentReadingCursor(string title, string[] sections, int index)
    {
        Title = title;
        _sections = sections;
        // An empty list still has one place to stand, at 0; every other index is kept inside it.
        Index = Math.Clamp(index, 0, Math.Max(0, sections.Length - 1));
    }

    /// <summary>The cursor at <paramref name="startIndex"/> of a document just opened, clamped
    /// to its sections.</summary>
    public static DocumentReadingCursor Start(ImportedDocument document, int startIndex) =>
        new(document.Title, document.Sections.ToArray(), startIndex);

    public string Title { get; }

    /// <summary>The sections' texts, with any delivered through <see cref="WithSection"/>.</summary>
    public IReadOnlyList<string> Sections => _sections;

    /// <summary>The zero-based section being read.</summary>
    public int Index { get; }

    /// <summary>The text of the section being read; empty when the document has none.</summary>
    public string CurrentSection => _sections.Length == 0 ? string.Empty : _sections[Index];

    /// <summary>The section being read counted from 1, and how many there are: the third of five
    /// is (3, 5).</summary>
    public (int Current, int Total) Progress => (Index + 1, _sections.Length);

    /// <summary>The same document at another section, clamped to the sections there are.</summary>
    public DocumentReadingCursor MovedTo(int index) => new(Title, _sections, index);

    /// <summary>The same place, with one section's text replaced; an index outside the
    /// sections changes nothing.</summary>
    public DocumentReadingCursor WithSection(int index, string text)
    {
        if (index < 0 || index >= _sections.Length) return this;
        var sections = (string[])_sections.Clone();
        sections[index] = text;
        return new DocumentReadingCursor(Title, sections, Index);
    }

    /// <summary>The current section's speech ended: finished on the last section, otherwise the
    /// read continues at the start of the next one.</summary>
    public SpeechEnd EndOfSpeech() =>
        Index + 1 >= _sections.Length
            ? new SpeechEnd(true, Index, CurrentSection.Length)
            : new SpeechEnd(false, Index + 1, 0);

    /// <summary>The cursor on the next section, when there is one.</summary>
    public bool TryAdvance(out DocumentReadingCursor next)
    {
        next = this;
        if (Index + 1 >= _sections.Length) return false;
        next = MovedTo(Index + 1);
        return true;
    }
}
