/*
 * Runs a three-state dialog inside one window. Each state clears and refills the same column
 * panel: choose a destination, then save with progress, then a finished message. Save takes a
 * snapshot of what was heard and switches to the saving state. That state starts the export on a
 * background task, and either its Cancel button or closing the window cancels it through a shared
 * CancellationTokenSource. The export's outcome, success or any exception, then rebuilds the panel
 * into the finished state. The Closing handler must be removed before the token source is
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Audio;
using LorvoLix.Core.Design;
using LorvoLix.Core.Settings;
using Microsoft.Win32;
using static LorvoLix.App.UI.Kit.KrLayout;
using static LorvoLix.App.UI.Kit.KrTheme;
using static LorvoLix.Core.Localization.Loc;

namespace LorvoLix.App.UI;

/// <summary>
/// What can be heard from the current document, for writing down.
/// </summary>
/// <param name="Pieces">The reading. Each carries its own voice and language.</param>
/// <param name="Voices">The engines that produced the reading.</param>
public sealed record HeardReading(IReadOnlyList<SpokenPiece> Pieces, IReadOnlyList<TtsEngineKind> Voices);

/// <summary>
/// What "Save Audio" needs to know, supplied by the embedder.
/// </summary>
/// <param name="SuggestedName">The document's name, without its folder or extension.</param>
/// <param name="TakeSnapshot">The reading to write, already prepared and split.</param>
/// <param name="Export">Writes a heard reading to a file, off the caller's thread.</param>
/// <param name="OnSaved">Hears what was heard after the file has been written.</param>
public sealed record SaveAudioRequest(
    string SuggestedName,
    Func<HeardReading> TakeSnapshot,
    Func<IReadOnlyList<SpokenPiece>, string, IProgress<double>, CancellationToken, AudioExportResult> Export,
    Action<HeardReading>? OnSaved = null);

/// <summary>
/// Saves a reader's reading to a file as it was heard: the same voice, rate and
/// pronunciations.
/// </summary>
public static class SaveAudioWindow
{
    /// <summary>Opens the dialog over <paramref name="owner"/> and stays until it is done.</summary>
    public static void Show(Window owner, SaveAudioRequest request) => Build(owner, request).ShowDialog();

    /// <summary>Built without showing, so the dialog's shape is checkable.</summary>
    public static Window Build(Window owner, SaveAudioRequest request)
    {
        // The window's content is one column, and every later state rebuilds it.
        var window = KrDialog.CreateWindow(L("Save Reading as Audio"), owner);
        var body = KrDialog.Column();
        window.Content = body;
        // The dialog always opens in the choose state, and nothing is exported until Save is
        // clicked.
        BuildChooseState(window, body, request);
        return window;
    }

    private static void BuildChooseState(Window window, StackPanel body, SaveAudioRequest request)
    {
        // Each state first clears the panel and re-adds the heading, so the controls of the
        // previous state are gone once it is replaced.
        body.Children.Clear();
        body.Children.Add(KrDialog.Heading(L("Save Reading as Audio")));
        body.Children.Add(KrDialog.Message(
            L("Saves the reading as you heard it, in the same voice and at the same speed. It uses no reading credit."),
            lead: false));

        // The click handlers below capture this local: Choose overwrites it, and Save reads it at
        // click time, so the last chosen path wins.
        var destination = DefaultDestination(request.SuggestedName);
        var pathText = KrType.Text(destination, KrTextStyle.Caption, KrColor.Muted);
        pathText.TextTrimming = TextTrimming.CharacterEllipsis;
        // Long paths are cut with an ellipsis at 420 units rather than widening the dialog.
        pathText.MaxWidth = 420;
        pathText.Margin = Above(4);
        // A path's separators are fixed by the file system no matter which way the
        // reader reads. Left to its own devices the UI mirrors them in right-to-left
        // layouts, so the same destination looks like a different folder there.
        pathText.FlowDirection = FlowDirection.LeftToRight;
        pathText.HorizontalAlignment = HorizontalAlignment.Left;

        var choose = new KrButton(L("Choose…"), KrButtonKind.Secondary) { Margin = Above(8) };

        var saveTo = KrType.Text(L("Save to:"), KrTextStyle.Body, KrColor.Accent, true);
        saveTo.FontWeight = FontWeights.SemiBold;
        saveTo.Margin = Above(16);
        body.Children.Add(saveTo);
        body.Children.Add(pathText);
        body.Children.Add(choose);

        var save = KrDialog.Button(L("Save"), KrButtonKind.Primary, isDefault: true);
        var cancel = KrDialog.Button(L("Cancel"), KrButtonKind.Secondary, isCancel: true);

        choose.Click += (_, _) =>
        {
            // A dismissed picker returns null, which keeps the previous destination and its
            // displayed text.
            var asked = AskForFile(window, destination);
            if (asked is null) return;
            destination = asked;
            pathText.Text = asked;
        };

        save.Click += (_, _) =>
        {
            // The snapshot is taken when Save is clicked, not when the dialog opened, so it
            // reflects what was heard at that moment.
            var snapshot = request.TakeSnapshot();
            // An empty reading skips the export and goes straight to a warning with no path, so no
            // Show in Folder button appears.
            if (snapshot.Pieces.Count == 0)
            {
                BuildFinishedState(window, body, AudioExportException.NothingHeard().Message, path: null);
                return;
            }

            // The MP3 extension rule is applied to both the default path and a picked one before
            // the export sees it.
            var path = AudioExportFormats.NormalizeExtension(destination, AudioExportFormat.Mp3);
            BuildSavingState(window, body, request, snapshot, path);
        };

        cancel.Click += (_, _) => window.Close();

        body.Children.Add(KrDialog.Buttons(save, cancel));
    }

    private static void BuildSavingState(Window window, StackPanel body, SaveAudioRequest request,
        HeardReading heard, string destination)
    {
        // Clearing removes the Save button, so a second export cannot be started from this dialog
        // while one is running.
        body.Children.Clear();
        body.Children.Add(KrDialog.Heading(L("Save Reading as Audio")));

        var status = KrDialog.Message(L("Saving… {0}%", (object)0), lead: true);
        var bar = new ProgressBar
        {
            Height = 8,
            Minimum = 0,
            Maximum = 100,
            Margin = Above(12),
            Width = 380,
            HorizontalAlignment = HorizontalAlignment.Left,
            // High contrast already draws a frame from the theme; a second one doubles it.
            BorderThickness = new Thickness(IsHighContrast ? 1 : 0)
        };
        if (!IsHighContrast)
        {
            // Default coloring follows the system, which is not this app's surface.
            bar.Background = KrColors.Tint(KrColor.Accent, 0.12);
            bar.Foreground = KrColors.Brush(KrIndicator.BarFill(AppearanceOf(Current)));
        }
        var cancel = KrDialog.Button(L("Cancel"), KrButtonKind.Secondary, isCancel: true);

        body.Children.Add(status);
        body.Children.Add(bar);
        body.Children.Add(KrDialog.Buttons(cancel));

        AutomationProperties.SetName(bar, L("Saving as audio"));

        // This run owns the source, and RunExportAsync disposes it once the export ends.
        var cts = new CancellationTokenSource();
        cancel.Click += (_, _) =>
        {
            // Disabling the button keeps it from being clicked again while the export winds down.
            // The dialog stays in this state until Export returns or throws.
            cancel.IsEnabled = false;
            cts.Cancel();
        };

        // Closing the dialog stops the export.
        CancelEventHandler onClosing = (_, _) => cts.Cancel();
        // The handler is kept in a variable so RunExportAsync can unhook it. Otherwise closing the
        // finished dialog would call Cancel on a disposed source.
        window.Closing += onClosing;

        // The Progress is created on the UI thread, so its callback posts back there and can touch
        // the bar and the text. For example, 0.456 rounds to 46%, and 1.02 is clamped to 100.
        var progress = new Progress<double>(fraction =>
        {
            var percent = (int)Math.Clamp(Math.Round(fraction * 100), 0, 100);
            bar.Value = percent;
            status.Text = L("Saving… {0}%", percent);
        });

        // The task is not awaited here, because RunExportAsync handles the outcome itself by
        // rebuilding the panel.
        _ = RunExportAsync(window, body, request, heard, destination, progress, cts, onClosing);
    }

    private static async Task RunExportAsync(Window window, StackPanel body, SaveAudioRequest request,
        HeardReading heard, string destination, IProgress<double> progress, CancellationTokenSource cts,
        CancelEventHandler onClosing)
    {
        try
        {
            // Synthesis and the encoder run off the UI thread.
            var result = await Task.Run(() => request.Export(heard.Pieces, destination, progress, cts.Token));

            // The continuation resumes on the UI thread, and the handler is removed before the
            // finished state, so closing the window from now on no longer touches the token
            // source.
            window.Closing -= onClosing;

            // Say what was heard, not just what the reader last set: across a document
            // boundary these can differ, and the caller should not have to choose.
            request.OnSaved?.Invoke(heard);
            // The path reported by the export is shown and revealed, not the requested
            // destination.
            BuildFinishedState(window, body, L("Saved to “{0}”.", result.Path), result.Path);
        }
        catch (Exception error)
        {
            // Both cancellation and export failures arrive here, and the handler is unhooked
            // first, as on success.
            window.Closing -= onClosing;

            // Gone: nothing left to show it in, and it was a decision, not a failure.
            if (!window.IsLoaded) return;
            // A null path marks the outcome as a warning and leaves out the folder button.
            BuildFinishedState(window, body, AudioExporter.Describe(error), path: null);
        }
        finally
        {
            // Disposal happens only after Export has returned or thrown, so the token is never
            // disposed while the export can still observe it.
            cts.Dispose();
        }
    }

    private static void BuildFinishedState(Window window, StackPanel body, string message, string? path)
    {
        body.Children.Clear();
        body.Children.Add(KrDialog.Heading(L("Save Reading as Audio")));

        // The line is created as Info and set straight away to the outcome's kind.
        var line = new KrStatusLine(KrStatusKind.Info, announces: true)
        {
            MaxWidth = 420,
            Margin = Above(8)
        };
        body.Children.Add(line);
        // A null path covers nothing heard, cancellation and failure alike, and all of them show
        // as a warning.
        line.Set(path is null ? KrStatusKind.Warning : KrStatusKind.Success, message);

        var buttons = new List<KrButton>();
        if (path is not null)
        {
            var show = KrDialog.Button(L("Show in Folder"), KrButtonKind.Secondary);
            show.Click += (_, _) => RevealInExplorer(path);
            buttons.Add(show);
        }

        // Close is both the default and the cancel button, so Enter and Escape both dismiss the
        // finished dialog.
        var close = KrDialog.Button(L("Close"), KrButtonKind.Primary, isDefault: true, isCancel: true);
        close.Click += (_, _) => window.Close();
        buttons.Add(close);

        body.Children.Add(KrDialog.Buttons([.. buttons]));

        // The dialog replaced what had the keyboard.
        close.Focus();
    }

    private static string? AskForFile(Window owner, string current)
    {
        // The extension comes from the same source as DefaultDestination, so a picked name matches
        // the suggested one.
        var extension = AudioExportFormats.Extension(AudioExportFormat.Mp3);

        var dialog = new SaveFileDialog
        {
            Title = L("Save Reading as Audio"),
            FileName = Path.GetFileNameWithoutExtension(current) + extension,
            DefaultExt = extension,
            Filter = $"{L("Audio files")} (*{extension})|*{extension}",
            InitialDirectory = SafeDirectory(current),
            OverwritePrompt = true
        };

        // ShowDialog returns a nullable bool, and only true yields a path, so both cancel and
        // closing the picker give null.
        return dialog.ShowDialog(owner) == true ? dialog.FileName : null;
    }

    private static string DefaultDestination(string suggestedName)
    {
        // If the Documents folder resolves to an empty string, the temp folder is used so that
        // there is always a directory.
        var folder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
        if (folder.Length == 0) folder = Path.GetTempPath();
        // For example, a name such as "Report: Q3" on Windows becomes "Report  Q3" followed by the
        // MP3 extension.
        return Path.Combine(folder, Sanitize(suggestedName) + AudioExportFormats.Extension(AudioExportFormat.Mp3));
    }

    private static string SafeDirectory(string path)
    {
        try
        {
            // For a root or an unparsable directory, null or a missing folder fails Exists and
            // yields an empty string, and the picker then chooses its own folder.
            var directory = Path.GetDirectoryName(path);
            return Directory.Exists(directory) ? directory! : string.Empty;
        }
        catch (ArgumentException) { return string.Empty; }
    }

    /// <summary>Turns a document name into something safe as a file name.</summary>
    private static string Sanitize(string name)
    {
        // Trimming happens again after replacement, because invalid characters at either end
        // become spaces.
        var sanitized = name.Trim();
        foreach (var invalid in Path.GetInvalidFileNameChars()) sanitized = sanitized.Replace(invalid, ' ');
        sanitized = sanitized.Trim();

        // Keep the name short so the whole path stays within what the file system allows.
        if (sanitized.Length > 60) sanitized = sanitized[..60].Trim();
        // A name made only of invalid characters or whitespace falls back to the localized
        // "Reading". A 75-character name keeps its first 60 characters, with any space left at the
        // cut trimmed.
        return sanitized.Length == 0 ? L("Reading") : sanitized;
    }

    /// <summary>
    /// Opens the file manager with the saved file selected.
    /// </summary>
    internal static void RevealInExplorer(string path)
    {
        // The path is quoted inside the /select argument so that spaces in folder names stay part
        // of one argument.
        try
        {
            // Start failing is the reader's file manager not opening, which is a
            // shell problem rather than a LorvoLix one.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "explorer.exe",
                Arguments = $"/select,\"{path}\"",
                UseShellExecute = false
            });
        }
        catch (Exception error)
        {
            // A failure is only logged, and the finished dialog stays as it was.
            Diagnostics.Log("Show in Folder failed: " + error.Message);
        }
    }
}
