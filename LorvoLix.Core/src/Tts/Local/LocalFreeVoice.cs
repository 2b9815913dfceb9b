/*
 * Owns the optional on-device voice: its model store, runtime and playback engine, plus the
 * background download that fills the store. CreateIfEnabled builds all three or returns null. The
 * engine and any secondary engine call ModelWanted when the voice is needed, which starts the
 * background run at once, while StartBackgroundWork starts it after the store's startup delay.
 * Only one background run exists at a time, and the download with progress goes through
 * InstallAsync, which shares one task among concurrent callers. Dispose cancels outstanding work
 * before tearing down the engine and runtime.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LorvoLix.Core.Audio.Streaming;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Tts.Cloud;
using LorvoLix.Core.Tts.Edge;
using System.Linq;

namespace LorvoLix.Core.Tts.Local;

/// <summary>
/// The optional free device voice's lifetime: the models, the engine and the native DLLs, behind one
/// disposable so Quavolio's composition owns one thing. Built only when the feature is on; every caller of
/// <see cref="CreateIfEnabled"/> gets <c>null</c> otherwise.
/// </summary>
public sealed class LocalFreeVoice : ILocalVoiceInstaller, System.IDisposable
{
  /// <summary>The engine Quavolio plays through.</summary>
  public LocalVoiceEngine Engine { get; }

  public LocalVoiceModelStore Store { get; }
  public LocalVoiceRuntime Runtime { get; }

  private readonly System.Func<int, ISpeechOutput> _outputFactory;
  private readonly EdgeCloudFallback _proxy;
  private readonly System.Action<string> _log;
  private System.Func<bool> _isMetered;

  // Exactly one background start or download may run.
  private int _backgroundRunning;
  /// <summary>
  /// The last install run, kept so InstallAsync can hand a running one to later callers; guarded by
  /// _installGate.
  /// </summary>
  private Task<bool> _install;

  // Published as 0..1 because the download reports from another thread and the screen reads from
  // its own; a volatile double is the lock-free exchange the percentage row needs.
  private double _installProgress;
  /// <summary>
  /// Cancelled only by Dispose; its token stops the startup delay and the download.
  /// </summary>
  private readonly CancellationTokenSource _closing = new();
  private readonly object _installGate = new();

  private LocalFreeVoice(LocalVoiceModelStore store, LocalVoiceRuntime runtime, LocalVoiceEngine engine,
    System.Func<int, ISpeechOutput> outputFactory, EdgeCloudFallback proxy, System.Action<string> log)
  {
    Store = store;
    Runtime = runtime;
    Engine = engine;
    _outputFactory = outputFactory;
    _proxy = proxy;
    _log = log;
  }

  /// <summary>
  /// A second playback stream on the same voice, sharing the runtime, the proxy and tracing as the
  /// main engine does, and signalling <see cref="ModelWanted"/> the same way.
  /// </summary>
  public LocalVoiceEngine CreateSecondaryEngine(System.Func<AppSettings> settings) =>
    new(settings, _outputFactory, Runtime, _proxy, _log, ModelWanted);

  /// <summary>True while reading stays local.</summary>
  public bool ReadsOffline() => Runtime.CanReadOffline;

  /// <summary>
  /// The feature's composition step: all disabled, or the installer wired to the read path.
  /// </summary>
  /// <param name="enabled">
  /// Null reads the feature switch; the seam exists so a test can enable the voice without
  /// mutating process-global state.
  /// </param>
  /// <param name="paths">
  /// Null means the app's own local data directory and install folder.
  /// </param>
  public static LocalFreeVoice CreateIfEnabled(System.Func<AppSettings> settings,
    System.Func<int, ISpeechOutput> outputFactory, ProxyTtsClient proxyClient,
    System.Action<string> reportCloudFallback, System.Action<string> log,
    LocalVoiceLoader loader, bool? enabled = null, LocalVoicePaths paths = null)
  {
    ArgumentNullException.ThrowIfNull(proxyClient);
    // With enabled null, !enabled is null and the feature switch decides; true or false overrides
    // it.
    if (!enabled ?? !LocalVoiceFeature.Enabled)
      return null;

    paths ??= LocalVoicePaths.Default();
    LocalVoiceManifest manifest = LocalVoiceManifest.Compiled;
    LocalVoiceModelStore store = new(paths, manifest, new Uri("https://voices.example/releases/windows/voices/lightblue-2.5/"), log: log);
    LocalVoiceRuntime runtime = new(store, loader, new LocalVoiceSpeedGuard(paths.StateFile, log: log), log: log);
    EdgeCloudFallback proxy = EdgeCloudFallback.ViaProxy(proxyClient, reportCloudFallback, log, tracePrefix: "local-tts");

    LocalFreeVoice voice = null;
    // The callback reads voice through the closure; until the assignment on return it is null, and
    // a request is ignored.
    LocalVoiceEngine engine = new(settings, outputFactory, runtime, proxy, log, () => voice?.ModelWanted());
    log?.Invoke($"[local-tts] local free voice on; {runtime.UnavailableReason ?? "ready"}");
    return voice = new LocalFreeVoice(store, runtime, engine, outputFactory, proxy, log);
  }

  /// <summary>
  /// Starts the download or prepares an already installed voice once earlier startup work is done.
  /// </summary>
  /// <param name="freeVoiceSelected">
  /// Checked again after the startup delay: the person may have chosen another voice in the meantime.
  /// </param>
  /// <param name="isMetered">
  /// Consulted after the startup delay, so an expensive connection that appears during the wait
  /// defers the download. Null means the connection is unmetered.
  /// </param>
  public void StartBackgroundWork(System.Func<bool> freeVoiceSelected, System.Func<bool> isMetered = null)
  {
    ArgumentNullException.ThrowIfNull(freeVoiceSelected);
    // Kept for later starts too: a ModelWanted run before this call sees null and treats the
    // connection as unmetered.
    _isMetered = isMetered;
    Start(freeVoiceSelected, delay: null);
  }

  /// <summary>The person reached for the free device voice; start the background run without a delay.</summary>
  internal void ModelWanted() => Start(() => true, TimeSpan.Zero);

  private void Start(System.Func<bool> wanted, TimeSpan? delay)
  {
    // Exchange returns the old flag, so a caller arriving while a run is active returns without
    // queueing; the finally below clears it.
    if (Interlocked.Exchange(ref _backgroundRunning, 1) == 1)
      return;
    CancellationToken ct = _closing.Token;
    System.Func<bool> isMetered = _isMetered;
    _ = Task.Run(async () =>
    {
      try
      {
        // An already downloaded voice skips the delay and metering check and is only preloaded,
        // and only if it is wanted.
        if (Store.IsReady)
        {
          if (wanted())
            await Runtime.Preload().ConfigureAwait(false);
          return;
        }
        if (!Store.IsConfigured)
          return;

        // ModelWanted passes zero; StartBackgroundWork passes null and so waits the store's
        // startup delay, checking choice and metering afterward.
        await Task.Delay(delay ?? LocalVoiceModelStore.BackgroundStartDelay, ct).ConfigureAwait(false);
        if (isMetered?.Invoke() == true)
          return; // A metered connection defers the download.
        if (wanted())
        {
          await InstallAsync().ConfigureAwait(false);
          return;
        }
        // Not wanted now: the files are still fetched, without progress, but the runtime is not
        // preloaded.
        await Store.EnsureAsync(null, ct).ConfigureAwait(false);
      }
      catch (OperationCanceledException) when (ct.IsCancellationRequested)
      {
        // Shutdown: the next start retries.
      }
      catch (Exception ex)
      {
        _log?.Invoke($"[local-tts] model download did not finish: {ex.GetType().Name}: {ex.Message}");
        // No retry from here: the network may be offline.
      }
      finally
      {
        Volatile.Write(ref _backgroundRunning, 0);
      }
    }, ct);
  }

  public bool IsInstalled => Store.IsReady && Runtime.CanRender;

  /// <summary>Download progress for the Voices screen: 0..1.</summary>
  public double InstallProgress => IsInstalled ? 1 : Volatile.Read(in _installProgress);

  /// <summary>The installed voice could not be loaded here (<see cref="LocalVoiceRuntime.LoadFailed"/>).</summary>
  public bool CannotRunHere => Runtime.LoadFailed;

  public long InstallBytes =>
    LocalVoiceManifest.Compiled.Files.Sum(static f => f.Size);

  public Task<bool> InstallAsync()
  {
    lock (_installGate)
    {
      // Inside the lock the check and replacement are atomic; a finished task, successful or
      // failed, is replaced by a new run.
      if (_install is { IsCompleted: false } active)
        return active;
      return _install = Task.Run(InstallOnceAsync);
    }
  }

  private async Task<bool> InstallOnceAsync()
  {
    // A retry starts from zero, not from the previous run's last value.
    Volatile.Write(ref _installProgress, 0);
    InstallProgressSink sink = new(p => Volatile.Write(ref _installProgress, p));
    // A false result from the store leaves progress where the download stopped.
    if (!await Store.EnsureAsync(sink, _closing.Token).ConfigureAwait(false))
      return false;
    // Waiting for the preload means this task completing is the voice being ready; a load failure,
    // even ignoring the speed check, is a reason not to call the voice installed.
    await Runtime.Preload().ConfigureAwait(false);
    string error = Runtime.UnavailableIgnoringSpeed;
    if (error is not null)
    {
      _log?.Invoke("[local-tts] The local voice did not load: " + error);
      return false;
    }
    // Written only after the load check, so the bar reaches full only once the voice has loaded.
    Volatile.Write(ref _installProgress, 1);
    return true;
  }

  public void Dispose()
  {
    // Cancelling first ends the delay and download before the engine stops and the runtime it
    // plays through is disposed; the token source goes last.
    _closing.Cancel();
    Engine.Stop();
    Runtime.Dispose();
    _closing.Dispose();
  }

  /// <summary>Forwards the installer's progress, clamped to 0..1.</summary>
  private sealed class InstallProgressSink(System.Action<double> report) : System.IProgress<double>
  {
    /// <summary>
    /// A report of 1.02 shows as 1, and -0.1 as 0.
    /// </summary>
    public void Report(double value) => report(Math.Clamp(value, 0, 1));
  }
}
