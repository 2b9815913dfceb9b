/*
 * Holds the reader's user preferences as one mutable object whose property initializers give the
 * defaults. Properties marked JsonIgnore are computed from stored ones. Speaking rate is kept per
 * online engine, and SpeechRateFor falls back to the shared rate when an engine has none of its
 * own. Hotkey is a chord value compared by modifiers and key. HotkeyActions maps each HotkeyAction
 * to its hotkey property, label and keypad binding, and finds chords that clash.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using LorvoLix.Core.Home;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Models;
using LorvoLix.Core.Summary;
using LorvoLix.Core.Typography;

namespace LorvoLix.Core.Settings;

/// <summary>
/// A global keyboard shortcut. Keys are Windows virtual-key codes (uint).
/// </summary>
public readonly record struct Hotkey(HotkeyModifiers Modifiers, uint Key)
{
    /// <summary>
    /// Each default is a new value on every read. Because Hotkey is a record struct, two chords are
    /// equal when both Modifiers and Key match.
    /// </summary>
    public static Hotkey DefaultFullScreen => new(HotkeyModifiers.Control | HotkeyModifiers.Shift, 0x52);   // Ctrl+Shift+R
    public static Hotkey DefaultRegion => new(HotkeyModifiers.Control | HotkeyModifiers.Shift, 0x45);       // Ctrl+Shift+E
    public static Hotkey DefaultTranslate => new(HotkeyModifiers.Control | HotkeyModifiers.Shift, 0x54);    // Ctrl+Shift+T
    public static Hotkey DefaultReadText => new(HotkeyModifiers.Control | HotkeyModifiers.Shift, 0x53);     // Ctrl+Shift+S
    public static Hotkey DefaultPause => new(HotkeyModifiers.Control | HotkeyModifiers.Shift, 0x20);         // Ctrl+Shift+Space
    public static Hotkey DefaultSummarize => new(HotkeyModifiers.Control | HotkeyModifiers.Shift, 0x55);     // Ctrl+Shift+U
    public static Hotkey DefaultProofread => new(HotkeyModifiers.Control | HotkeyModifiers.Shift, 0x47);     // Ctrl+Shift+G
    public static Hotkey DefaultDictate => new(HotkeyModifiers.Control | HotkeyModifiers.Shift, 0x44);       // Ctrl+Shift+D

    /// <summary>Whether the chord carries Ctrl, Alt or Win; Shift alone
    /// does not count.</summary>
    [JsonIgnore]
    public bool IsRecordable
        => (Modifiers & (HotkeyModifiers.Alt | HotkeyModifiers.Control | HotkeyModifiers.Win)) != 0;

    /// <summary>
    /// Modifiers are listed in a fixed order, Ctrl, Alt, Shift, Win, then the key. The default
    /// full-screen chord gives "Ctrl+Shift+R".
    /// </summary>
    public string DisplayString
    {
        get
        {
            var parts = new List<string>();
            if (Modifiers.HasFlag(HotkeyModifiers.Control)) parts.Add("Ctrl");
            if (Modifiers.HasFlag(HotkeyModifiers.Alt)) parts.Add("Alt");
            if (Modifiers.HasFlag(HotkeyModifiers.Shift)) parts.Add("Shift");
            if (Modifiers.HasFlag(HotkeyModifiers.Win)) parts.Add("Win");
            parts.Add(KeyName(Key));
            return string.Join("+", parts);
        }
    }

    /// <summary>
    /// Letter and digit virtual-key codes equal their ASCII characters, so they are cast directly.
    /// Function keys count up from 0x70: 0x70 gives F1 and 0x7C gives F13. A code not listed shows
    /// as "VK" plus two hex digits.
    /// </summary>
    private static string KeyName(uint vk) => vk switch
    {
        >= 0x41 and <= 0x5A => ((char)vk).ToString(),
        >= 0x30 and <= 0x39 => ((char)vk).ToString(),
        >= 0x70 and <= 0x87 => "F" + (vk - 0x6F),
        0x20 => "Space",
        0x0D => "Enter",
        0x1B => "Esc",
        0x09 => "Tab",
        0xC0 => "`",
        0xBD => "-",
        0xBB => "=",
        0xDB => "[",
        0xDD => "]",
        0xDC => "\\",
        0xBA => ";",
        0xDE => "'",
        0xBC => ",",
        0xBE => ".",
        0xBF => "/",
        _ => $"VK{vk:X2}",
    };
}

/// <summary>
/// Clone and WithSpeechRate use MemberwiseClone, a shallow copy, so reference members such as
/// PlaybackControlsAnchors are shared between copies.
/// </summary>
public sealed class AppSettings
{
    public bool TelemetryDisclosureShown { get; set; }
    public bool AiConsentGiven { get; set; }
    public bool DictationCleanupConsentAsked { get; set; }
    public bool ContinuousReadingEnabled { get; set; } = true;
    /// <summary>Whether a translated read shows its card with the original and the translation.</summary>
    public bool TranslationCardEnabled { get; set; } = true;
    public TtsEngineKind ExportVoiceEngine { get; set; } = TtsEngineKind.Edge;
    public bool TelemetryEnabled { get; set; } = true;
    public bool ReadingHistoryEnabled { get; set; } = true;
    public SummaryLength SummaryLength { get; set; } = SummaryLength.Medium;

    public MainWindowPlacement? MainWindowPlacement { get; set; }
    public MainSection MainWindowSection { get; set; }
    public DateTimeOffset? LastUpdateCheck { get; set; }
    public bool AutomaticUpdateChecks { get; set; } = true;

    public bool SettingsShowsAllPanes { get; set; }
    public SettingsSection SettingsWindowSection { get; set; }

    public AppLanguage UiLanguage { get; set; }

    public bool BilingualEnabled { get; set; } = true;

    public TtsEngineKind TtsEngine { get; set; } = TtsEngineKind.Edge;
    public string EdgeHebrewVoiceId { get; set; } = "he-IL-AvriNeural";
    public string EdgeEnglishVoiceId { get; set; } = "en-US-AriaNeural";
    public string? HebrewVoiceId { get; set; }
    public string? EnglishVoiceId { get; set; }
    /// <summary>
    /// Shared rate, used by any engine whose own rate is null and by every engine outside the three
    /// online ones.
    /// </summary>
    public float SpeechRate { get; set; } = 0.5f;
    public string? SingleVoiceId { get; set; }

    // Each online engine keeps its own speaking rate; null until set for that
    // engine, in which case the shared SpeechRate applies.
    public float? EdgeSpeechRate { get; set; }
    public float? CloudMediumSpeechRate { get; set; }
    public float? CloudBestSpeechRate { get; set; }

    /// <summary>The speaking rate to use for <paramref name="kind"/> — that engine's own
    /// rate if it has one, otherwise the shared <see cref="SpeechRate"/>.</summary>
    public float SpeechRateFor(TtsEngineKind kind) => kind switch
    {
        TtsEngineKind.Edge => EdgeSpeechRate ?? SpeechRate,
        TtsEngineKind.CloudMedium => CloudMediumSpeechRate ?? SpeechRate,
        TtsEngineKind.CloudBest => CloudBestSpeechRate ?? SpeechRate,
        _ => SpeechRate,
    };

    /// <summary>Immutable variant: a clone with <paramref name="kind"/>'s rate replaced.</summary>
    public AppSettings WithSpeechRate(float rate, TtsEngineKind kind)
    {
        // The copy takes the new rate and the original is unchanged. With SpeechRate 0.5 and no
        // Edge rate, WithSpeechRate(0.8, Edge) makes SpeechRateFor(Edge) 0.8 on the copy and 0.5
        // on the original.
        var copy = (AppSettings)MemberwiseClone();
        switch (kind)
        {
            case TtsEngineKind.Edge: copy.EdgeSpeechRate = rate; break;
            case TtsEngineKind.CloudMedium: copy.CloudMediumSpeechRate = rate; break;
            case TtsEngineKind.CloudBest: copy.CloudBestSpeechRate = rate; break;
            // Engines other than the three online ones change the shared rate, which also moves
            // every online engine that still has no rate of its own.
            default: copy.SpeechRate = rate; break;
        }
        return copy;
    }

    /// <summary>Mutating variant: updates only <paramref name="kind"/>'s rate.</summary>
    public void SetSpeechRate(float rate, TtsEngineKind kind)
    {
        switch (kind)
        {
            case TtsEngineKind.Edge: EdgeSpeechRate = rate; break;
            case TtsEngineKind.CloudMedium: CloudMediumSpeechRate = rate; break;
            case TtsEngineKind.CloudBest: CloudBestSpeechRate = rate; break;
            // Same routing as WithSpeechRate, but it writes this instance in place.
            default: SpeechRate = rate; break;
        }
    }
    /// <summary>
    /// Voices for the two cloud engines; null until one is picked.
    /// </summary>
    public string? CloudMediumVoiceId { get; set; }
    public string? CloudBestVoiceId { get; set; }
    /// <summary>The cloud voice audio is saved with: the one chosen for the export's tier.</summary>
    [JsonIgnore]
    public string? ProxyTtsVoice => ExportVoiceEngine == TtsEngineKind.CloudBest ? CloudBestVoiceId : CloudMediumVoiceId;
    /// <summary>
    /// Kept as text; HighlightColor parses it again on every read.
    /// </summary>
    public string HighlightColorHex { get; set; } = "#FFD60A";

    /// <summary>
    /// HotkeyActions.Get and Set read and write these properties by action, and Conflict compares
    /// against them.
    /// </summary>
    public Hotkey FullScreenHotkey { get; set; } = Hotkey.DefaultFullScreen;
    public Hotkey RegionHotkey { get; set; } = Hotkey.DefaultRegion;
    public Hotkey TranslateHotkey { get; set; } = Hotkey.DefaultTranslate;
    public Hotkey ReadTextHotkey { get; set; } = Hotkey.DefaultReadText;
    public Hotkey PauseHotkey { get; set; } = Hotkey.DefaultPause;
    public Hotkey SummarizeHotkey { get; set; } = Hotkey.DefaultSummarize;
    public Hotkey ProofreadHotkey { get; set; } = Hotkey.DefaultProofread;
    public Hotkey DictateHotkey { get; set; } = Hotkey.DefaultDictate;
    public PlaybackControlsMode PlaybackControls { get; set; }
    public string? PlaybackControlsMonitor { get; set; }
    public double PlaybackControlsScale { get; set; } = 1.5;
    /// <summary>
    /// Keys match case-sensitively. Because the type is read-only, a change means assigning a new
    /// dictionary, which a shallow clone would otherwise share.
    /// </summary>
    public IReadOnlyDictionary<string, string> PlaybackControlsAnchors { get; set; }
        = new Dictionary<string, string>(StringComparer.Ordinal);
    public bool ShowInOpenWith { get; set; } = true;
    public bool ShortcutsReminderEnabled { get; set; }
    public PointD? ShortcutsReminderOrigin { get; set; }

    public bool ReadingPaneEnabled { get; set; } = true;
    public string ReadingPaneFontName { get; set; } = "system";
    /// <summary>
    /// The default 26 is one of the PaneSizes steps.
    /// </summary>
    public double ReadingPaneFontSize { get; set; } = 26;
    public bool DyslexiaModeEnabled { get; set; }
    /// <summary>
    /// Stored as entered; DyslexiaOptions hands them to DyslexiaPaneOptions.Clamped only while
    /// dyslexia mode is on.
    /// </summary>
    public double DyslexiaLetterSpacing { get; set; } = 1.5;
    public double DyslexiaWordSpacing { get; set; } = 2;
    public double DyslexiaLineSpacing { get; set; } = 1.4;
    public bool BionicReadingEnabled { get; set; }
    public bool LineFocusEnabled { get; set; }
    public bool ReadingPanePaper { get; set; } = true;

    public OcrEngineKind OcrEngine { get; set; }
    /// <summary>
    /// Holds a code from TranslateLanguages, not a display name.
    /// </summary>
    public string TranslateTargetLanguage { get; set; } = "he";

    /// <summary>
    /// Whether the last read text is recorded so it can be read back later.
    /// Off by default.
    /// </summary>
    public bool RecordLastRead { get; set; }

    /// <summary>
    /// Code and English name pairs; the code is what TranslateTargetLanguage stores.
    /// </summary>
    public static readonly (string Code, string Name)[] TranslateLanguages =
    {
        ("he", "Hebrew"), ("en", "English"), ("ar", "Arabic"), ("es", "Spanish"),
        ("fr", "French"), ("de", "German"), ("ru", "Russian"), ("it", "Italian"),
        ("pt", "Portuguese"), ("zh", "Chinese"), ("ja", "Japanese"), ("uk", "Ukrainian"),
    };

    /// <summary>
    /// The id is what ReadingPaneFontName stores; the default "system" is the first entry.
    /// </summary>
    public static readonly (string Id, string Name)[] ReadingPaneFonts =
    {
        ("system", "System"), ("serif", "Serif"), ("rounded", "Rounded"),
        ("mono", "Monospaced"), ("dyslexic", "Dyslexic"),
    };

    public static readonly double[] PaneSizes = { 18, 22, 26, 30, 36, 44 };

    /// <summary>
    /// Controls-size presets. Medium's 1.5 equals the PlaybackControlsScale default, and all three
    /// fall within MinControlsScale to MaxControlsScale.
    /// </summary>
    public static readonly (string Name, double Multiplier)[] SizePresets =
    {
        ("Small", 1.0),
        ("Medium", 1.5),
        ("Large", 2.2),
    };

    /// <summary>Hebrew niqqud (vowel points).</summary>
    public bool NikudEnabled { get; set; }

    /// <summary>
    /// Computed views are excluded from serialization, so only their backing strings and flags are
    /// stored.
    /// </summary>
    [JsonIgnore]
    public RgbaColor HighlightColor => RgbaColor.FromHex(HighlightColorHex);

    [JsonIgnore]
    public VoiceId? HebrewVoice => ToVoice(HebrewVoiceId);

    [JsonIgnore]
    public VoiceId? EnglishVoice => ToVoice(EnglishVoiceId);

    [JsonIgnore]
    public VoiceId? SingleVoice => ToVoice(SingleVoiceId);

    /// <summary>
    /// An empty id counts the same as null: no voice chosen.
    /// </summary>
    private static VoiceId? ToVoice(string? id) =>
        string.IsNullOrEmpty(id) ? null : new VoiceId(id);

    public AppSettings Clone() => (AppSettings)MemberwiseClone();

    /// <summary>
    /// Null while dyslexia mode is off, so the bionic-reading and line-focus flags have no effect
    /// through this property until the mode is on.
    /// </summary>
    [JsonIgnore]
    public DyslexiaPaneOptions? DyslexiaOptions =>
        DyslexiaModeEnabled
            ? DyslexiaPaneOptions.Clamped(
                DyslexiaLetterSpacing,
                DyslexiaWordSpacing,
                DyslexiaLineSpacing,
                BionicReadingEnabled,
                LineFocusEnabled)
            : null;

    /// <summary>Lower bound of the controls-size scale.</summary>
    public const double MinControlsScale = 0.7;

    /// <summary>Upper bound of the controls-size scale.</summary>
    public const double MaxControlsScale = 3.0;

    /// <summary>
    /// Inclusive bounds for the three dyslexia spacing settings; line spacing starts at 1.0, not
    /// zero.
    /// </summary>
    public const double MinLetterSpacing = 0.0;
    public const double MaxLetterSpacing = 5.0;
    public const double MinWordSpacing = 0.0;
    public const double MaxWordSpacing = 8.0;
    public const double MinLineSpacing = 1.0;
    public const double MaxLineSpacing = 2.5;
}

public static class HotkeyActions
{
    /// <summary>
    /// Bare function keys for the keypad chords; KeyName shows 0x7C as F13, since 0x7C minus 0x6F
    /// is 13.
    /// </summary>
    private const uint VkF13 = 0x7C;
    private const uint VkF16 = 0x7F;
    private const uint VkF17 = 0x80;
    private const uint VkF18 = 0x81;
    private const uint VkF19 = 0x82;
    /// <summary>
    /// Conflict searches in this order, so when several actions share a chord, the first one listed
    /// here is reported.
    /// </summary>
    public static readonly HotkeyAction[] All =
    {
        HotkeyAction.FullScreen, HotkeyAction.Region, HotkeyAction.Translate,
        HotkeyAction.ReadText, HotkeyAction.Pause,
        HotkeyAction.Proofread, HotkeyAction.Summarize, HotkeyAction.Dictate,
    };

    /// <summary>Whether <paramref name="action"/> sends the selected text online:
    /// Proofread and Summarize.</summary>
    public static bool SendsTextOnline(this HotkeyAction action) => action is
        HotkeyAction.Proofread or HotkeyAction.Summarize;

    /// <summary>
    /// Pause and any action not listed fall through to PauseHotkey; Set below routes the same way.
    /// </summary>
    public static Hotkey Get(this HotkeyAction action, AppSettings settings) => action switch
    {
        HotkeyAction.FullScreen => settings.FullScreenHotkey,
        HotkeyAction.Region => settings.RegionHotkey,
        HotkeyAction.Translate => settings.TranslateHotkey,
        HotkeyAction.ReadText => settings.ReadTextHotkey,
        HotkeyAction.Proofread => settings.ProofreadHotkey,
        HotkeyAction.Summarize => settings.SummarizeHotkey,
        HotkeyAction.Dictate => settings.DictateHotkey,
        _ => settings.PauseHotkey,
    };

    public static void Set(this HotkeyAction action, AppSettings settings, Hotkey hotkey)
    {
        switch (action)
        {
            case HotkeyAction.FullScreen: settings.FullScreenHotkey = hotkey; break;
            case HotkeyAction.Region: settings.RegionHotkey = hotkey; break;
            case HotkeyAction.Translate: settings.TranslateHotkey = hotkey; break;
            case HotkeyAction.ReadText: settings.ReadTextHotkey = hotkey; break;
            case HotkeyAction.Proofread: settings.ProofreadHotkey = hotkey; break;
            case HotkeyAction.Summarize: settings.SummarizeHotkey = hotkey; break;
            case HotkeyAction.Dictate: settings.DictateHotkey = hotkey; break;
            default: settings.PauseHotkey = hotkey; break;
        }
    }

    /// <summary>
    /// Keypad hotkey (bare F13 or F16-F19) per action, or null when the action has none.
    /// </summary>
    public static Hotkey? KeypadHotkey(this HotkeyAction action) => action switch
    {
        HotkeyAction.FullScreen => new Hotkey(HotkeyModifiers.None, VkF13),
        HotkeyAction.Region => new Hotkey(HotkeyModifiers.None, VkF16),
        HotkeyAction.Translate => new Hotkey(HotkeyModifiers.None, VkF17),
        HotkeyAction.ReadText => new Hotkey(HotkeyModifiers.None, VkF18),
        HotkeyAction.Pause => new Hotkey(HotkeyModifiers.None, VkF19),
        _ => null,
    };

    /// <summary>The macro pad button that carries <paramref name="action"/>, or null
    /// when no button does.</summary>
    public static int? KeypadButton(this HotkeyAction action) => action switch
    {
        HotkeyAction.FullScreen => 1,
        HotkeyAction.Region => 2,
        HotkeyAction.Translate => 3,
        HotkeyAction.ReadText => 4,
        _ => null,
    };

    /// <summary>
    /// Each label is translated through Loc.L at every call, so it follows the current UI language;
    /// an unlisted action gets the pause label.
    /// </summary>
    public static string Label(this HotkeyAction action) => action switch
    {
        HotkeyAction.FullScreen => Loc.L("Read full screen"),
        HotkeyAction.Region => Loc.L("Read region"),
        HotkeyAction.Translate => Loc.L("Translate region"),
        HotkeyAction.ReadText => Loc.L("Read selected text"),
        HotkeyAction.Summarize => Loc.L("Summarize selected text"),
        HotkeyAction.Proofread => Loc.L("Proofread selected text"),
        HotkeyAction.Dictate => Loc.L("Dictate (hold and speak)"),
        _ => Loc.L("Pause / resume reading"),
    };

    /// <summary>The action already using <paramref name="hotkey"/>, if any (skipping <paramref name="excluding"/>).</summary>
    public static HotkeyAction? Conflict(Hotkey hotkey, AppSettings settings, HotkeyAction excluding)
    {
        // Only the eight stored chords are checked; the fixed keypad chords are not. The action
        // being re-recorded is skipped so that keeping its own chord does not count as a clash.
        foreach (var action in All)
        {
            if (action != excluding && action.Get(settings) == hotkey) return action;
        }
        return null;
    }
}
