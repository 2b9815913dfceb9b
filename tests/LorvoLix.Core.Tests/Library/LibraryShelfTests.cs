/*
 * Recording a converted book: the imported document's fingerprint is what the library keeps, a
 * conversion still running shows first with its progress, and the finished book's tile reads as
 * an audiobook with its length and how far it was listened to.
 */
using LorvoLix.Core.Documents;
using LorvoLix.Core.Library;
using LorvoLix.Core.Localization;

namespace LorvoLix.Core.Tests.Library;

public sealed class LibraryShelfTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("lorvolix-library").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void AConvertedBookIsRecordedAsAnAudiobook()
    {
        var source = Path.Combine(_dir, "story.md");
        File.WriteAllText(source, "# Story\n\nOnce upon a time.\n");
        var audiobook = Path.Combine(_dir, "story.mp3");
        File.WriteAllBytes(audiobook, [0]);
        var document = DocumentImporter.Import(source);
        var entry = new LibraryEntry
        {
            Id = Guid.NewGuid(),
            Title = document.Title,
            Path = source,
            Fingerprint = DocumentFingerprint.Of(document),
            AudiobookPath = audiobook,
            AudiobookPosition = 900,
            LastOpened = DateTimeOffset.UnixEpoch,
        };

        var books = LibraryShelfContent.Books([entry], [new PendingConversion(Guid.NewGuid(), "Next", 0.42)],
            File.Exists, _ => 3600, AppLanguage.English);

        Assert.Equal(("Converting… 42%", true), (books[0].Meta, books[0].IsConverting));
        Assert.Equal(("story", "Audiobook · 1 h", 0.25, true), (books[1].Title, books[1].Meta, books[1].Progress, books[1].IsOpenable));
        Assert.Equal("One book · Most recent first", LibraryShelfContent.CountLine(books, AppLanguage.English));
        // The same file imported again matches what was recorded; a changed one does not.
        Assert.Equal(entry.Fingerprint, DocumentFingerprint.Of(DocumentImporter.Import(source)));
        File.AppendAllText(source, "The end.\n");
        Assert.NotEqual(entry.Fingerprint, DocumentFingerprint.Of(DocumentImporter.Import(source)));
    }
}
