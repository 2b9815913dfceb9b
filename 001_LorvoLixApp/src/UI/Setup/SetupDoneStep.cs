/*
 * The last page of the setup: where LorvoLix waits, and a first try of it on a sentence on the
 * page. While this page shows, the read-selection shortcut comes here (HandleReadSelectionHotkey
 * in the window): RunDemo reads what is selected in the sentence, or the whole sentence, with the
 * free voice and says that it worked. When the tour has not been taken, the page also offers it;
 * once the demo voice has finished, the offer is said aloud. Continue closes the setup.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Setup;
using LorvoLix.Core.Tour;
using LorvoLix.Core.Tts;

namespace LorvoLix.App.UI.Setup;

/// <summary>The setup's closing page, with its first reading.</summary>
internal sealed class SetupDoneStep : SetupStepView
{
    private readonly TextBox _sentence;
    private readonly KrStatusLine _result = new(KrStatusKind.None, null, announces: true) { Margin = KrLayout.Above(8) };
    private readonly bool _offersTour;
    private ITtsEngine? _voice;
    /// <summary>Bumped whenever the demo voice is stopped, so a late finish of an older reading is ignored.</summary>
    private int _generation;

    public SetupDoneStep(SetupEnvironment environment) : base(environment)
    {
        // The tour is offered until it has been taken through to its end.
        _offersTour = environment.TourState?.State.HasCompleted != true;

        var column = Column();
        column.Children.Add(Body(Loc.L("LorvoLix waits by the clock, at the end of the taskbar. Click its icon for everything it does, and for its settings.")));
        column.Children.Add(SectionTitle(Loc.L("Try it now")));
        column.Children.Add(Body(Loc.L("Select the sentence with the mouse, then press the keys:")));

        var keys = new KrShortcut(HotkeyAction.ReadText.Get(environment.Settings.Settings))
        {
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = KrLayout.Below(12),
        };
        column.Children.Add(keys);

        _sentence = new TextBox
        {
            Text = TourSamples.SelectionSentence,
            IsReadOnly = true,
            IsReadOnlyCaretVisible = true,
            TextWrapping = TextWrapping.Wrap,
            BorderThickness = new Thickness(0),
            Background = System.Windows.Media.Brushes.Transparent,
            FontSize = KrType.Size(KrTextStyle.Subtitle),
            Foreground = KrColors.Brush(KrColor.TextPrimary),
            MaxWidth = ContentWidth,
        };
        AutomationProperties.SetName(_sentence, Loc.L("Practice sentence"));
        column.Children.Add(new KrCard(_sentence) { MaxWidth = ContentWidth, HorizontalAlignment = HorizontalAlignment.Left });
        column.Children.Add(_result);

        if (_offersTour)
        {
            var offer = new StackPanel();
            offer.Children.Add(Body(Loc.L("A short tour shows you how to use everything. You try each action yourself. It takes about ten minutes.")));
            var open = new KrButton(Loc.L("Open the Tour"), KrButtonKind.Secondary) { HorizontalAlignment = HorizontalAlignment.Left };
            open.Click += (_, _) => OnOpenTour?.Invoke();
            offer.Children.Add(open);
            column.Children.Add(SectionTitle(Loc.L("Before you start")));
            column.Children.Add(offer);
        }
        Content = column;
    }

    public override string StepTitle => Loc.L("You're ready");

    public override string ContinueTitle => Loc.L("Start Using LorvoLix");

    public override bool IsPlayingSound => _voice?.IsSpeaking == true;

    /// <summary>
    /// The read-selection shortcut, pressed while this page shows: reads the selected part of the
    /// sentence (all of it when nothing is selected), aloud only when <paramref name="speak"/>.
    /// Always handled here, so the key does not go on to read another app.
    /// </summary>
    public bool RunDemo(bool speak)
    {
        var text = _sentence.SelectionLength > 0 ? _sentence.SelectedText : _sentence.Text;
        if (speak && !string.IsNullOrWhiteSpace(text))
        {
            SilenceNarration?.Invoke();
            Speak(text);
        }
        _result.Set(KrStatusKind.Success, Loc.L("It worked! It reads any text you select, in any app, the same way."));
        OnStateChanged?.Invoke();
        return true;
    }

    public override void WillDisappear()
    {
        StopVoice();
        (_voice as IDisposable)?.Dispose();
        _voice = null;
        (Window.GetWindow(this) as SetupWindow)?.EndAside();
    }

    private void Speak(string text)
    {
        StopVoice();
        var generation = _generation;
        try
        {
            _voice ??= Environment.CreateFreeVoiceEngine(() => Environment.Settings.Settings);
            // Once the sentence has been heard, the page says what it offers next.
            _voice.OnFinish = () => Dispatcher.BeginInvoke(() =>
            {
                if (generation != _generation || !_offersTour) return;
                (Window.GetWindow(this) as SetupWindow)?.SayAside(SetupNarration.TourOffer().Text);
            });
            _voice.OnError = message => Diagnostics.Log("[setup] the practice sentence could not be read: " + message);
            var settings = Environment.Settings.Settings;
            _voice.Speak(ScriptSegmenter.Segment(text, settings.HebrewVoice, settings.EnglishVoice),
                settings.SpeechRateFor(TtsEngineKind.Edge));
        }
        catch (Exception ex)
        {
            Diagnostics.Log("[setup] the practice sentence could not be read: " + ex.Message);
        }
    }

    private void StopVoice()
    {
        _generation++;
        _voice?.Stop();
    }
}
