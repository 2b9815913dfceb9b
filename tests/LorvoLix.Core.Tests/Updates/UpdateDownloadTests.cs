/*
 * Downloading and installing an update: an archive cut off part-way resumes from what arrived with
 * a Range request, a server that ignores the Range starts the file over, and the folder swap puts
 * the staged build in place keeping the setup's uninstaller.
 */
using System.Net;
using System.Security.Cryptography;
using LorvoLix.Core.Updates;

namespace LorvoLix.Core.Tests.Updates;

public sealed class UpdateDownloadTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own temp folder, and Dispose removes it with everything in it.
    /// </summary>
    readonly string _dir = Directory.CreateTempSubdirectory("lorvolix-update").FullName;
    /// <summary>
    /// There are 300,000 random bytes, so a wrong resume offset or a doubled start changes the hash
    /// and the length.
    /// </summary>
    static readonly byte[] Archive = RandomNumberGenerator.GetBytes(300_000);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The size and SHA-256 hex come from Archive itself, so only a byte-exact download matches the
    /// manifest.
    /// </summary>
    static UpdateManifest ManifestAt(Uri url) =>
        new(new AppVersion(2, 0, 0, 7), url, Archive.Length, Convert.ToHexString(SHA256.HashData(Archive)));

    static async Task SendAsync(HttpListenerResponse response, int from, int count)
    {
        // The length is set for the whole rest of the file even when fewer bytes are written, so a
        // cut answer looks truncated to the client; the flush sends the bytes before any abort.
        response.ContentLength64 = Archive.Length - from;
        await response.OutputStream.WriteAsync(Archive.AsMemory(from, count));
        await response.OutputStream.FlushAsync();
    }

    [Fact]
    public async Task AnInterruptedDownloadResumesFromWhatArrived()
    {
        var ranges = new List<long?>();
        using var server = new LoopbackServer(async context =>
        {
            var range = context.Request.Headers["Range"];
            // Only the open-ended "bytes=N-" form is parsed; for "bytes=1000-" this gives 1000.
            var from = range is null ? 0 : int.Parse(range["bytes=".Length..].TrimEnd('-'));
            lock (ranges) ranges.Add(range is null ? null : from);
            if (range is null)
            {
                // The first answer stops a third of the way in.
                await SendAsync(context.Response, 0, 100_000);
                // The abort and the throw cut the connection, and the server's catch then aborts
                // the answer again.
                context.Response.Abort();
                throw new IOException("cut");
            }
            // A 206 with Content-Range tells the client that the server honoured the resume
            // offset.
            context.Response.StatusCode = 206;
            context.Response.AddHeader("Content-Range", $"bytes {from}-{Archive.Length - 1}/{Archive.Length}");
            await SendAsync(context.Response, from, Archive.Length - from);
        });
        var manifest = ManifestAt(new Uri(server.BaseUrl, "LorvoLix.zip"));
        var archive = Path.Combine(_dir, "LorvoLix-2.0.0.7.zip");
        using var http = new HttpClient();
        var downloader = new ResumableDownloader(http);

        await Assert.ThrowsAnyAsync<Exception>(() => downloader.DownloadAsync(manifest, archive));
        // This is how many bytes the failed attempt kept on disk; the next download resumes from
        // it.
        var kept = ResumableDownloader.ResumableLength(manifest, archive);
        await downloader.DownloadAsync(manifest, archive);

        // Not all 100,000 sent bytes need to arrive, so kept is only bounded; there must be
        // exactly two requests, the second starting at kept.
        Assert.InRange(kept, 1, 100_000);
        Assert.Equal([null, kept], ranges);
        using var file = File.OpenRead(archive);
        Assert.True(manifest.Matches(file));
        Assert.False(File.Exists(ResumableDownloader.PartialPath(archive)));
    }

    [Fact]
    public async Task AServerThatIgnoresTheRangeStartsTheFileOver()
    {
        // The server answers every request with the whole file and ignores any Range.
        using var server = new LoopbackServer(context => SendAsync(context.Response, 0, Archive.Length));
        var manifest = ManifestAt(new Uri(server.BaseUrl, "LorvoLix.zip"));
        var archive = Path.Combine(_dir, "LorvoLix.zip");
        // A 5,000-byte partial file with a matching identity makes the downloader ask to resume.
        File.WriteAllBytes(ResumableDownloader.PartialPath(archive), Archive[..5000]);
        File.WriteAllText(ResumableDownloader.IdentityPath(archive), ResumableDownloader.Identity(manifest));
        using var http = new HttpClient();

        await new ResumableDownloader(http).DownloadAsync(manifest, archive);

        // Had the full body been added to the partial file, it would hold 305,000 bytes, not
        // Archive.
        Assert.Equal(Archive, File.ReadAllBytes(archive));
    }

    [Fact]
    public void TheSwapPutsTheStagedBuildInPlaceAndKeepsTheSetupUninstaller()
    {
        var staged = Directory.CreateDirectory(Path.Combine(_dir, "staging")).FullName;
        var target = Directory.CreateDirectory(Path.Combine(_dir, "LorvoLix")).FullName;
        File.WriteAllText(Path.Combine(staged, "LorvoLix.exe"), "new");
        // The staged build carries its own unins000.exe, which must not replace the setup's
        // uninstaller.
        File.WriteAllText(Path.Combine(staged, "unins000.exe"), "stray");
        File.WriteAllText(Path.Combine(target, "LorvoLix.exe"), "old");
        File.WriteAllText(Path.Combine(target, "unins000.exe"), "setup");
        File.WriteAllText(Path.Combine(target, "unins000.dat"), "setup data");

        var result = FolderSwap.Apply(staged, target, new DateTimeOffset(2030, 1, 1, 0, 0, 0, TimeSpan.Zero));

        Assert.Equal(FolderSwapOutcome.Installed, result.Outcome);
        Assert.Equal("new", File.ReadAllText(Path.Combine(target, "LorvoLix.exe")));
        Assert.Equal("setup", File.ReadAllText(Path.Combine(target, "unins000.exe")));
        Assert.Equal("setup data", File.ReadAllText(Path.Combine(target, "unins000.dat")));
        // The old executable is moved to PreviousBuildPath, not deleted.
        Assert.Equal("old", File.ReadAllText(Path.Combine(result.PreviousBuildPath!, "LorvoLix.exe")));
    }
}
