/*
 * Runs the process from launch to exit. Two special modes, a dictation speed probe and applying an
 * update, take over the whole run when their arguments are present. Otherwise a second launch
 * forwards its sign-in reply or document to the running instance and exits. A first launch loads
 * settings and language, then builds the WPF application and the coordinator. Startup handlers
 * start the coordinator first, then, once it has started, open a document or finish sign-in
 * unless starting failed.
 * UI-thread and tray errors go through the CarryOn handler, which logs them, reports them as
 * recovered and shows a brief notice instead of ending the app.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using LorvoLix.App.Dictation;
using LorvoLix.App.Platform;
using LorvoLix.App.UI;
using LorvoLix.App.Updates;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Documents;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Setup;
using LorvoLix.Core.Telemetry;

namespace LorvoLix.App;

public static class Program
{
    /// <summary>
    /// Set by ShutDownAfterFailedStart. The document and sign-in handlers wait for the start to
    /// finish and then read this flag, so a start that fails at any point stops them.
    /// </summary>
    static bool _startupFailed;
    /// <summary>
    /// Stays null until Run has built the coordinator, so errors that happen before then are only
    /// logged, with no telemetry.
    /// </summary>
    static AppCoordinator? _coordinator;
    /// <summary>
    /// Created lazily and reused, and only when a notice is needed before the coordinator and its
    /// status display exist.
    /// </summary>
    static StatusToast? _earlyToast;

    static readonly CarryOnErrorHandler CarryOn = new(
        Diagnostics.Log,
        error => _coordinator?.Telemetry.CaptureCrash(error, TelemetryCrashKind.Recovered),
        ShowCarryOnNotice);

    static readonly TimeSpan CarryOnNoticeDuration = TimeSpan.FromSeconds(4);

    [STAThread]
    public static void Main()
    {
        // Covers exceptions on any thread. ExceptionObject need not be an Exception, in which case
        // null is passed to telemetry.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Diagnostics.Log("[unhandled] " + e.ExceptionObject?.ToString());
            _coordinator?.Telemetry.CaptureCrash(e.ExceptionObject as Exception, TelemetryCrashKind.Fatal);
        };

        try
        {
            Run();
        }
        catch (Exception error)
        {
            Diagnostics.Log("[startup] " + error?.ToString());
            try
            {
                AppMessageBox.Show(error!.Message, "LorvoLix", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.None);
            }
            catch
            {
            }
            // Rethrown after logging and a best-effort message box, so a failed startup still ends
            // the process with the original exception.
            throw;
        }
    }

    static void Run()
    {
        // Each of these modes handles the entire run and returns true, so no instance guard,
        // settings or window is set up for it.
        if (DictationSpeedProbe.TryRun(Environment.GetCommandLineArgs()))
            return;
        if (UpdateApplier.TryApply(Environment.GetCommandLineArgs()))
            return;
        if (!SingleInstanceGuard.TryAcquire())
        {
            // A sign-in reply takes precedence over a document path when both are on the command
            // line; only one argument is forwarded.
            SingleInstanceGuard.NudgeExistingInstance(AuthCallbackArgument() ?? DocumentArgument());
            return;
        }

        var looksConfigured = SetupStateStore.LooksConfigured(SettingsStore.DefaultPath(), SettingsStore.LegacyDefaultPath());
        var store = new SettingsStore(SettingsStore.DefaultPath(), SettingsStore.LegacyDefaultPath());
        LanguageBootstrap.Apply(store.Settings);

        // Closing the last window does not end the app; only an explicit Shutdown call, such as
        // the one after a failed start, does.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        app.DispatcherUnhandledException += OnDispatcherException;
        // Windows Forms exceptions from the tray take the same carry-on path as dispatcher
        // exceptions, tagged "[tray]".
        WinFormsErrors.RouteTo(error => ReportAndCarryOn("[tray]", error));

        var wantsSetup = LaunchArguments.WantsSetup(Environment.GetCommandLineArgs().Skip(1));
        var coordinator = new AppCoordinator(store, looksConfigured, wantsSetup);
        _coordinator = coordinator;

        // StartOrShutDownAsync catches every failure itself and passes it to
        // ShutDownAfterFailedStart; the document and sign-in handlers await this task.
        var started = Task.CompletedTask;
        app.Startup += (_, _) => started = StartOrShutDownAsync(
            coordinator.StartAsync,
            error => ShutDownAfterFailedStart(app, coordinator, error));

        var path = DocumentArgument();
        if (path != null)
        {
            app.Startup += async (_, _) =>
            {
                await started;
                if (!_startupFailed)
                    coordinator.OpenDocumentFile(path);
            };
        }

        var callback = AuthCallbackArgument();
        if (callback != null)
        {
            app.Startup += async (_, _) =>
            {
                await started;
                if (!_startupFailed)
                    coordinator.CompleteGoogleSignIn(callback);
            };
        }

        app.Run();
    }

    /// <summary>
    /// Any exception from start, whether thrown before its first await or after it, reaches
    /// onFailure. The returned task faults only if onFailure itself throws.
    /// </summary>
    internal static async Task StartOrShutDownAsync(Func<Task> start, Action<Exception> onFailure)
    {
        try
        {
            await start();
        }
        catch (Exception error)
        {
            onFailure(error);
        }
    }

    static void ShutDownAfterFailedStart(Application app, AppCoordinator coordinator, Exception error)
    {
        // Set first, so the document and sign-in handlers, which wait for the start, skip opening
        // documents or completing sign-in.
        _startupFailed = true;
        Diagnostics.Log("[startup] LorvoLix could not finish starting and is closing: " + error?.ToString());
        try
        {
            coordinator.Telemetry.CaptureCrash(error, TelemetryCrashKind.Fatal);
        }
        catch
        {
        }

        coordinator.TearDownAfterFailedStart();
        // Releasing the guard lets the user's next launch become the primary instance instead of
        // forwarding to this closing one.
        SingleInstanceGuard.Release();
        try
        {
            AppMessageBox.Show(
                Loc.L("LorvoLix couldn't start and will close now. Please open it again. If this keeps happening, reinstall LorvoLix.")
                    + Environment.NewLine + Environment.NewLine + InterfaceDirection.Isolate(error!.Message),
                "LorvoLix", MessageBoxButton.OK, MessageBoxImage.Error, MessageBoxResult.OK);
        }
        catch
        {
        }

        Environment.ExitCode = 1;
        app.Shutdown(1);
    }

    /// <summary>
    /// Returns, as a full path, the first argument that does not look like a switch and that names
    /// an existing, viewable file, so a running instance opens the file this launch meant. Because
    /// of the switch check, an argument that starts with '/' is never taken as a path. Arguments
    /// that throw ArgumentException while being checked are skipped.
    /// </summary>
    static string? DocumentArgument()
    {
        foreach (var argument in Environment.GetCommandLineArgs().Skip(1))
        {
            if (argument.StartsWith('-') || argument.StartsWith('/'))
                continue;
            try
            {
                if (System.IO.File.Exists(argument) && DocumentImporter.IsViewable(argument))
                    return System.IO.Path.GetFullPath(argument);
            }
            catch (ArgumentException)
            {
            }
        }
        return null;
    }

    static string? AuthCallbackArgument()
    {
        foreach (var argument in Environment.GetCommandLineArgs().Skip(1))
        {
            // The first argument GoogleOAuthFlow recognises as a callback wins; any later ones are
            // ignored.
            if (GoogleOAuthFlow.IsCallback(argument))
                return argument;
        }
        return null;
    }

    static void OnDispatcherException(object sender, DispatcherUnhandledExceptionEventArgs e)
    {
        ReportAndCarryOn("[dispatcher]", e.Exception);
        // Marking the exception handled keeps the dispatcher and the app running after the
        // carry-on notice.
        e.Handled = true;
    }

    static void ReportAndCarryOn(string source, Exception error) => CarryOn.Handle(source, error);

    static void ShowCarryOnNotice()
    {
        // The coordinator's status display is preferred once it exists; before that, a toast of
        // this class's own is used.
        var toast = _coordinator?.StatusHud ?? (_earlyToast ??= new StatusToast());
        toast.ShowTransient(CarryOnErrorHandler.NoticeText, CarryOnNoticeDuration);
    }
}
