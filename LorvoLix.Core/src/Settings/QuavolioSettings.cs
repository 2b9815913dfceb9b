/*
 * Holds the settings vocabulary. It covers where OCR runs, what a hotkey triggers and with which
 * modifiers, when playback controls show, the sections of the settings window, and the speech
 * engine a read uses.
 */
namespace LorvoLix.Core.Settings;

/// <summary>
/// Where text recognition is done.
/// </summary>
public enum OcrEngineKind
{
    OnDevice,
    CloudPremium,
    /// <summary>The settings page's name for <see cref="CloudPremium"/>: Premium OCR in the cloud.</summary>
    Premium = CloudPremium,
}

/// <summary>An action a global hotkey can trigger.</summary>
public enum HotkeyAction
{
    FullScreen,
    Region,
    Translate,
    ReadText,
    Pause,
    Summarize,
    Proofread,
    Dictate,

    // The same actions under the names the tray, the settings page, the tour and the key helper
    // give them.
    ReadFullScreen = FullScreen,
    ReadRegion = Region,
    TranslateRegion = Translate,
    ToggleTranslate = Translate,
    ReadSelection = ReadText,
    CopyAndExplain = ReadText,
    ToggleStop = Pause,
    StopFromAnywhere = Pause,
    PushToTalk = Dictate,
    Dictation = Dictate,

    // The key helper's row names, in the order HotkeyActions.All lists the actions.
    ReprintShareLink = FullScreen,
    ReplayAudioClip = Region,
    ScreenQuestion = Translate,
    BrowserTabList = ReadText,
    ReadAudio = Pause,
    ReviewQueue = Proofread,
    AnalysisHelper = Summarize,
}

/// <summary>The modifier keys of a hotkey.</summary>
[Flags]
public enum HotkeyModifiers
{
    /// <summary>
    /// These are bit flags, so modifiers combine: Control | Shift is 6, Control | Alt | Win is 11,
    /// and None = 0 is a hotkey with no modifier.
    /// </summary>
    None = 0,
    Alt = 1,
    Control = 2,
    Shift = 4,
    Win = 8,
}

/// <summary>When the playback controls are shown.</summary>
public enum PlaybackControlsMode
{
    WhileReading,
    Always,
    Off,
    AlwaysUntilClosed,

    // The coordinator's name for the mode that stays until the player is closed.
    AutoHide = AlwaysUntilClosed,
}

/// <summary>A section of the settings window.</summary>
public enum SettingsSection
{
    General,
    Voices,
    Reading,
    Dyslexia,
    Highlight,
    TextRecognition,
    Shortcuts,
    Account,
    Feedback,
    About,

    // The same sections under the names the main window and the coordinator give them.
    Voice = Voices,
    Audio = Voices,
    Keyboard = Shortcuts,
    Report = Feedback,
    Setup = General,
    Privacy = About,
    Plans = Account,
}

/// <summary>The speech engine a read uses.</summary>
public enum TtsEngineKind
{
    OnDevice,
    Edge,
    CloudMedium,
    CloudBest,

    // The same four engines under the other names the code gives them.
    /// <summary>The system voices built into Windows.</summary>
    Sapi = OnDevice,
    WindowsSpeech = OnDevice,
    SystemSpeakers = OnDevice,
    /// <summary>The free voice, on the device or online.</summary>
    Free = Edge,
    Local = Edge,
    EdgeOnline = Edge,
    Server = Edge,
    Microsoft = Edge,
    WindowsNatural = Edge,
    /// <summary>The standard metered cloud voice.</summary>
    Standard = CloudMedium,
    Cloud = CloudMedium,
    QuavolioCloud = CloudMedium,
    Azure = CloudMedium,
    MicrosoftCloud = CloudMedium,
    SmartCognitive = CloudMedium,
    ElevenLabs = CloudMedium,
    /// <summary>The premium metered cloud voice, the best Hebrew.</summary>
    Premium = CloudBest,
    LorvoLixPremium = CloudBest,
    CloudHebrewBest = CloudBest,
    CloudHebrewMax = CloudBest,
    Delta = CloudBest,
    Google = CloudBest,
    CognitiveOnline = CloudBest,
    AutoHighQuality = CloudBest,
}
