/*
 * Finds a newer build through a signed feed, downloads it with resume, checks the archive against
 * the manifest's hash, extracts it to a staging folder, and hands the folder swap to the staged
 * exe. The constructor fills in defaults and runs Probe once. Its result gates CheckAsync and
 * StartInstall. The archive, the staging folder and the release notes all live under the updates
 * folder. StartInstall only returns true after DownloadAndStageAsync has left a newer exe there,
 * and CleanUpAfterInstall runs after the swap. Failures are logged and turned into outcome values.
 * A download cancelled through its own token is rethrown.
 */
using System.Diagnostics;

using LorvoLix.App.Platform;
using LorvoLix.Core.Updates;

namespace LorvoLix.App.Updates;

/// <summary>
///     Finds, downloads and stages a newer LorvoLix. One instance per running app.
/// </summary>
/// <remarks>
///     <para>
///         Every method swallows and logs what it can touch. An unreachable site, a corrupt archive or a
///         read-only disk must never surface as a crash report about a feature that did nothing wrong.
///     </para>
/// </remarks>
internal sealed class UpdateService : IDisposable
{
	/// <summary>
	/// Supplies manifests to each UpdateChecker. Dispose releases it only when it implements
	/// IDisposable.
	/// </summary>
	private readonly IUpdateFeedSource _feed;
	private readonly HttpClient _downloads;
	/// <summary>
	/// Every manifest must be signed with this key. Probe disables the service for any length other
	/// than 32, including an empty array.
	/// </summary>
	private readonly byte[] _publicKey;
	/// <summary>
	/// Stored without a trailing separator, so GetDirectoryName in CleanUpAfterInstall returns the
	/// folder that holds the install folder and its .old-* siblings.
	/// </summary>
	private readonly string _installFolder;
	private readonly string _updatesFolder;
	/// <summary>
	/// The baseline for HasStagedUpdate and the checker. The default value makes Probe report
	/// UnknownVersion.
	/// </summary>
	private readonly AppVersion _running;
	/// <summary>
	/// Receives every "[update]" line. It falls back to Diagnostics.Log when none is given.
	/// </summary>
	private readonly Action<string> _log;

	/// <param name="installFolder">
	///     Where the build being updated lives. <see langword="null" /> is the process's own folder;
	///     the value is a seam for tests, which point it at a scratch folder.
	/// </param>
	/// <param name="feed">Where manifests come from. <see langword="null" /> uses the default HTTP feed.</param>
	/// <param name="publicKey">The key every manifest must be signed with.</param>
	/// <param name="updatesFolder">
	///     Where archives download to and builds stage under; <see langword="null" /> is a folder in the
	///     local application data.
	/// </param>
	/// <param name="running">The version treated as current; <see langword="null" /> is the assembly's own.</param>
	/// <param name="downloads">
	///     The HTTP client for archives. Owning it here keeps <see cref="Dispose" /> the one place to
	///     tear it down.
	/// </param>
	public UpdateService(
		string? installFolder = null,
		IUpdateFeedSource? feed = null,
		byte[]? publicKey = null,
		string? updatesFolder = null,
		AppVersion? running = null,
		HttpClient? downloads = null,
		Action<string>? log = null)
	{
		// Every field is resolved before the Probe call below, because Probe reads _publicKey,
		// _running and _installFolder.
		_log = log ?? Diagnostics.Log;

		// Trailing separators are trimmed so the parent folder can be found for the clean-up.
		_installFolder = (installFolder ?? AppContext.BaseDirectory).TrimEnd(
			Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

		_publicKey = publicKey ?? UpdateSigningKey.Bytes;
		_feed = feed ?? new HttpUpdateFeedSource();
		_updatesFolder = updatesFolder ?? DefaultUpdatesFolder;
		_running = running ?? Current;
		// The 30-minute timeout applies only to a client created here. A client that is handed in
		// keeps its own settings.
		_downloads = downloads ?? new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
		// Evaluated once, so Unavailable never changes for this instance, even if the install
		// folder later becomes writable.
		Unavailable = Probe();
	}

	/// <summary>Where a verified archive is extracted before <see cref="StartInstall" /> swaps the folder.</summary>
	public string StagingFolder => Path.Combine(_updatesFolder, "staging");

	/// <summary>Where archives download to when no folder is handed in.</summary>
	internal static string DefaultUpdatesFolder => Path.Combine(
		Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorvoLix", "updates");

	/// <summary>Staging is where a verified build is extracted before the swap; named once so the two folders are not welded together in more than one place.</summary>
	internal static string DefaultStagingFolder => Path.Combine(DefaultUpdatesFolder, "staging");

	/// <summary>Why the Settings button is greyed out, if it is.</summary>
	public UpdateUnavailableReason Unavailable { get; }

	/// <summary>True when the button is worth offering.</summary>
	public bool IsAvailable => Unavailable == UpdateUnavailableReason.None;

	/// <summary>True once a build newer than the one running sits staged and awaiting <see cref="StartInstall" />.</summary>
	public bool HasStagedUpdate
	{
		get
		{
			// StagedVersion reads the exe's file version from disk on every access, so it is read
			// once here.
			var staged = StagedVersion;
			// For example, staged 2.4.0 over running 2.3.1 gives true. A staged build equal to or
			// older than the running one, or no staged exe, gives false.
			return staged is { } version && version > _running;
		}
	}

	/// <summary>The version of the staged build, or <see langword="null" /> when nothing is staged.</summary>
	public AppVersion? StagedVersion => ExeVersion(Path.Combine(StagingFolder, "LorvoLix.exe"));

	/// <summary>The file version of <paramref name="exe" />, or <see langword="null" /> when it is missing or unreadable.</summary>
	internal static AppVersion? ExeVersion(string exe)
	{
		// A missing exe gives null without touching the file.
		if (!File.Exists(exe))
		{
			return null;
		}

		// Unreadable version info and an unparsable FileVersion both end as null rather than an
		// exception.
		try
		{
			return AppVersion.TryParse(FileVersionInfo.GetVersionInfo(exe).FileVersion, out var version) ? version : null;
		}
		catch
		{
			return null;
		}
	}

	/// <summary>The running build, read from the assembly rather than a constant someone forgets to bump.</summary>
	public static AppVersion Current => AppVersion.OfAssembly(typeof(UpdateService).Assembly);

	/// <summary>Checks for a newer build; never throws.</summary>
	public async Task<UpdateCheckResult> CheckAsync(
		DateTimeOffset? lastCheck, bool force, CancellationToken cancellationToken = default)
	{
		// Returns before any network call when Probe found a blocking reason.
		if (!IsAvailable)
		{
			return new UpdateCheckResult(UpdateCheckOutcome.Unavailable, null);
		}

		// A new checker is built for each call. Nothing carries over between checks except the
		// lastCheck the caller passes in.
		var result = await new UpdateChecker(_feed, _publicKey, _running).CheckAsync(
			lastCheck, force, cancellationToken).ConfigureAwait(false);

		// A steady "up to date" every time Settings opens would drown the line that explains a failure.
		if (result.Outcome != UpdateCheckOutcome.UpToDate)
		{
			_log(
				$"[update] check: {result.Outcome}"
				+ (result.Rejection == UpdateManifestRejection.None ? "" : $" ({result.Rejection})")
				+ (result.Update == null ? "" : $" -> {result.Update.Version}"));
		}

		return result;
	}

	/// <summary>
	///     Downloads <paramref name="manifest" />'s build, checks it against the manifest's hash, and
	///     extracts it to <see cref="StagingFolder" />.
	/// </summary>
	public async Task<UpdateStagingOutcome> DownloadAndStageAsync(
		UpdateManifest manifest,
		IProgress<double>? progress = null,
		CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(manifest);

		// The file name carries the version, so a partial download of one version sits under a
		// different name from another version's.
		var archive = Path.Combine(_updatesFolder, $"LorvoLix-{manifest.Version}.zip");
		var downloader = new ResumableDownloader(_downloads, _log, "update");
		Directory.CreateDirectory(_updatesFolder);

		// A partial archive left by a cancelled run or a dropped connection is resumed; whether one was
		// there decides whether a checksum mismatch is worth one more download from zero.
		var resumed = ResumableDownloader.ResumableLength(manifest, archive) > 0;
		// Null means the download completed. A non-null value is DownloadFailed and is returned
		// unchanged.
		var outcome = await DownloadOnceAsync(downloader, manifest, archive, progress, cancellationToken).ConfigureAwait(false);
		if (outcome is { } earlyFailure)
		{
			return earlyFailure;
		}

		var trusted = HashMatches(manifest, archive);
		// A retry happens at most once, and only after a resume. A mismatch on a download that
		// already started from zero is final and falls through to the check below.
		if (!trusted && resumed)
		{
			_log($"[update] checksum mismatch after resuming {manifest.Version}; downloading once more from zero");
			// The bad archive is discarded first, so the second download has nothing to resume and
			// starts from zero.
			ResumableDownloader.Discard(archive);
			outcome = await DownloadOnceAsync(downloader, manifest, archive, progress, cancellationToken).ConfigureAwait(false);
			if (outcome is { } retryFailure)
			{
				return retryFailure;
			}
			trusted = HashMatches(manifest, archive);
		}

		if (!trusted)
		{
			_log($"[update] checksum mismatch for {manifest.Version}; discarded");
			ResumableDownloader.Discard(archive);
			return UpdateStagingOutcome.ChecksumMismatch;
		}

		try
		{
			// The previous staging folder is removed first, so files from an earlier build cannot
			// mix with this extraction.
			if (Directory.Exists(StagingFolder))
			{
				Directory.Delete(StagingFolder, recursive: true);
			}

			// Both layouts a release zip is built in — contents at the root, or under one top-level
			// folder — land in the same place, so "did the extraction work" is asking the one folder
			// that matters rather than one of the two places the exe could have come out.
			if (!ArchiveLayout.ExtractAppRoot(archive, StagingFolder, out var topLevel))
			{
				// topLevel lists the archive's top-level entries, so the log shows what the
				// archive held instead.
				_log($"[update] archive has no LorvoLix.exe at its root or in a single top-level folder (top level: {string.Join(", ", topLevel)}); discarded");
				TryDeleteDirectory(StagingFolder);
				ResumableDownloader.Discard(archive);
				return UpdateStagingOutcome.ExtractFailed;
			}
		}
		catch (Exception ex)
		{
			_log($"[update] extract failed: {ex.Message}");
			TryDeleteDirectory(StagingFolder);
			ResumableDownloader.Discard(archive);
			return UpdateStagingOutcome.ExtractFailed;
		}

		// Once extracted, the archive is no longer needed. Only the staging folder remains.
		ResumableDownloader.Discard(archive);

		// Reported separately from "checksum mismatch": the staged exe did not actually advance past
		// the running one, so it gets its own log line.
		if (!HasStagedUpdate)
		{
			_log($"[update] staged archive is unusable (staged version: {StagedVersion?.ToString() ?? "none"}, running: {_running}); discarded");
			TryDeleteDirectory(StagingFolder);
			return UpdateStagingOutcome.ExtractFailed;
		}

		// Kept for the first launch of the build being installed.
		WhatsNewNote.Write(_updatesFolder, new WhatsNewNote(manifest.Version, manifest.NotesHebrew, manifest.NotesEnglish));
		_log($"[update] {manifest.Version} staged and ready to install");
		return UpdateStagingOutcome.Staged;
	}

	/// <summary>The release notes saved next to the staged build, as read for the running version.</summary>
	public WhatsNewNote WhatsNew() => WhatsNewNote.ReadFor(_updatesFolder, _running);

	/// <summary>Drops the saved notes; the next launch has nothing to show until a newer build is staged.</summary>
	public void ForgetWhatsNew() => WhatsNewNote.Clear(_updatesFolder);

	/// <summary>
	///     Starts the staged build's --apply-update, which swaps it in and restarts. Returns false rather
	///     than throwing when it cannot, leaving the caller's label where it was.
	/// </summary>
	public bool StartInstall()
	{
		// Both guards are needed: a service disabled by Probe must not start a swap even if a
		// staged build exists.
		if (!IsAvailable || !HasStagedUpdate)
		{
			return false;
		}

		try
		{
			var staged = Path.Combine(StagingFolder, "LorvoLix.exe");
			Process.Start(
				new ProcessStartInfo
				{
					// The staged build, not the running one: the staged build is the one that knows where
					// --apply-update puts things.
					FileName = staged,
					Arguments = "--apply-update \"" + _installFolder + "\"",
					WorkingDirectory = StagingFolder,
					UseShellExecute = false,
					CreateNoWindow = true,
				});
			_log("[update] handed the swap to the staged build");
			// True only means the process started, not that the swap succeeded.
			return true;
		}
		catch (Exception ex)
		{
			_log("[update] could not start the staged build: " + ex);
			return false;
		}
	}

	/// <summary>
	///     Cleans up once an applied swap has finished: the <c>.old-*</c> folders left beside the install
	///     folder, and the staging folder if nothing newer is sitting in it. Safe to call more than once.
	/// </summary>
	public void CleanUpAfterInstall()
	{
		// For an install folder at a drive root the parent is null, and SafeEnumerate then yields
		// nothing.
		var parent = Path.GetDirectoryName(_installFolder);
		foreach (var leftover in SafeEnumerate(parent, "*.old-*"))
		{
			FolderSwap.Discard(leftover);
		}

		// Staging is kept while it still holds a build newer than the one running, so a pending
		// update survives the clean-up.
		if (!HasStagedUpdate)
		{
			TryDeleteDirectory(StagingFolder);
		}
	}

	/// <summary>
	///     Runs one download and names its failure, so the caller can tell "retry from zero" apart from
	///     "that already was from zero".
	/// </summary>
	private async Task<UpdateStagingOutcome?> DownloadOnceAsync(
		ResumableDownloader downloader,
		UpdateManifest manifest,
		string archive,
		IProgress<double>? progress,
		CancellationToken cancellationToken)
	{
		try
		{
			await downloader.DownloadAsync(manifest, archive, progress, cancellationToken).ConfigureAwait(false);
			return null;
		}
		catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
		{
			// The partial file is left in place, and the next call's ResumableLength check sees it
			// as a resume.
			_log($"[update] download of {manifest.Version} cancelled; what arrived is kept to resume");
			throw;
		}
		catch (Exception ex)
		{
			_log("[update] download failed: " + ex.Message);
			return UpdateStagingOutcome.DownloadFailed;
		}
	}

	private static bool HashMatches(UpdateManifest manifest, string archive)
	{
		// The stream is disposed when this method returns, so the archive is closed before any
		// Discard call.
		using var stream = File.OpenRead(archive);
		return manifest.Matches(stream);
	}

	/// <summary>
	///     Checks, once and before any network call, everything that decides whether the button is worth
	///     enabling. The write test turns "clicked, nothing happened" into a greyed-out button.
	/// </summary>
	private UpdateUnavailableReason Probe()
	{
		// A build that cannot verify a manifest must not go looking for one: it would only download a
		// build just to refuse it.
		if (_publicKey.Length != 32)
		{
			return UpdateUnavailableReason.NoSigningKey;
		}

		// An unreadable version would make every comparison meaningless.
		if (_running == default)
		{
			return UpdateUnavailableReason.UnknownVersion;
		}

		// A packaged build is serviced by its package; swapping its folder would merely fail later.
		if (PackageIdentity.IsPackaged)
		{
			return UpdateUnavailableReason.Packaged;
		}

		if (!CanWriteTo(_installFolder))
		{
			return UpdateUnavailableReason.InstallFolderReadOnly;
		}

		return UpdateUnavailableReason.None;
	}

	/// <summary>
	///     Creates and deletes a probe file; an actual write is the honest answer to whether the folder
	///     can be written.
	/// </summary>
	private static bool CanWriteTo(string folder)
	{
		var probe = Path.Combine(folder, ".lorvolix-write-probe");
		try
		{
			// An empty probe file is enough. Failing either to create or to delete it reports the
			// folder as read-only.
			File.WriteAllBytes(probe, []);
			File.Delete(probe);
			return true;
		}
		catch
		{
			return false;
		}
	}

	private static IEnumerable<string> SafeEnumerate(string? folder, string pattern)
	{
		if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
		{
			return [];
		}

		try
		{
			// ToList forces the enumeration inside the try, so access errors are caught here
			// rather than in the caller's foreach.
			return Directory.EnumerateDirectories(folder, pattern).ToList();
		}
		catch
		{
			return [];
		}
	}

	private static void TryDeleteDirectory(string path)
	{
		try
		{
			if (Directory.Exists(path))
			{
				Directory.Delete(path, recursive: true);
			}
		}
		catch
		{
		}
	}

	/// <summary>Closes the download client and, when it is disposable, the feed.</summary>
	public void Dispose()
	{
		// The client is disposed even when it was handed in, which makes this instance its owner.
		_downloads.Dispose();
		(_feed as IDisposable)?.Dispose();
	}
}
