/*
 * Shows one selectable card per engine the current context allows and writes the chosen engine
 * into the shared settings store. The constructor builds a card for each offered kind, routes its
 * Selected event to Choose, then calls Sync so the card matching the stored engine shows as
 * selected. DidAppear repeats Sync each time the step is shown, picking up changes made elsewhere.
 * Sync raises _syncing while it sets IsSelected, and Choose ignores events during that window.
 */
using System.Windows;
using System.Windows.Automation;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Setup;
using LorvoLix.Core.Tts;

namespace LorvoLix.App.UI.Setup;

/// <summary>
/// The engine step offers what this person's entitlement can actually run.
/// Someone without cloud voices never meets a premium choice here, so it can never lead to a
/// wall about the plan after setup said everything was ready.
/// </summary>
internal sealed class SetupEngineStep : SetupStepView
{
    const string Group = "setup-engine";

    readonly Dictionary<TtsEngineKind, KrVoiceRow> _cards = new();
    /// <summary>
    /// True only inside Sync, so any Selected event raised by setting IsSelected there is not
    /// written back to settings.
    /// </summary>
    bool _syncing;

    public SetupEngineStep(SetupEnvironment environment) : base(environment)
    {
        var group = new KrGroupPanel();
        AutomationProperties.SetName(group, StepTitle);
        foreach (var kind in Offered())
        {
            var card = new KrVoiceRow(
                Title(kind),
                group: Group,
                descriptor: Detail(kind),
                badges: Badges(kind),
                isSelected: false,
                hasPreview: false)
            {
                Margin = KrLayout.Below(12)
            };
            card.Selected += (_, _) => Choose(kind);
            _cards[kind] = card;
            group.Children.Add(card);
        }
        Content = group;

        // Must follow the loop so every card already exists; if Offered filtered out the stored
        // engine, no card ends up selected.
        Sync();
    }

    public override string StepTitle => Loc.L("Which engine reads by default");
    public override string StepSubtitle =>
        Loc.L("You can switch any time from the player's voice menu, or in Settings.");

    public override void DidAppear() => Sync();

    internal KrVoiceRow Card(TtsEngineKind kind) => _cards.GetValueOrDefault(kind);

    /// <summary>
    /// Without cloud voices only Edge passes, so the step shows a single card; otherwise every
    /// selectable kind appears in its listed order.
    /// </summary>
    IEnumerable<TtsEngineKind> Offered() =>
        TtsEngineChoices.Selectable.Where(kind => Environment.Context.OffersCloudVoices || kind == TtsEngineKind.Edge);

    static string Title(TtsEngineKind kind) => kind switch
    {
        TtsEngineKind.Edge => Loc.L("Basic voices"),
        TtsEngineKind.Azure => Loc.L("Standard voices"),
        _ => Loc.L("Premium voices")
    };

    static string Detail(TtsEngineKind kind) => kind switch
    {
        TtsEngineKind.Edge => Loc.L("Free and unlimited, read on this computer."),
        TtsEngineKind.Azure => Loc.L("Clear Hebrew from the cloud, counted against your reading credit."),
        _ => Loc.L("The most natural Hebrew, counted against your reading credit.")
    };

    /// <summary>
    /// Only Google carries the Premium badge; Azure and any other non-Edge kind fall to the
    /// Cloud-only default.
    /// </summary>
    internal static IReadOnlyList<KrVoiceBadge> Badges(TtsEngineKind kind) => kind switch
    {
        TtsEngineKind.Edge => new[] { KrVoiceBadge.OnDevice },
        TtsEngineKind.Google => new[] { KrVoiceBadge.Cloud, KrVoiceBadge.Premium },
        _ => new[] { KrVoiceBadge.Cloud }
    };

    void Sync()
    {
        _syncing = true;
        var current = Environment.Settings.Settings.TtsEngine;
        foreach (var (kind, row) in _cards)
        {
            row.IsSelected = kind == current;
        }
        _syncing = false;
    }

    void Choose(TtsEngineKind kind)
    {
        if (_syncing)
        {
            return;
        }
        Environment.Settings.Mutate(s => s.TtsEngine = kind);
    }
}
