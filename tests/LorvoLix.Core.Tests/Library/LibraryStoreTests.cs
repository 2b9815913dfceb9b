/*
 * The reading list as the program keeps it: a document read partway resumes where it stopped,
 * even after a restart, a changed file starts again with a notice, and clearing the list forgets
 * the documents outside the Library while its starred books only lose their place.
 */
using LorvoLix.Core.Documents;
using LorvoLix.Core.Library;

namespace LorvoLix.Core.Tests.Library;

public sealed class LibraryStoreTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("lorvolix-store").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void AReadResumesWhereItStoppedUntilTheListIsCleared()
    {
        var file = Path.Combine(_dir, "library.json");
        var notes = Write("notes.txt", "One.\n\nTwo.");
        var story = Write("story.txt", "Once upon a time.");
        var store = new LibraryStore(file);
        var first = store.Record(DocumentImporter.Import(notes), notes, ResumePoint.Beginning);
        store.UpdateProgress(first.Id, 0, 3);
        var starred = store.Record(DocumentImporter.Import(story), story, ResumePoint.Beginning);
        store.ToggleStar(starred.Id);

        // A new run reads the same file back: the latest document first, and the place reached.
        var reopened = new LibraryStore(file);
        Assert.Equal([starred.Id, first.Id], reopened.RecentItems().Select(r => r.Id));
        Assert.Equal(new ResumePoint(0, 3, false),
            LibraryStore.ResumePointFor(reopened.EntryForPath(notes), DocumentImporter.Import(notes)));

        File.WriteAllText(notes, "Something else entirely.");
        Assert.Equal(new ResumePoint(0, 0, true),
            LibraryStore.ResumePointFor(reopened.EntryForPath(notes), DocumentImporter.Import(notes)));

        reopened.UpdateProgress(starred.Id, 0, 5);
        reopened.Clear();
        var kept = Assert.Single(new LibraryStore(file).Entries);
        Assert.Equal((starred.Id, true, 0, null), (kept.Id, kept.IsStarred, kept.SectionIndex, kept.CharacterOffset));
    }

    string Write(string name, string text)
    {
        var path = Path.Combine(_dir, name);
        File.WriteAllText(path, text);
        return path;
    }
}
