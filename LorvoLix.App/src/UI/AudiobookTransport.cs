/*
 * The audiobook transport's arithmetic and wording: clock texts, the spoken position, where a
 * position lies along the track, the skip step, and which chapter a position is in and where the
 * neighbouring chapters start. Every time is in seconds.
 */
using System.Globalization;
using LorvoLix.Core.Home;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI;

/// <summary>What the audiobook player shows and says about a position.</summary>
internal static class AudiobookTransport
{
    /// <summary>The back and forward buttons move this many seconds.</summary>
    public const double SkipSeconds = 15;

    /// <summary>A previous-chapter press this far into a chapter goes back to its start instead.</summary>
    public const double RestartChapterWithin = 3;

    /// <summary>"04:05" below an hour, "1:02:03" from an hour on; negative times read as zero.</summary>
    public static string Clock(double seconds)
    {
        var time = TimeSpan.FromSeconds(Math.Max(0, Math.Floor(seconds)));
        return time.TotalHours >= 1
            ? ((int)time.TotalHours).ToString(CultureInfo.InvariantCulture) + time.ToString(@"\:mm\:ss", CultureInfo.InvariantCulture)
            : time.ToString(@"mm\:ss", CultureInfo.InvariantCulture);
    }

    /// <summary>The time left, with a leading minus: "-12:30".</summary>
    public static string Remaining(double position, double duration)
        => "-" + Clock(Math.Max(0, duration - Math.Max(0, position)));

    /// <summary>What a screen reader says for the slider: "3 minutes of 1 hour".</summary>
    public static string SpokenPosition(double position, double duration)
        => Loc.L("{0} of {1}", Spoken(position), Spoken(duration));

    /// <summary>Where a position lies along the track, from 0 to 1; 0 for no duration.</summary>
    public static double Fraction(double position, double duration)
        => duration > 0 ? Math.Clamp(position / duration, 0, 1) : 0;

    /// <summary>The zero-based chapter that holds the position; 0 when there are no chapters.</summary>
    public static int ChapterAt(IReadOnlyList<double> starts, double position)
    {
        var chapter = 0;
        for (var i = 0; i < starts.Count; i++)
            if (starts[i] <= position)
                chapter = i;
        return chapter;
    }

    /// <summary>Where the previous-chapter button goes: the start of this chapter when playback is
    /// more than a moment into it, otherwise the start of the one before.</summary>
    public static double PreviousChapterStart(IReadOnlyList<double> starts, double position)
    {
        if (starts.Count == 0) return 0;
        var chapter = ChapterAt(starts, position);
        return position - starts[chapter] > RestartChapterWithin || chapter == 0
            ? starts[chapter]
            : starts[chapter - 1];
    }

    /// <summary>Where the next-chapter button goes, or null in the last chapter.</summary>
    public static double? NextChapterStart(IReadOnlyList<double> starts, double position)
    {
        var next = ChapterAt(starts, position) + 1;
        return next < starts.Count ? starts[next] : null;
    }

    /// <summary>Seconds below a minute, otherwise the hours and minutes the home page speaks.</summary>
    private static string Spoken(double seconds)
    {
        var whole = (long)Math.Max(0, Math.Floor(seconds));
        if (whole >= 60) return HomeFormat.SpokenDuration(whole);
        return whole == 1 ? Loc.L("one second") : Loc.L("{0} seconds", whole);
    }
}
