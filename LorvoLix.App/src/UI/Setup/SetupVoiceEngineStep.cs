/*
 * Installs the local voice engine through ILocalVoiceInstaller and shows its progress. The
 * constructor builds the column and draws the starting state. DidAppear then starts a 250 ms timer
 * and the first install, and WillDisappear stops the timer. Install and the timer both end in
 * ShowProgress, which reads the installer's properties and fills in the bar, the megabyte line and
 * the status. Three flags hold the step's state: _installed and _cannotRun only ever become true,
 * and together they decide CanContinue, while _running keeps two installs from overlapping.
 */
#nullable enable

using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Tts.Local;
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace LorvoLix.App.UI.Setup;

/// <summary>
/// The setup step for the free voice. The app installs the local voice engine here, so that it then reads on this
/// computer without the internet.
/// </summary>
/// <remarks>
/// The step starts the download as soon as it appears - the person has come to listen, and waiting for a separate
/// button would be a second screen in front of the thing they came for. Continue stays off until it is installed,
/// or until it is clear that the engine cannot run on this computer.
/// </remarks>
internal sealed class SetupVoiceEngineStep : SetupStepView
{
    private readonly ILocalVoiceInstaller _installer;
    private readonly KrStatusLine _status = new(KrStatusKind.Info, null)
    {
        Margin = KrLayout.Above(12),
    };
    private readonly ProgressBar _bar;
    private readonly TextBlock _amount;
    private readonly KrButton _retry;

    /// <summary>
    /// Polls the installer while the step is visible, at Background priority on this element's
    /// dispatcher, so progress shows without any callback from the installer.
    /// </summary>
    private readonly DispatcherTimer _tick;
    /// <summary>
    /// Set only in ShowProgress, and never cleared.
    /// </summary>
    private bool _installed;
    /// <summary>
    /// Guards against a second install when DidAppear runs again or Try again is clicked during a
    /// download.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Once true, Install returns at once, because retrying cannot succeed.
    /// </summary>
    private bool _cannotRun;

    public SetupVoiceEngineStep(SetupEnvironment environment, ILocalVoiceInstaller installer) : base(environment)
    {
        _installer = installer;

        var column = Column();
        column.Children.Add(Body(Loc.L("The free voice reads on this computer. It is installed once, and then it reads without an internet connection and without waiting for a server.")));

        _bar = new ProgressBar
        {
            Minimum = 0,
            Maximum = 1,
            Height = 8,
            MaxWidth = ContentWidth,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Stretch,
            Margin = KrLayout.Above(12),
            BorderThickness = new Thickness(KrTheme.IsHighContrast ? 1 : 0),
        };

        // Outside high contrast the bar gets a tinted accent track and the player's fill. In high contrast the theme
        // already gives it a track and a fill that read, so they stay.
        if (!KrTheme.IsHighContrast)
        {
            _bar.Background = KrColors.Tint(KrColor.Accent, 0.12);
            _bar.Foreground = KrColors.Brush(KrIndicator.BarFill(KrTheme.AppearanceOf(KrTheme.Current)));
        }

        // Screen readers announce the bar by the step's title.
        AutomationProperties.SetName(_bar, StepTitle);
        column.Children.Add(_bar);

        _amount = KrType.Text(string.Empty, KrTextStyle.Caption, KrColor.TextSecondary, bold: true);
        _amount.Margin = KrLayout.Above(8);
        column.Children.Add(_amount);

        column.Children.Add(_status);

        _retry = new KrButton(Loc.L("Try again"), KrButtonKind.Secondary) { HorizontalAlignment = System.Windows.HorizontalAlignment.Left, Margin = KrLayout.Above(12), Visibility = Visibility.Collapsed };
        _retry.Click += (_, _) => Install();
        column.Children.Add(_retry);

        var note = (FrameworkElement)IconNote("\uE713", Loc.L("You can choose a premium voice too, on the next screens."));
        note.Margin = KrLayout.Above(16);
        column.Children.Add(note);

        Content = column;

        _tick = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(250) };
        _tick.Tick += (_, _) => ShowProgress();

        // If the engine is already installed, this first call marks the step as done before it
        // ever appears.
        ShowProgress();
    }

    public override string StepTitle => Loc.L("Installing the voice engine");

    /// <summary>
    /// Both flags only move to true, so once Continue is on it stays on.
    /// </summary>
    public override bool CanContinue => _installed || _cannotRun;

    public override void DidAppear()
    {
        _tick.Start();
        // Coming back after a finished install only restarts polling.
        if (!_installed) Install();
    }

    /// <summary>
    /// This only stops polling; any install still running carries on and updates the view when it
    /// ends.
    /// </summary>
    public override void WillDisappear() => _tick.Stop();

    /// <summary>
    /// It is async void, so every failure is caught inside, and the finally resets _running so that
    /// Try again can start a new attempt.
    /// </summary>
    private async void Install()
    {
        if (_running || _cannotRun) return;
        _running = true;
        _retry.Visibility = Visibility.Collapsed;
        _status.Clear();

        bool failed = false;
        // ConfigureAwait(true) brings the rest of the method back onto the UI thread, which the
        // controls touched below require.
        try { failed = !await _installer.InstallAsync().ConfigureAwait(true); }
        catch (Exception ex)
        {
            Diagnostics.Log("[setup] the voice engine did not install: " + ex.GetType().Name + ": " + ex.Message);
            failed = true;
        }
        finally { _running = false; }

        // A false result or an exception still counts as success if the installer now reports the
        // engine installed; ShowProgress then marks the step done.
        if (failed && !_installer.IsInstalled) Fail();
        // Updates the view at once rather than waiting for the next tick.
        ShowProgress();
    }

    private void Fail()
    {
        // When the engine cannot run on this computer, retrying will always fail, so say so rather than loop.
        if (_installer.CannotRunHere)
        {
            _cannotRun = true;
            _status.Set(KrStatusKind.Error, Loc.L("The voice engine couldn't start on this computer. You can continue: the free voice will read through our server instead."));
            _retry.Visibility = Visibility.Collapsed;
            // Continue has just become available, so the wizard is told to re-read CanContinue.
            OnStateChanged?.Invoke();
            return;
        }

        _status.Set(KrStatusKind.Error, Loc.L("Couldn't download the voice engine. Check your internet connection and try again."));
        // A download failure leaves Continue off and offers a retry.
        _retry.Visibility = Visibility.Visible;
    }

    private void ShowProgress()
    {
        // Runs once, on the first poll that sees the engine installed.
        if (!_installed && _installer.IsInstalled)
        {
            _installed = true;
            _retry.Visibility = Visibility.Collapsed;
            _status.Set(KrStatusKind.OK, Loc.L("The voice engine is installed."));
            OnStateChanged?.Invoke();
        }

        // Once installed, the bar shows full whatever InstallProgress reports.
        double fraction = _installed ? 1 : _installer.InstallProgress;
        _bar.Value = fraction;

        // The amount is what a slow connection needs - a bar by itself says how far it is, not that it is moving.
        double megabytes = _installer.InstallBytes / 1024d / 1024d;
        // For example, InstallBytes of 52,428,800 gives 50 MB, and a fraction of 0.4 shows "20 of
        // 50 MB". Both numbers are rounded and formatted with N0, and the line goes blank once
        // installed.
        _amount.Text = _installed ? string.Empty : Loc.L("{0} of {1} MB", Math.Round(fraction * megabytes).ToString("N0"), Math.Round(megabytes).ToString("N0"));
    }
}
