/*
 * Keeps the local voice model in one folder and decides when it may be used. EnsureAsync runs one
 * caller at a time behind a semaphore. It checks or downloads each manifest file through
 * EnsureFileAsync and HashMatchesAsync, then writes a marker holding the manifest identity.
 * IsReady later trusts that marker plus exact file lengths instead of hashing again, and caches a
 * positive answer in a volatile flag until MarkSuspect clears it and deletes the marker. An
 * override folder skips download, hashing and the marker, and is judged only on which files exist.
 */
using System.Net.Http;
using System.Security.Cryptography;
using LorvoLix.Core.Updates;

namespace LorvoLix.Core.Tts.Local;

/// <summary>
/// The reader's local voices: where the model lives on this machine and how its bytes were checked.
///
/// Two places, and the difference between them is the whole point:
///
///   * A DEV OVERRIDE (QUAVOLIO_LOCALTTS_MODELS). The folder is trusted as placed. Nothing is downloaded,
///     nothing is hashed, nothing is marked.
///   * The NORMAL PATH. Every file is downloaded and hashed against the pinned manifest, and a marker
///     naming that manifest is written only after every file has matched. The marker is what
///     IsReady reads, so a model copied half over, or one from an older pin, is never "ready".
///
/// A read triggers nothing: the model is fetched in the background (DownloadInBackgroundAsync).
/// </summary>
public sealed class LocalVoiceModelStore
{
    /// <summary>A stand-in URL that is never fetched from: a base URL equal to it counts as none.</summary>
    public const string PlaceholderBaseUrl = "https://placeholder.invalid/lorvolix/voices/lightblue-2.5/";

    /// <summary>Where the Windows release publishes the voice model.</summary>
    public const string HostedBaseUrl =
        "https://voices-host.example/storage/v1/object/public/releases/windows/voices/lightblue-2.5/";

    /// <summary>
    /// File name of the marker inside the models folder; its contents are the manifest's Identity,
    /// and VerifiedOnDisk compares them after trimming.
    /// </summary>
    public const string VerifiedMarker = ".verified";

    /// <summary>One fresh attempt when a file fails its hash: a connection cut short is not a mismatch.</summary>
    public const int DownloadAttemptsPerFile = 2;

    private readonly LocalVoicePaths _paths;
    private readonly LocalVoiceManifest _manifest;
    private readonly Uri? _baseUrl;
    private readonly HttpClient _http;
    private readonly Action<string>? _log;
    /// <summary>
    /// Lets only one EnsureAsync at a time download or write into the models folder; readiness
    /// checks do not take it.
    /// </summary>
    private readonly SemaphoreSlim _downloading = new(1, 1);

    // Readiness is asked before every sentence, so a positive verdict is kept in memory until
    // MarkSuspect drops it.
    private volatile bool _knownReady;

    public LocalVoiceModelStore(
        LocalVoicePaths paths, LocalVoiceManifest? manifest = null,
        Uri? baseUrl = null, HttpClient? http = null, Action<string>? log = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        // With no manifest given, the compiled-in manifest is used, so a store always has a
        // manifest to compare against even when that manifest is not configured.
        _manifest = manifest ?? LocalVoiceManifest.Compiled;
        // An unpinned base URL is no source at all, and a bare host is not one either: without the
        // file names under it, using it would not fail, it would hash the publisher's index page
        // against each manifest entry and call the difference corruption.
        _baseUrl = baseUrl is { Scheme: "https" } u && u.AbsoluteUri != PlaceholderBaseUrl && u.AbsoluteUri.EndsWith('/')
            ? u : null;
        // A client created here gets a thirty-minute timeout; a supplied client keeps its own
        // settings and is used as is.
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        _log = log;
    }

    /// <summary>
    /// Either the default folder or the override folder, depending on how the paths were built.
    /// </summary>
    public string ModelsDirectory => _paths.ModelsDirectory;

    /// <summary>True when the model can be fetched at all: a pinned manifest and a URL to fetch from.
    /// A dev override needs neither.</summary>
    public bool IsConfigured => _paths.IsDevOverride || (_manifest.IsConfigured && _baseUrl is not null);

    /// <summary>Every file matches the manifest. A dev override counts as ready on a complete folder.</summary>
    public bool IsReady
    {
        get
        {
            // Only a true verdict is cached, so a false answer goes back to the disk on every call
            // and can turn true once a download finishes.
            if (_knownReady) return true;
            // The override folder is judged by file existence alone, the normal folder by marker
            // plus exact lengths; neither hashes here.
            var ready = _paths.IsDevOverride ? DevFolderReady() : VerifiedOnDisk();
            if (ready) _knownReady = true;
            return ready;
        }
    }

    /// <summary>
    /// Something outside this store has decided this copy cannot be trusted — a model file that stopped
    /// matching its own rows, or a runtime that refused to load it. Forget the verdict, remove the
    /// marker, and let the next ask check the disk again and download afresh. A dev override's files
    /// belong to their author, so they are forgotten but never deleted.
    /// </summary>
    public void MarkSuspect()
    {
        _knownReady = false;
        if (_paths.IsDevOverride) return;   // not ours to delete
        TryDelete(MarkerPath);
        _log?.Invoke("[local-tts] model marked for re-verification");
    }

    /// <summary>
    /// Makes the model present and verified, downloading it on the first ask. Returns true once every
    /// file matches the manifest, false when the model is neither configured nor present.
    ///
    /// Progress is reported 0..1 across the whole model.
    /// </summary>
    public async Task<bool> EnsureAsync(IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // Cheap path: a cached or on-disk verdict returns before the semaphore is touched.
        if (IsReady) return true;
        // Nothing can be downloaded here, so the current readiness is returned as is; with an
        // unconfigured manifest and no override, VerifiedOnDisk makes this false.
        if (_paths.IsDevOverride || !_manifest.IsConfigured) return IsReady;

        // If ct is cancelled while waiting, the wait throws before the semaphore is held, so the
        // finally block never releases one it did not take.
        await _downloading.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Checked again after the wait because another caller may have completed the download
            // while this one queued.
            if (IsReady) return true;

            // No download URL but the bytes may already be here — a machine that already had the
            // model. Confirm them against the manifest rather than refusing to report a model that
            // is under our own models folder. Nothing is declared verified unless every byte has
            // passed its SHA-256.
            if (_baseUrl is null)
            {
                return await VerifyInPlaceAsync(ct).ConfigureAwait(false);
            }

            Directory.CreateDirectory(ModelsDirectory);
            var downloader = new ResumableDownloader(_http, _log, logTag: "local-tts");

            // Math.Max keeps the divisor at least 1 when the manifest lists no files or only empty
            // ones.
            var total = Math.Max(1L, _manifest.Files.Sum(f => f.Size));
            // ForwardProgress drops values that do not rise, so a file that restarts after a
            // failed hash cannot move the bar backwards.
            var overall = progress is null ? null : new ForwardProgress(progress);
            var done = 0L;

            foreach (var file in _manifest.Files)
            {
                var offset = done;
                // Maps one file's fraction into the whole: with files of 100 and 300 bytes, total
                // is 400, and the second file at half done reports (100 + 0.5 × 300) / 400 =
                // 0.625.
                var slice = overall is null ? null : new Slice(p => overall.Report((offset + p * file.Size) / total));
                // Throws after a second hash mismatch; the exception leaves EnsureAsync, so the
                // marker below is never written, and files that already matched stay on disk to be
                // hashed again on the next call.
                await EnsureFileAsync(downloader, file, slice, ct).ConfigureAwait(false);
                done += file.Size;
                // Reports the file's end exactly, since the slice may never reach 1.0 on its own.
                overall?.Report((double)done / total);
            }

            // Only now, when the name list and every byte have been checked, does the folder earn
            // a verdict.
            await File.WriteAllTextAsync(MarkerPath, _manifest.Identity, ct).ConfigureAwait(false);
            _log?.Invoke($"[local-tts] model ready: {_manifest.Files.Count} files, "
                + $"{total / 1024d / 1024d:0.0} MB");
            // Returns IsReady rather than true, so the marker just written is read back and the
            // lengths are checked again before success is reported.
            return IsReady;
        }
        finally
        {
            // Released on every exit, including a thrown hash failure or a cancellation, so a
            // later EnsureAsync is not blocked.
            _downloading.Release();
        }
    }

    /// <summary>Starts the model on the way in, for a session that is about to be used but has not asked
    /// for it yet. Failures are logged rather than thrown: this is fire-and-forget by design, and a read
    /// must never wait behind it.</summary>
    public async Task DownloadInBackgroundAsync(
        Func<bool> wanted, TimeSpan? delay = null, CancellationToken ct = default)
    {
        // Thrown before the try, so a null callback reaches the caller instead of being logged.
        ArgumentNullException.ThrowIfNull(wanted);
        try
        {
            // Returns at once when there is nothing to fetch or the work is already done, without
            // waiting out the delay.
            if (IsReady || !_manifest.IsConfigured || _paths.IsDevOverride) return;

            // With no URL, the delay is skipped and the in-place verification runs at once.
            if (_baseUrl is not null)
                // Give reads the first go before the download starts.
                await Task.Delay(delay ?? BackgroundStartDelay, ct).ConfigureAwait(false);

            // The reader may have closed the book or turned the engine off while this waited.
            if (!wanted()) return;

            // Reuses EnsureAsync, so a foreground caller that started at the same time shares the
            // same semaphore and the second one finds the model ready.
            await EnsureAsync(ct: ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        catch (Exception ex)
        {
            // Every other failure, such as a hash mismatch after two downloads or a network error,
            // ends here as a log line.
            _log?.Invoke($"[local-tts] model download did not finish: {ex.GetType().Name}: {ex.Message}");
        }
    }

    /// <summary>Proves bytes already on disk against every manifest row before the folder may carry
    /// the marker. Used when this store has no URL to fetch from. The marker is written only after
    /// every file has matched.</summary>
    private async Task<bool> VerifyInPlaceAsync(CancellationToken ct)
    {
        // All lengths are checked before any hashing, so a missing file (length -1) or a short one
        // fails at once without reading the others.
        if (!_manifest.Files.All(f => LengthOf(PathOf(f)) == f.Size)) return false;
        foreach (var file in _manifest.Files)
        {
            // Stops at the first mismatch; no marker is written and no file is removed.
            if (!await HashMatchesAsync(PathOf(file), file, ct).ConfigureAwait(false))
            {
                _log?.Invoke($"[local-tts] {file.Path} does not match the manifest; "
                    + "the local voice stays off");
                return false;
            }
        }
        File.WriteAllText(MarkerPath, _manifest.Identity);
        _log?.Invoke($"[local-tts] model verified in place: {_manifest.Files.Count} files");
        return IsReady;
    }

    private async Task EnsureFileAsync(
        ResumableDownloader downloader, LocalVoiceModelFile file, IProgress<double>? progress,
        CancellationToken ct)
    {
        var target = PathOf(file);
        var parent = Path.GetDirectoryName(target);
        // Creates subfolders for manifest paths that contain a slash.
        if (!string.IsNullOrEmpty(parent)) Directory.CreateDirectory(parent);

        // Already on disk: trusted only if its length and its bytes both match. Size first, because a
        // wrong size needs no hashing of a gigabyte.
        if (File.Exists(target))
        {
            var onDiskMatches = new FileInfo(target).Length == file.Size
                && await HashMatchesAsync(target, file, ct).ConfigureAwait(false);
            // A file that already matches is kept as it is and never fetched again.
            if (onDiskMatches) return;
            _log?.Invoke($"[local-tts] {file.Path} does not match the manifest; fetching it again");
            // Removed before downloading, so the download starts from nothing instead of
            // continuing bytes already known to be wrong.
            ResumableDownloader.Discard(target);
        }

        // Only called once the caller has found _baseUrl non-null; the file path is resolved
        // relative to it, and the last argument changes whenever the version, path, size or hash
        // of the pinned row changes.
        var source = new ResumableFile(new Uri(_baseUrl!, file.Path), file.Size,
            $"{_manifest.Version}|{file.Path}|{file.Size}|{file.Sha256}");

        // Only a hash mismatch is retried here: an exception from DownloadAsync, such as a network
        // error or a cancellation, leaves the loop at once.
        for (var attempt = 1; ; attempt++)
        {
            await downloader.DownloadAsync(source, target, progress, ct).ConfigureAwait(false);
            if (await HashMatchesAsync(target, file, ct).ConfigureAwait(false)) return;

            // A corrupt file must never be parked as verified, and "resume from where it stopped"
            // would continue the corruption.
            ResumableDownloader.Discard(target);
            _log?.Invoke($"[local-tts] {file.Path} failed its hash (attempt {attempt})");
            // With two attempts allowed, attempt 1 failing loops back, and attempt 2 failing
            // throws.
            if (attempt >= DownloadAttemptsPerFile)
                throw new InvalidDataException(
                    $"{file.Path} does not match its SHA-256 after {attempt} downloads");
        }
    }

    private static async Task<bool> HashMatchesAsync(string path, LocalVoiceModelFile file, CancellationToken ct)
    {
        // Read-only and shared for reading, so another reader of the same file is not locked out
        // while hashing runs.
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read,
            bufferSize: 64 * 1024, useAsync: true);
        var digest = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        // Convert.ToHexString yields upper-case hex, and the case-insensitive compare lets the
        // manifest store either case.
        return Convert.ToHexString(digest).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }

    private string MarkerPath => Path.Combine(ModelsDirectory, VerifiedMarker);

    /// <summary>
    /// Manifest paths use '/', which is turned into this platform's separator.
    /// </summary>
    private string PathOf(LocalVoiceModelFile file) =>
        Path.Combine(ModelsDirectory, file.Path.Replace('/', Path.DirectorySeparatorChar));

    /// <summary>The marker is meaningful only while it names this very manifest and every required
    /// file is present at its exact recorded length.</summary>
    private bool VerifiedOnDisk()
    {
        if (!_manifest.IsConfigured) return false;
        try
        {
            if (!File.Exists(MarkerPath)) return false;
            // Trim tolerates a trailing newline; a marker from any other manifest identity counts
            // as not verified.
            if ((File.ReadAllText(MarkerPath)).Trim() != _manifest.Identity) return false;
            // Only lengths are checked here; the hashes were checked before the marker was
            // written.
            return _manifest.Files.All(f => LengthOf(PathOf(f)) == f.Size);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>The file's length as the manifest pins it: -1 when the file is missing, and for a
    /// symbolic link the length of the file it finally resolves to.</summary>
    internal static long LengthOf(string path)
    {
        var info = new FileInfo(path);
        if (!info.Exists) return -1;
        // A link is measured by the file it finally resolves to; a link whose target is missing
        // falls back to the length of the entry itself.
        if (info.LinkTarget is not null && info.ResolveLinkTarget(returnFinalTarget: true) is FileInfo target
            && target.Exists)
        {
            return target.Length;
        }
        return info.Length;
    }

    /// <summary>The dev folder is ready only when it carries what it was pointed at: once a manifest
    /// is pinned, every file it names; without one, anything at all.</summary>
    private bool DevFolderReady()
    {
        try
        {
            if (!Directory.Exists(ModelsDirectory)) return false;
            // Existence only: sizes and hashes of an override folder are never checked.
            return _manifest.IsConfigured
                ? _manifest.Files.All(f => File.Exists(PathOf(f)))
                : Directory.EnumerateFileSystemEntries(ModelsDirectory).Any();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    private static void TryDelete(string path)
    {
        // A delete that fails for IO or access reasons is ignored.
        try { if (File.Exists(path)) File.Delete(path); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>How long a background download waits, by default, before it starts.</summary>
    public static readonly TimeSpan BackgroundStartDelay = TimeSpan.FromSeconds(30);

    /// <summary>Adapts a per-file fraction into its slice of the whole-model fraction, so the file loop
    /// can hand this straight to ResumableDownloader. Reports are passed on synchronously.</summary>
    private sealed class Slice(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }

    /// <summary>Passes on only values that rise, capped at 1, synchronously like
    /// <see cref="Slice"/>.</summary>
    private sealed class ForwardProgress(IProgress<double> inner) : IProgress<double>
    {
        /// <summary>
        /// Starts at -1 so that a first report of 0 is passed on.
        /// </summary>
        private double _last = -1;

        public void Report(double value)
        {
            // Values above 1 are capped, so rounding past the end still ends at exactly 1.
            value = Math.Min(1, value);
            // Equal values are dropped as well, so repeated reports of the same fraction go
            // through only once.
            if (value <= _last) return;
            _last = value;
            inner.Report(value);
        }
    }
}
