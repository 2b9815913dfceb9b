/*
 * The last page of the setup: where LorvoLix waits, and a first try of it on a sentence on the
 * page. While this page shows, the read-selection shortcut comes here (HandleReadSelectionHotkey
 * in the window): RunDemo reads what is selected in the sentence, or the whole sentence, with the
 * free voice and says that it worked. Continue closes the setup; while the tour has never been
 * started, finished or declined, it first offers the tour (TourOffer), read aloud beside it.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using LorvoLix.App.UI.Kit;
using LorvoLix.App.UI.Tour;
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
    private ITtsEngine? _voice;

    public SetupDoneStep(SetupEnvironment environment) : base(environment)
    {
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
        Content = column;
    }

    public override string StepTitle => Loc.L("You're ready");

    public override string ContinueTitle => Loc.L("Start Using LorvoLix");

    public override bool IsPlayingSound => _voice?.IsSpeaking == true;

    /// <summary>
    /// Offers the tour before the setup closes, unless it was ever started, finished or declined:
    /// taking it opens the tour, skipping it is remembered, and closing the offer stays here.
    /// </summary>
    public override bool Commit()
    {
        var tour = Environment.TourState;
        if (tour is not null && !tour.State.ShouldOffer) return true;
        StopVoice();
        var window = Window.GetWindow(this);
        (window as SetupWindow)?.SayAside(SetupNarration.TourOffer().Text);
        var answer = TourOffer.Ask(window);
        (window as SetupWindow)?.EndAside();
        switch (answer)
        {
            case TourOffer.Answer.Tour:
                OnOpenTour?.Invoke();
                return false;
            case TourOffer.Answer.Skip:
                tour?.MarkDeclined();
                return true;
            default:
                return false;
        }
    }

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
        try
        {
            _voice ??= Environment.CreateFreeVoiceEngine(() => Environment.Settings.Settings);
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

    private void StopVoice() => _voice?.Stop();
}
