/*
 * Hands the tour what it needs from the rest of the app without knowing the app: the settings
 * store, and one delegate per thing the coordinator does for it (reading a practice text aloud,
 * opening the sample document, asking for a permission, opening the speaker, the fallback voice).
 * Every delegate may be left unset; the tour then does without that part. A snapshot host, made
 * for pictures of the tour, does nothing that reaches outside the window.
 */
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Audio.Streaming;
using LorvoLix.Core.Licensing;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Tour;

namespace LorvoLix.App.UI.Tour;

/// <summary>What the tour window and its narrator reach through to the app.</summary>
public sealed class TourHost(SettingsStore store)
{
    /// <summary>The settings the tour reads and its shortcut recorders write.</summary>
    public SettingsStore Store { get; } = store;

    /// <summary>A host for pictures of the tour: no key watch, no motion, nothing spoken.</summary>
    public bool IsSnapshot { get; init; }

    /// <summary>Whether the shortcut for an action is really registered, rather than held by another app.</summary>
    public Func<HotkeyAction, bool>? IsRegistered { get; init; }

    /// <summary>Whether a reading is under way.</summary>
    public Func<bool>? IsReading { get; init; }

    /// <summary>Reads a practice text aloud through the app's own reading.</summary>
    public Action<string>? ReadAloud { get; init; }

    /// <summary>Stops the reading under way.</summary>
    public Action? StopReading { get; init; }

    /// <summary>Opens the bundled sample document the way any document opens.</summary>
    public Action? OpenSampleDocument { get; init; }

    /// <summary>Whether the app has a permission a step needs.</summary>
    public Func<TourPermission, bool>? IsGranted { get; init; }

    /// <summary>Opens the place where the person grants a permission.</summary>
    public Action<TourPermission>? RequestPermission { get; init; }

    /// <summary>The app's folder, which holds the recorded narration.</summary>
    public string AppDirectory { get; init; } = AppContext.BaseDirectory;

    /// <summary>Opens the speaker for mono speech at a sample rate.</summary>
    public Func<int, ISpeechOutput>? OpenOutput { get; init; }

    /// <summary>The voice that reads a line no recording covers; null leaves such a line unread.</summary>
    public Func<ITtsEngine>? CreateFallbackVoice { get; init; }

    /// <summary>Whether a step's plan note may quote the free tries of a feature.</summary>
    public Func<PremiumFeature, bool> MentionsTries { get; init; } = _ => false;
}
