/*
 * Downloads a file pinned by size and identity to an archive path by way of a .partial file. A
 * .partial.id file beside it records which published build those bytes belong to. Each call asks
 * ResumableLength how many bytes can be reused, sends a GET with a Range from that offset, checks
 * the status and Content-Range, and then appends to or rewrites the partial through CopyAsync.
 * Only a partial of exactly the signed size is renamed to the archive path, after which the
 * identity is removed. Progress passes through MonotonicProgress, so it never moves backwards
 * across a restart.
 */
using System.Globalization;

namespace LorvoLix.Core.Updates;

/// <summary>
/// Resumes a partial download with an HTTP Range request when the partial
/// is left over from a download that fell over, instead of starting the
/// pinned archive from zero every time.
///
/// The server side is not assumed to honour a Range (the CDN it travels
/// through may ignore the header and answer 200 with the whole asset), so it
/// is checked rather than trusted: a 206 must account for exactly the bytes
/// already on disk, a 200 means the partial is discarded and the download
/// starts clean, and a 416 falls back to a clean download once, because
/// "cannot resume" and "cannot download at all" should not be the same
/// failure. Whatever path produced the finished file, its size is verified
/// against the signed value before it is accepted.
/// </summary>
public sealed class ResumableDownloader
{
    /// <summary>
    /// The same size is used for the FileStream's buffer and for the read buffer in CopyAsync.
    /// </summary>
    private const int BufferSize = 81_920;

    private readonly HttpClient _http;
    private readonly Action<string> _log;
    private readonly string _logTag;

    /// <param name="http">The client owning the handler any proxy or header policy is configured on.</param>
    /// <param name="log">Log sink; the health log is injected by the caller rather than reached for here.</param>
    /// <param name="logTag">The tag each log line starts with.</param>
    public ResumableDownloader(HttpClient http, Action<string>? log = null, string logTag = "update")
    {
        _http = http;
        // A missing sink becomes a no-op, so every log call can be made without a null check.
        _log = log ?? (static _ => { });
        _logTag = logTag;
    }

    /// <summary>
    /// The partial download that stands in front of <paramref name="archivePath"/>.
    /// </summary>
    public static string PartialPath(string archivePath) => archivePath + ".partial";

    /// <summary>
    /// Records what the partial's numbers belong to, so that nothing written
    /// for one published build is ever handed to another.
    /// </summary>
    public static string IdentityPath(string archivePath) => archivePath + ".partial.id";

    /// <summary>
    /// The identity that a partial download's bytes would have to carry for a
    /// resume to accept them: a partial is only ever continued for the same
    /// published build, not merely for the same number of bytes.
    /// </summary>
    public static string Identity(UpdateManifest manifest) => FileOf(manifest).Identity;

    /// <summary>
    /// The file the manifest pins, identified by its version, size and hash.
    /// </summary>
    private static ResumableFile FileOf(UpdateManifest manifest)
    {
        return new ResumableFile(
            manifest.Url,
            manifest.Size,
            string.Create(CultureInfo.InvariantCulture, $"{manifest.Version}|{manifest.Size}|{manifest.Sha256}"));
    }

    /// <summary>
    /// Downloads the pinned file to <paramref name="archivePath"/> through its
    /// ``.partial``, resuming from whatever that partial already holds when
    /// the earlier download's identity matches, and otherwise starting again
    /// from zero.
    /// </summary>
    /// <param name="manifest">The published build the archive must be.</param>
    /// <param name="archivePath">Where the verified archive finishes up.</param>
    /// <param name="progress">Monotonic 0..1 fraction of the archive, from zero.</param>
    /// <exception cref="HttpRequestException">A response that is not a success.</exception>
    /// <exception cref="IOException">The finished file does not have the signed size.</exception>
    public Task DownloadAsync(
        UpdateManifest manifest,
        string archivePath,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        return DownloadAsync(FileOf(manifest), archivePath, progress, cancellationToken);
    }

    /// <summary>
    /// The same download, for a file described directly rather than through
    /// a manifest.
    /// </summary>
    public async Task DownloadAsync(
        ResumableFile file,
        string archivePath,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(file);
        var partialPath = PartialPath(archivePath);
        var identityPath = IdentityPath(archivePath);
        var size = file.Size;

        var offset = ResumableLength(file, archivePath);
        if (offset == 0)
        {
            // Zero means there is nothing usable to resume. Every leftover is cleared, and the new
            // identity is written before any byte so that a download cut off midway can resume on
            // the next call.
            Discard(archivePath);
            File.WriteAllText(identityPath, file.Identity);
        }

        _log($"[{_logTag}] downloading {Megabytes(size)} MB, resuming from {Megabytes(offset)} MB");

        var reporter = new MonotonicProgress(progress);
        // The size-zero guard avoids reporting 0/0, which is NaN for doubles.
        reporter.Report(size == 0 ? 0 : (double)offset / size);

        // When offset equals size the partial is already complete, so no request is sent and the
        // code goes straight to the size check.
        if (offset < size)
        {
            var refused = false;
            // The loop runs at most twice. The second pass happens only after a 416 on a resume,
            // and because refused is then set, a second 416 reaches EnsureSuccessStatusCode and
            // throws.
            while (true)
            {
                using var response = await SendAsync(file.Url, offset, cancellationToken).ConfigureAwait(false);

                // A 416 on a request sent from zero carries no Range, so it is not retried and
                // fails like any other error status.
                if (offset > 0 && response.StatusCode == System.Net.HttpStatusCode.RequestedRangeNotSatisfiable && !refused)
                {
                    _log($"[{_logTag}] server refused the resume (416); starting again from zero");
                    Discard(archivePath);
                    File.WriteAllText(identityPath, file.Identity);
                    offset = 0;
                    refused = true;
                    continue;
                }

                response.EnsureSuccessStatusCode();

                // A 206 is accepted only for a real resume whose range starts at offset and whose
                // total is the signed size. For example, offset 4,000,000 of size 10,000,000 must
                // come with "bytes 4000000-9999999/10000000". A missing Content-Range makes From
                // null, which fails the check.
                var append = response.StatusCode == System.Net.HttpStatusCode.PartialContent;
                if (append)
                {
                    var range = response.Content.Headers.ContentRange;
                    if (offset == 0 || range?.From != offset || range.Length != size)
                    {
                        // Everything is discarded before the throw, so the next attempt starts
                        // from zero instead of resuming bytes the server did not confirm.
                        Discard(archivePath);
                        throw new InvalidDataException($"unexpected Content-Range {range} for a resume at {offset} of {size}");
                    }
                }
                else
                {
                    // A server that ignores the Range sends the whole file:
                    // the partial is wrong as anything and the count restarts with it.
                    if (offset > 0)
                        _log($"[{_logTag}] server ignored the resume (200); starting again from zero");
                    // With offset zero and append false, CopyAsync opens the partial with Create,
                    // which truncates it, and counts from zero.
                    offset = 0;
                }

                await CopyAsync(response, partialPath, append, offset, size, reporter, archivePath, cancellationToken).ConfigureAwait(false);
                break;
            }
        }

        // This check covers every path, including the one that skipped the request. If the
        // connection ends early, CopyAsync returns normally, the partial is short and this throws,
        // while the partial and its identity are kept so the next call can resume.
        if (size == 0 && !File.Exists(partialPath))
            File.WriteAllBytes(partialPath, Array.Empty<byte>());
        var written = new FileInfo(partialPath).Length;
        if (written != size)
            throw new IOException($"archive is {written} bytes so far, signed size is {size}");

        // The rename happens only after the size matches, and it replaces any archive already at
        // that path.
        File.Move(partialPath, archivePath, overwrite: true);
        // The identity goes after the rename, so a matching partial and identity pair no longer
        // exists once the archive is in place.
        TryDelete(identityPath);
        reporter.Report(1);

        _log($"[{_logTag}] downloaded {Megabytes(size)} MB");
    }

    /// <summary>
    /// Removes every artefact of an interrupted download - the partial, its
    /// identity, and a complete-but-unpinned archive - so that the next
    /// attempt cannot observe any of them.
    /// </summary>
    public static void Discard(string archivePath)
    {
        TryDelete(archivePath);
        TryDelete(PartialPath(archivePath));
        TryDelete(IdentityPath(archivePath));
    }

    /// <summary>
    /// The bytes a <see cref="DownloadAsync"/> would resume from right now
    /// for the published build this manifest names, or zero when whatever
    /// the partial holds cannot be for it.
    /// </summary>
    public static long ResumableLength(UpdateManifest manifest, string archivePath)
        => ResumableLength(FileOf(manifest), archivePath);

    /// <summary>
    /// The same question for a file described directly.
    /// </summary>
    public static long ResumableLength(ResumableFile file, string archivePath)
    {
        var partial = PartialPath(archivePath);
        var identityPath = IdentityPath(archivePath);

        try
        {
            // Both files must exist, because a partial without an identity cannot be tied to any
            // build.
            if (!File.Exists(partial) || !File.Exists(identityPath))
                return 0;

            if (File.ReadAllText(identityPath) != file.Identity)
                return 0;

            var length = new FileInfo(partial).Length;
            // A partial longer than the signed size cannot be this file, so it counts as nothing
            // to resume.
            return length <= file.Size ? length : 0;
        }
        catch (IOException)
        {
            // An IOException while reading, such as from a locked file, is also treated as nothing
            // to resume.
            return 0;
        }
    }

    private async Task<HttpResponseMessage> SendAsync(Uri url, long offset, CancellationToken ct)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, url);
        // From zero no Range is sent, so a 200 with the whole file is the expected answer.
        // Otherwise the header reads "bytes=offset-", an open-ended range to the end of the file.
        if (offset > 0)
            request.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(offset, null);

        // ResponseHeadersRead returns as soon as the headers arrive, so CopyAsync streams the body
        // instead of buffering the whole archive in memory.
        return await _http.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            ct).ConfigureAwait(false);
    }

    private static async Task CopyAsync(
        HttpResponseMessage response,
        string partial,
        bool append,
        long offset,
        long size,
        MonotonicProgress reporter,
        string archivePath,
        CancellationToken ct)
    {
        await using var source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        // Append continues after the bytes already on disk, while Create truncates the file for a
        // fresh start.
        await using var file = new FileStream(
            partial,
            append ? FileMode.Append : FileMode.Create,
            FileAccess.Write,
            FileShare.None,
            BufferSize,
            useAsync: true);

        var buffer = new byte[BufferSize];
        // Counting starts at offset, so the length check and the progress both cover the whole
        // file, not just this response.
        var total = offset;
        int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            total += read;
            // The check comes before the write, so no byte beyond the signed size reaches disk.
            // For example, with size 100 and offset 60, a 50-byte read makes total 110 and throws.
            if (total > size)
            {
                // The stream is closed before Discard so the partial's handle is released and the
                // file can be deleted.
                await file.DisposeAsync().ConfigureAwait(false);
                Discard(archivePath);
                throw new InvalidDataException($"archive is longer than the signed size {size}");
            }

            await file.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            reporter.Report(size == 0 ? 0 : (double)total / size);
        }
    }

    /// <summary>
    /// For example, 5,242,880 bytes gives "5.0".
    /// </summary>
    private static string Megabytes(long bytes) => (bytes / 1024.0 / 1024.0).ToString("0.0", CultureInfo.InvariantCulture);

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
                File.Delete(path);
        }
        catch
        {
            // A stray partial is squatted over the next time round; failing the
            // update over its cleanup is the thing not worth doing.
        }
    }

    /// <summary>
    /// Forwards a progress value only when it moves upwards, so a report at a
    /// just-resumed offset never moves the bar back.
    /// </summary>
    private sealed class MonotonicProgress(IProgress<double>? inner)
    {
        /// <summary>
        /// Starting below zero lets a first report of 0 through.
        /// </summary>
        private double _last = -1;

        public void Report(double value)
        {
            // After a 200 restart, total begins again at zero. If 0.4 was already shown, lower
            // values are dropped until the download passes 0.4 again.
            if (inner is null || value <= _last) return;
            // Values above 1 are capped at 1 before they are forwarded.
            _last = Math.Min(1, value);
            inner.Report(_last);
        }
    }
}
