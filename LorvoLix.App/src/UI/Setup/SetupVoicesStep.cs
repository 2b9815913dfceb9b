/*
 * Builds one engine's voice screen: a column per voice group, each holding a list of rows and
 * sometimes a fold button, then a reading-speed slider and a status line. Sync fills every list
 * and the slider from the settings with _syncing raised, so only the user's clicks and slides
 * reach Choose and RateChanged, which write straight into the settings. Preview stops whatever is
 * playing, then plays a bundled clip or has a private engine read a sample. A generation counter,
 * bumped on every stop, lets late end or error callbacks from older samples be dropped.
 */
namespace LorvoLix.App.UI.Setup;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using LorvoLix.App.Platform;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Models;
using LorvoLix.Core.Setup;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Tts;
using LorvoLix.Core.Tts.Cloud;
using Loc = LorvoLix.Core.Localization.Loc;


/// <summary>
/// One of the per-engine voice screens. It shows that engine's voices in one list per group, each
/// row chosen by a click and heard with its ▶︎, and a reading-speed slider under them. Every change
/// is written to the settings at once.
/// </summary>
internal sealed class SetupVoicesStep : SetupStepView
{
    /// <summary>
    /// The screen this view stands for; the engine and its groups are derived from it once, in the
    /// constructor.
    /// </summary>
    private readonly SetupStep _page;
    private readonly TtsEngineKind _engine;
    private readonly IReadOnlyList<SetupVoiceGroup> _groups;

    // One <c>ContentControl</c> per group, so a refresh replaces the list's contents and nothing
    // else.
    private readonly Dictionary<string, ContentControl> _listSlots = new();

    // The groups shown in full. The rest collapse behind the "Show all" button.
    private readonly HashSet<string> _expanded = new();

    // Each group's rows, by group key and voice id, so a preview later can show its state without
    // rebuilding the lists.
    private readonly Dictionary<(string group, string voice), KrVoiceRow> _rows = new();

    // The Standard and Premium catalogs' bundled samples play through this player.
    private readonly VoiceSamplePlayer _clips = new();

    private readonly KrSpeedSlider _speed;
    /// <summary>
    /// Shows a failed Basic sample; it is cleared whenever a preview stops, so only the current
    /// preview's failure stays visible.
    /// </summary>
    private readonly KrStatusLine _previewStatus = new(KrStatusKind.Unavailable, null, announces: true)
    {
        Margin = KrLayout.Above(8),
    };

    // Set while the controls are filled from the settings, so they write nothing back.
    private bool _syncing;

    // The Basic catalog's preview is read by a private engine aimed at a trial copy of the settings,
    // so it never disturbs the reading session. Created on first use.
    private ITtsEngine? _edgePreview;

    /// <summary>
    /// The trial settings of the latest Basic preview; the preview engine's settings source reads
    /// this field at each call, so a reused engine picks up the newest trial.
    /// </summary>
    private AppSettings? _trial;
    /// <summary>
    /// The group key and voice id whose sample is playing, or null; rows rebuilt by FillList take
    /// their ▶︎ state from it.
    /// </summary>
    private (string Group, string Voice)? _previewing;
    /// <summary>
    /// Bumped by every StopPreview; each preview remembers the value it started under, and
    /// callbacks carrying an older value are ignored.
    /// </summary>
    private int _previewGeneration;



    public SetupVoicesStep(SetupEnvironment environment, SetupStep page) : base(environment)
    {
        this._page = page;
        // Throws when the page has no engine, so every member below can rely on _engine and
        // _groups.
        this._engine = SetupVoicePages.EngineOf(page)
            ?? throw new ArgumentOutOfRangeException(nameof(page), page, "not a voices screen");
        this._groups = SetupVoiceGroup.For(this._engine);

        // Ticks every five percent, and the thumb snaps to them.
        this._speed = new KrSpeedSlider(
            Loc.L("Reading speed, {0}", this.StepTitle),
            v => ReadingSpeed.Displayed(this._engine, (float)v),
            0, 1, 0.5, false);
        this._speed.Slider.TickFrequency = 0.05f;
        this._speed.Slider.IsSnapToTickEnabled = true;

        // Hooked before Sync runs, so the Sync call below sets the value with _syncing raised and
        // RateChanged writes nothing back.
        this._speed.Slider.ValueChanged += (_, _) => this.RateChanged();

        StackPanel stack = new();
        stack.Children.Add(this.Lists());
        stack.Children.Add(this.SpeedRow());
        stack.Children.Add(this._previewStatus);
        this.Content = stack;
        // Fills the lists and slider from the current settings; DidAppear repeats this, so changes
        // made elsewhere show up when the screen returns.
        this.Sync();
    }



    /// <summary>
    /// Edge is the Basic catalog and Azure the Standard one; any other engine kind falls to Premium.
    /// </summary>
    public override string StepTitle => this._engine switch
    {
        TtsEngineKind.Edge => Loc.L("Basic voices"),
        TtsEngineKind.Azure => Loc.L("Standard voices"),
        _ => Loc.L("Premium voices"),
    };

    public override string StepSubtitle => this._engine switch
    {
        TtsEngineKind.Edge => Loc.L("Free and unlimited, read on this computer. Click a voice to choose it, press play to hear it."),
        TtsEngineKind.Azure => Loc.L("Clear Hebrew from the cloud, counted against your reading credit."),
        _ => Loc.L("The most natural Hebrew, counted against your reading credit."),
    };



    public override void DidAppear() => this.Sync();
    /// <summary>
    /// Leaving the screen stops any sample, so it never keeps playing behind the next screen.
    /// </summary>
    public override void WillDisappear() => this.StopPreview();

    /// <summary>Which screen this is.</summary>
    internal SetupStep Page => this._page;

    /// <summary>The speed slider.</summary>
    internal System.Windows.Controls.Slider RateSlider => this._speed.Slider;

    /// <summary>Every voice's ▶︎ button, in no particular group order.</summary>
    internal IReadOnlyList<Button> PreviewButtons =>
        this._rows.Values.Select(r => r.PreviewButton).OfType<Button>().ToList();



    // ---- the lists ----------------------------------------------------------

    private System.Windows.UIElement Lists()
    {
        Grid grid = new();

        // Group i lands in column i*2 with 16-wide gutters between: three groups give list columns
        // 0, 2 and 4 and gutters 1 and 3, and the star columns share the rest equally.
        for (int i = 0; i < this._groups.Count; i++)
        {
            if (i > 0)
            {
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(16) });
            }

            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            SetupVoiceGroup group = this._groups[i];
            StackPanel column = new();

            // A group without a caption draws no heading over its list.
            if (group.Caption is string caption)
            {
                TextBlock heading = KrType.Text(caption, KrTextStyle.SettingLabel, KrColor.TertiaryText, true);
                heading.Margin = KrLayout.Below(8);
                AutomationProperties.SetHeadingLevel(heading, AutomationHeadingLevel.Level2);
                column.Children.Add(heading);
            }

            ContentControl slot = new() { Focusable = false };
            // Only the slot is kept; FillList later swaps its content.
            this._listSlots[group.Key] = slot;
            column.Children.Add(slot);

            Grid.SetColumn(column, i * 2);
            grid.Children.Add(column);
        }

        return grid;
    }

    private void FillList(SetupVoiceGroup group, bool focusToggle = false)
    {
        // Drops this group's old rows first, copied to a list so the dictionary is not changed
        // while enumerated, so ShowPreviewing never updates rows that are no longer on screen.
        foreach ((string groupKey, string voice) in this._rows.Keys.Where(k => k.group == group.Key).ToList())
        {
            this._rows.Remove((groupKey, voice));
        }

        // Read afresh from the live settings on every fill.
        string chosen = group.ChosenIn(this.Environment.Settings.Settings);
        bool expanded = this._expanded.Contains(group.Key);

        StackPanel list = new();

        foreach (VoiceRow voice in SetupVoicePages.Visible(
                     group.Voices, v => v.Id == chosen, expanded))
        {
            // IsPreviewing is restored from _previewing, so a rebuild while a sample plays keeps
            // its ▶︎ marked.
            KrVoiceRow row = new(
                name: voice.Title,
                group.Key,
                descriptor: voice.Description,
                badges: group.ShowsBadges
                    ? voice.Badges.Select(SetupVoiceGroup.ToKit).ToList()
                    : null,
                isSelected: voice.Id == chosen,
                hasPreview: true)
            {
                Margin = KrLayout.Below(8),
                IsPreviewing = this._previewing == (group.Key, voice.Id),
            };

            // Each row's handlers capture its own group and voice id.
            string id = voice.Id;
            row.Selected += (_, _) => this.Choose(group, id);
            row.PreviewRequested += (_, _) => this.Preview(group, id);

            // Keyed by group and voice, so the same voice listed in two groups gets two separate
            // rows.
            this._rows[(group.Key, id)] = row;
            list.Children.Add(row);
        }

        // A long list folds behind a real button under it, so it is reachable from the keyboard
        // and announces itself like one.
        if (SetupVoicePages.Folds(group.Voices.Count))
        {
            KrButton toggle = new(
                expanded ? Loc.L("Show fewer") : Loc.L("Show all {0} voices", group.Voices.Count),
                KrButtonKind.Plain, KrButtonSize.Small)
            {
                HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            };

            toggle.Click += (_, _) => this.ToggleExpanded(group);
            list.Children.Add(toggle);

            // After a click the focus would otherwise fall to the window, and a keyboard user
            // would have to tab back to where they were to get at the rows they just revealed.
            if (focusToggle)
            {
                // Queued on the dispatcher, because the toggle joins the visual tree only when the
                // slot's content is set below.
                this.Dispatcher.BeginInvoke(new Action(() => toggle.Focus()));
            }
        }

        // Replaces the slot's whole list; the heading and columns stay as they are.
        this._listSlots[group.Key].Content = list;
    }

    private void ToggleExpanded(SetupVoiceGroup group)
    {
        // Remove returns false when the group was collapsed, so one call flips the state either
        // way.
        if (!this._expanded.Remove(group.Key))
        {
            this._expanded.Add(group.Key);
        }

        // Rebuilds only this group's list and asks for the new toggle to take focus.
        this.FillList(group, focusToggle: true);
    }



    // ---- speed --------------------------------------------------------------

    private System.Windows.UIElement SpeedRow()
    {
        TextBlock label = KrType.Text(Loc.L("Reading speed"), KrTextStyle.Body, KrColor.PrimaryText, false);
        label.FontWeight = System.Windows.FontWeights.Medium;
        label.VerticalAlignment = System.Windows.VerticalAlignment.Center;
        label.Margin = KrLayout.After(16);

        DockPanel row = new();
        DockPanel.SetDock(label, System.Windows.Controls.Dock.Left);
        row.Children.Add(label);
        row.Children.Add(this._speed);

        // High contrast uses a gap of 8 above the card instead of 12.
        double padding = KrTheme.IsHighContrast ? 8 : 12;
        return new KrCard(row, 12) { Margin = KrLayout.Above(padding) };
    }



    // ---- syncing ------------------------------------------------------------

    private void Sync()
    {
        // Raised for the whole fill, so rows built and the slider value set here trigger no
        // writes.
        this._syncing = true;

        foreach (SetupVoiceGroup group in this._groups)
        {
            this.FillList(group);
        }

        // Clamped to the slider's 0 to 1 range: a stored 1.4 shows as 1, and because _syncing is
        // raised, that clamped value is not written back.
        this._speed.Slider.Value = System.Math.Clamp(
            this.Environment.Settings.Settings.SpeechRateFor(this._engine),
            0f,
            1f);

        this._syncing = false;
    }

    /// <summary>
    /// Choosing a voice writes it to the settings at once, for this screen's engine and group.
    /// </summary>
    private void Choose(SetupVoiceGroup group, string voiceId)
    {
        // Ignores selections raised while Sync rebuilds the rows.
        if (this._syncing)
        {
            return;
        }

        // Mutate applies the change to the live settings; the lists are not rebuilt here.
        this.Environment.Settings.Mutate(s => group.Choose(s, voiceId));
    }

    private void RateChanged()
    {
        if (this._syncing)
        {
            return;
        }

        // Every slider step is stored at once, per engine, so a later Preview reads the same rate
        // back from the settings.
        float rate = (float)this._speed.Slider.Value;
        this.Environment.Settings.Mutate(s => s.SetSpeechRate(rate, this._engine));
    }



    // ---- the preview --------------------------------------------------------

    /// <summary>
    /// Plays a voice's sample at the slider's reading speed. A second press on the voice that is
    /// playing stops it. Standard and Premium voices play a bundled sample; Basic voices are read
    /// by a private engine with that voice chosen on a trial copy of the settings.
    /// </summary>
    private void Preview(SetupVoiceGroup group, string voiceId)
    {
        // Read before StopPreview, which clears _previewing; read afterwards, a second press on
        // the playing voice would restart it instead of stopping it.
        bool wasThisOne = this._previewing == (group.Key, voiceId);

        this.StopPreview();

        if (wasThisOne)
        {
            return;
        }

        // Calls the hook, when one is set, before any sample starts.
        this.SilenceNarration?.Invoke();

        AppSettings settings = this.Environment.Settings.Settings;
        // The rate comes from the settings, which RateChanged keeps equal to the slider.
        float rate = settings.SpeechRateFor(this._engine);
        // Captured after StopPreview bumped the counter: if A started under 3, pressing B bumps it
        // to 4 and starts B under 4, and A's late end carrying 3 is dropped by EndPreview.
        int generation = this._previewGeneration;
        TtsEngineKind engine = this._engine;

        if (engine is TtsEngineKind.Azure or TtsEngineKind.Google)
        {
            // Set before Play, so an end that arrives quickly still finds its handler; the handler
            // runs EndPreview through the dispatcher.
            this._clips.Ended = () => this.Dispatcher.BeginInvoke(new Action(() => this.EndPreview(generation)));

            // When no bundled sample plays, a notice is shown and no row is marked, since
            // StopPreview already cleared them.
            if (!this._clips.Play(voiceId, rate))
            {
                KrDialog.Notify(
                    Window.GetWindow(this),
                    Loc.L("Preview failed"),
                    Loc.L("Preview failed"),
                    Loc.L("This voice has no bundled sample yet. Reading aloud still works."));

                return;
            }

            this.ShowPreviewing((group.Key, voiceId));
        }
        else
        {
            try
            {
                // A clone, so choosing the voice for the sample never touches the live settings.
                AppSettings trial = settings.Clone();
                group.Choose(trial, voiceId);

                this._trial = trial;
                // Created once and reused; its settings source falls back to the live settings
                // while no trial is set.
                this._edgePreview ??= this.Environment.CreateFreeVoiceEngine(() => this._trial ?? this.Environment.Settings.Settings);
                // Rewired on every preview, so its callbacks carry this preview's generation.
                this.WireEdgePreview(this._edgePreview, generation);

                IReadOnlyList<SpeechRun> runs = VoiceSampleLibrary.RunsForFreeVoice(voiceId);
                // The row is marked before Speak; if Speak throws, the catch below clears it again
                // through StopPreview.
                this.ShowPreviewing((group.Key, voiceId));
                this._edgePreview.Speak(runs, rate);
            }
            catch (Exception error)
            {
                Diagnostics.Log("[setup] could not play the Basic sample: " + error);

                this.StopPreview();
            }
        }
    }

    private void WireEdgePreview(ITtsEngine engine, int generation)
    {
        // The end is handed to the UI thread through the dispatcher, where EndPreview drops it if
        // a newer preview has started.
        engine.OnFinish = () => this.Dispatcher.BeginInvoke(new Action(() => this.EndPreview(generation)));

        engine.OnError = message =>
        {
            // Logged for every failure; only the on-screen status depends on the generation.
            Diagnostics.Log("[setup] the Basic sample failed: " + message);

            this.Dispatcher.BeginInvoke(new Action(() =>
            {
                // Only the preview that is still current may report its failure.
                if (generation != this._previewGeneration)
                {
                    return;
                }

                this.EndPreview(generation);
                // Set after EndPreview, which leaves the status alone, so the message stays until
                // the next stop clears it.
                this._previewStatus.Set(KrStatusKind.Failed, Loc.L("Couldn't play this voice. Check your internet connection and try again."));
            }));
        };
    }

    /// <summary>Stops any sample that is playing, and marks every row's button off.</summary>
    private void StopPreview()
    {
        this._clips.Stop();
        this._edgePreview?.Stop();
        // Invalidates every callback still pending from the stopped sample.
        this._previewGeneration++;

        // A superseded preview must not leave its "couldn't play" behind.
        this._previewStatus.Clear();
        this.ShowPreviewing(null);
    }

    private void EndPreview(int generation)
    {
        // A callback from a stopped or replaced sample leaves the current row's ▶︎ alone.
        if (generation != this._previewGeneration)
        {
            return;
        }

        this.ShowPreviewing(null);
    }

    private void ShowPreviewing((string Group, string Voice)? playing)
    {
        this._previewing = playing;

        // Null matches no key, so every row's ▶︎ turns off.
        foreach (((string group, string voice) key, KrVoiceRow row) in this._rows)
        {
            row.IsPreviewing = playing == key;
        }
    }
}
