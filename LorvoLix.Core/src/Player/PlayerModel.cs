/*
 * Holds the mini player's docking geometry and the snapshot of what the player displays.
 * PlayerAnchors computes where a window of a given size sits for each anchor inside a work area,
 * and it snaps a dropped window to the anchor whose computed centre is nearest the window's real
 * centre. PlayerInfo.From reads the settings once, producing the current engine, its stored rate,
 * its voice name and the list of voices to offer, with metered cloud engines shown only when the
 * caller allows them.
 */
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Models;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Tts;

namespace LorvoLix.Core.Player;

/// <summary>
/// Which corner — or mid-edge — of the monitor the mini player docks beside.
/// Vertical is load-bearing: it decides which way the subtitle leader grows,
/// so the bubble always opens away from the bottom edge.
/// </summary>
public enum PlayerAnchor
{
    /// <summary>
    /// Anchors are persisted by member name and read back case-sensitively, so a renamed member,
    /// "bottom", or a number string such as "42" reads back as the default. Declaration order is
    /// also the order of All, which decides ties in Nearest.
    /// </summary>
    TopLeft,
    Top,
    TopRight,
    BottomLeft,
    Bottom,
    BottomRight,
    Left,
    Right,
}

/// <summary>
/// Pure geometry for the mini player. Platform code turns <see cref="PlayerAnchor"/>
/// into a window frame; everything decidable — where a frame of a given size lands,
/// which corner a dropped frame is nearest, whether its leader opens down — lives
/// here so it is testable without a desktop or a monitor.
/// </summary>
public static class PlayerAnchors
{
    /// <summary>Breathing room between the player and the monitor edge it docks to.</summary>
    public const double Margin = 24;

    /// <summary>First-run placement: bottom centre of the work area, leader opening up.</summary>
    public const PlayerAnchor Default = PlayerAnchor.Bottom;

    /// <summary>
    /// Where the window's top-left corner goes so it hugs <paramref name="anchor"/>,
    /// inset by <paramref name="margin"/>. Sizes are device-independent units;
    /// <paramref name="workArea"/> is the monitor's usable desktop in the same space.
    /// </summary>
    public static PointD Origin(PlayerAnchor anchor, double width, double height, RectD workArea, double margin = Margin)
    {
        // left and right bound the window's left edge. right is raised to left when the window
        // plus margins is wider than the work area, so the window starts at the left margin
        // instead of past it. For a work area with X 0 and Right 1000, margin 24 and width 400:
        // left 24, right 576, centred 300.
        var left = workArea.X + margin;
        var right = Math.Max(left, workArea.Right - margin - width);
        var centeredX = Math.Clamp(workArea.MidX - width / 2, left, right);
        var top = workArea.Y + margin;
        var bottom = Math.Max(top, workArea.Bottom - margin - height);
        var centeredY = Math.Clamp(workArea.MidY - height / 2, top, bottom);
        return anchor switch
        {
            PlayerAnchor.TopLeft => new PointD(left, top),
            PlayerAnchor.Top => new PointD(centeredX, top),
            PlayerAnchor.TopRight => new PointD(right, top),
            PlayerAnchor.Left => new PointD(left, centeredY),
            PlayerAnchor.Right => new PointD(right, centeredY),
            PlayerAnchor.BottomLeft => new PointD(left, bottom),
            PlayerAnchor.BottomRight => new PointD(right, bottom),
            _ => new PointD(centeredX, bottom),
        };
    }

    /// <summary>
    /// The anchor whose own <see cref="Origin"/> is closest to where the window
    /// actually came to rest — what a drag or a resize lands it on.
    /// </summary>
    public static PlayerAnchor Nearest(RectD frame, RectD workArea, double margin = Margin)
    {
        // Each anchor's origin is computed at the frame's own size, then centre-to-centre squared
        // distances are compared. A later anchor must be closer by more than 1e-9 to win, so when
        // a small work area collapses several anchors onto one origin, the first in declaration
        // order is chosen.
        var best = PlayerAnchor.Bottom;
        var bestDistance = double.MaxValue;
        foreach (var anchor in All)
        {
            var origin = Origin(anchor, frame.Width, frame.Height, workArea, margin);
            var dx = origin.X + frame.Width / 2 - frame.MidX;
            var dy = origin.Y + frame.Height / 2 - frame.MidY;
            var distance = dx * dx + dy * dy;
            if (distance < bestDistance - 1e-9) { best = anchor; bestDistance = distance; }
        }
        return best;
    }

    /// <summary>
    /// Whether the subtitle leader grows downward. True only for the top corners and
    /// the top-center anchor.
    /// </summary>
    public static bool OpensDown(PlayerAnchor anchor) =>
        anchor is PlayerAnchor.TopLeft or PlayerAnchor.Top or PlayerAnchor.TopRight;

    /// <summary>
    /// Parses a persisted value, falling back to <see cref="Default"/> for anything
    /// unrecognised — including future enum members written by a newer build.
    /// </summary>
    public static PlayerAnchor Parse(string stored) =>
        Enum.TryParse<PlayerAnchor>(stored, ignoreCase: false, out var anchor) && Enum.IsDefined(anchor)
            ? anchor
            : Default;

    /// <summary>Every anchor, stable order, for remembering a position per monitor.</summary>
    public static IReadOnlyList<PlayerAnchor> All { get; } = Enum.GetValues<PlayerAnchor>();
}

/// <summary>One voice the player offers, on the engine that speaks it.</summary>
public sealed record PlayerVoiceOption(TtsEngineKind Engine, string Name)
{
    /// <summary>
    /// The label is localised through PlayerInfo.EngineLabel, so voice options and the player
    /// heading always match.
    /// </summary>
    public string EngineLabel => PlayerInfo.EngineLabel(Engine);

    /// <summary>
    /// Joins the voice name and the engine label, so a screen reader can tell apart two engines
    /// that offer a voice of the same name.
    /// </summary>
    public string AccessibleName => Name + ", " + EngineLabel;
}

/// <summary>What the player shows: the engine, its rate, the voice and the voices on offer.</summary>
public sealed record PlayerInfo(
    TtsEngineKind Engine,
    float Rate,
    string VoiceName,
    IReadOnlyList<PlayerVoiceOption> Voices,
    bool ReadingPaneEnabled)
{
    /// <summary>
    /// Rate is the stored slider position; ReadingSpeed converts it into the multiplier the player
    /// shows.
    /// </summary>
    public double Multiplier => ReadingSpeed.Displayed(Engine, Rate);

    public string EngineName => EngineLabel(Engine);

    /// <summary>
    /// The current engine is appended so it is listed even when it is not among the selectable
    /// engines, and Distinct drops the duplicate when it is. The current engine always passes the
    /// filter. With offersCloudVoices false and CloudBest selected, CloudBest still appears but
    /// CloudMedium does not.
    /// </summary>
    public static PlayerInfo From(AppSettings settings, bool offersCloudVoices, IVoiceCatalog? installed = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        var engine = settings.TtsEngine;
        var voices = TtsEngineChoices.Selectable
            .Append(engine)
            .Distinct()
            .Where(kind => kind == engine || !IsMetered(kind) || offersCloudVoices)
            .Select(kind => new PlayerVoiceOption(kind, VoiceRows.ReadingVoiceName(kind, settings, installed)))
            .ToList();
        // The rate comes from the current engine's own setting, because each engine keeps its own
        // rate.
        return new PlayerInfo(
            engine,
            settings.SpeechRateFor(engine),
            VoiceRows.ReadingVoiceName(engine, settings, installed),
            voices,
            settings.ReadingPaneEnabled);
    }

    /// <summary>
    /// Every kind other than Edge and the two cloud kinds, including any added later, is labelled
    /// "On device".
    /// </summary>
    public static string EngineLabel(TtsEngineKind engine) => engine switch
    {
        TtsEngineKind.Edge => Loc.L("Basic voice"),
        TtsEngineKind.CloudMedium => Loc.L("Standard voice"),
        TtsEngineKind.CloudBest => Loc.L("Premium voice"),
        _ => Loc.L("On device"),
    };

    /// <summary>
    /// Only the two cloud kinds count as metered; Edge is offered even when cloud voices are not.
    /// </summary>
    private static bool IsMetered(TtsEngineKind kind) =>
        kind is TtsEngineKind.CloudMedium or TtsEngineKind.CloudBest;
}
