/*
 * Shows a download of a newer build while it runs: the version, a progress bar and how much of the
 * archive has arrived, with the listener's own Cancel. SetProgress takes the 0..1 fraction the
 * downloader reports; Cancel raises OnCancel, and the window's own close button only hides it, so
 * the download goes on and the owner can bring the window back. Finish closes it for good.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI;

/// <summary>The progress of one update download.</summary>
internal sealed class UpdateDownloadWindow : Window
{
    private readonly long _size;
    private readonly ProgressBar _bar;
    private readonly TextBlock _amount;
    private readonly KrButton _cancel;
    /// <summary>Set by Finish, so the close it makes is a real one.</summary>
    private bool _finished;

    /// <param name="version">The version being downloaded, as shown to the listener.</param>
    /// <param name="size">The archive's length in bytes, from the signed manifest.</param>
    public UpdateDownloadWindow(string version, long size)
    {
        _size = size;
        Title = Loc.L("Downloading the update");
        SizeToContent = SizeToContent.WidthAndHeight;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        KrMaterials.Follow(this);

        var column = KrDialog.Column();
        column.Children.Add(KrDialog.Heading(Loc.L("Downloading LorvoLix {0}", version)));
        column.Children.Add(KrDialog.Message(Loc.L("You can keep using LorvoLix. If the download stops, it continues from where it stopped next time.")));

        _bar = new ProgressBar { Minimum = 0, Maximum = 1, Height = 6, Width = KrDialog.ColumnWidth, Margin = KrLayout.Above(16) };
        AutomationProperties.SetName(_bar, Title);
        column.Children.Add(_bar);

        _amount = KrType.Text(Amount(0), KrTextStyle.Caption, KrColor.TextSecondary, wrap: false, tabular: true);
        _amount.Margin = KrLayout.Above(8);
        column.Children.Add(_amount);

        _cancel = KrDialog.Button(Loc.L("Cancel"), KrButtonKind.Secondary, isCancel: true);
        _cancel.Click += (_, _) =>
        {
            // One cancel is enough; the owner closes the window once the download has stopped.
            _cancel.IsEnabled = false;
            OnCancel?.Invoke();
        };
        column.Children.Add(KrDialog.Buttons(_cancel));
        Content = column;
        Closing += OnClosing;
    }

    /// <summary>Raised when the listener presses Cancel.</summary>
    public Action? OnCancel { get; set; }

    /// <summary>Moves the bar to <paramref name="fraction"/> of the archive (0 to 1).</summary>
    public void SetProgress(double fraction)
    {
        var value = Math.Clamp(fraction, 0, 1);
        _bar.Value = value;
        _amount.Text = Amount(value);
    }

    /// <summary>Closes the window once the download has ended, however it ended.</summary>
    public void Finish()
    {
        _finished = true;
        Close();
    }

    /// <summary>For example "12.5 of 48.0 MB".</summary>
    private string Amount(double fraction)
    {
        const double megabyte = 1024 * 1024;
        return Loc.L("{0} of {1} MB",
            (fraction * _size / megabyte).ToString("0.0", CultureInfo.CurrentCulture),
            (_size / megabyte).ToString("0.0", CultureInfo.CurrentCulture));
    }

    /// <summary>The title bar's close only puts the download out of sight; Cancel stops it.</summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        if (_finished) return;
        e.Cancel = true;
        Hide();
    }
}
