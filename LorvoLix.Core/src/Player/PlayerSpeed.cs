/*
 * Moves reading speed between the multiplier the slider shows and the slider position stored per
 * engine, using ReadingSpeed in both directions. ShouldSync lets the slider follow a stored change
 * only past EchoTolerance: showing 1.00 against a stored 1.01 does nothing, while 1.05 moves the
 * slider. AppliesLive and Note say whether an edit reaches speech already playing, which is the
 * case only when nothing plays or it plays through the edited engine. Compare separates this
 * side's own rate writes, as they come back from the provider, from writes made elsewhere.
 */
using LorvoLix.Core.Settings;
using LorvoLix.Core.Tts;
using Loc = LorvoLix.Core.Localization.Loc;

namespace LorvoLix.Core.Player;

/// <summary>
/// Reading speed as you set it — a built-in voice's own rate, never a cloud voice
/// stretched to match. The slider and the number beside it move in this multiplier;
/// the stored <c>SpeechRate</c> stays a slider position the player converts
/// at the edge.
/// </summary>
public static class PlayerSpeed
{
    /// <summary>
    /// Wide enough to absorb the slider's own single-pixel snapping at either end,
    /// which lands about 0.01 off the exact multiplier — small enough that a genuine
    /// 0.05× step always shows. Without it the echo provider would yank the slider
    /// back to where it already was on every tick.
    /// </summary>
    public const double EchoTolerance = 0.015;

    /// <summary>A beat long enough that one slider drag is one change, not a change per pixel.</summary>
    public static readonly TimeSpan ApplyDelay = TimeSpan.FromMilliseconds(350);

    /// <summary>How long the quiet confirmation stays, matching the player's toast.</summary>
    public static readonly TimeSpan FlashDuration = TimeSpan.FromMilliseconds(1400);

    /// <summary>
    /// The engine's own multiplier at both ends of the slider's range, as
    /// <see cref="LorvoLix.Core.Tts.ReadingSpeed"/> displays it.
    /// </summary>
    public static (double Minimum, double Maximum) Range(TtsEngineKind engine) =>
        (ReadingSpeed.Displayed(engine, 0f),
         ReadingSpeed.Displayed(engine, 1f));

    /// <summary>The raw setting a multiplier asks for on <paramref name="engine"/>.</summary>
    public static float RateFor(TtsEngineKind engine, double multiplier) =>
        ReadingSpeed.SliderPositionFor(engine, multiplier);

    /// <summary>A copy of <paramref name="settings"/> that reads at <paramref name="multiplier"/> on <paramref name="engine"/>.</summary>
    public static AppSettings Store(AppSettings settings, TtsEngineKind engine, double multiplier)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The multiplier is converted back to a slider position first, so settings always hold
        // positions, never multipliers.
        return settings.WithSpeechRate(RateFor(engine, multiplier), engine);
    }

    /// <summary>
    /// Whether the player moves its slider to match what speech actually runs
    /// at. It does once the persisted rate differs from <paramref name="shown"/> by
    /// more than <see cref="EchoTolerance"/>.
    /// </summary>
    public static bool ShouldSync(double shown, double stored) => Math.Abs(shown - stored) > EchoTolerance;

    /// <summary>
    /// The line under the slider while an article is speaking: the rate only reaches
    /// the next read unless <see cref="AppliesLive"/> says otherwise. Null collapses the line.
    /// </summary>
    public static string? Note(TtsEngineKind? playing, TtsEngineKind selected) =>
        AppliesLive(playing, selected) ? null : Loc.L("Applies from the next read");

    /// <summary>
    /// Whether the rate currently on screen reaches the sound being made — nothing
    /// is speaking, or what is speaking reads through the engine the player is
    /// editing.
    /// </summary>
    public static bool AppliesLive(TtsEngineKind? playing, TtsEngineKind selected) =>
        playing is not { } engine || engine == selected;

    /// <summary>
    /// Whether a provider's new info carries a rate change this side did not write.
    /// Compared against <paramref name="ownRate"/> — the last rate this side wrote —
    /// so a player can tell its own write from one that beat it here.
    /// </summary>
    public static SpeedEcho Compare(PlayerInfo? previous, PlayerInfo next, float? ownRate)
    {
        // When the rate changes to exactly the last rate this side wrote, it is an echo: it is not
        // adopted, and ownRate is cleared so a later outside write of that same value is adopted.
        // For example, after writing 0.6, an update from 0.5 to 0.6 gives false and null; a
        // following change to 0.7 gives true.
        ArgumentNullException.ThrowIfNull(next);
        // An engine switch never counts as a rate change, because each engine keeps its own rate;
        // ownRate is carried over unchanged.
        if (previous is null || previous.Engine != next.Engine || previous.Rate.Equals(next.Rate)) return new(false, ownRate);
        // Ours: forget it.
        if (ownRate is { } own && own.Equals(next.Rate)) return new(false, null);
        // Not ours: adopt it.
        return new(true, ownRate);
    }
}
