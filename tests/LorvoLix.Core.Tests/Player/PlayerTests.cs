/*
 * The floating player: dropped near a corner it docks there, and that corner is kept for that
 * monitor through a restart, so the player opens there again, and on the primary monitor at the
 * first-run place once that monitor is unplugged; its Faster button steps the speed onto the next
 * point of the grid, the step is stored for the engine and read back as the speed shown, and it
 * stops at the top.
 */
using LorvoLix.Core.Design;
using LorvoLix.Core.Models;
using LorvoLix.Core.Player;
using LorvoLix.Core.Settings;

namespace LorvoLix.Core.Tests.Player;

public sealed class PlayerTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("lorvolix-player").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void ThePlayerReopensInTheCornerLeftOnItsMonitorAndOnThePrimaryWhenThatIsGone()
    {
        var path = Path.Combine(_dir, "settings.json");
        var work = new RectD(0, 0, 1920, 1040);
        var primary = PlayerPlacement.MonitorKey(@"\\?\DISPLAY#DEL1#1", @"\\.\DISPLAY1");
        var side = PlayerPlacement.MonitorKey(@"\\?\DISPLAY#DEL2#2", @"\\.\DISPLAY2");

        // Dropped near the top right of the side monitor, stored as AppCoordinator stores it.
        var anchor = PlayerAnchors.Nearest(new RectD(1450, 60, 400, 80), work);
        new SettingsStore(path).Mutate(x =>
        {
            x.PlaybackControlsAnchors = PlayerPlacement.Remember(x.PlaybackControlsAnchors, side, anchor);
            x.PlaybackControlsMonitor = side;
        });

        var stored = new SettingsStore(path).Settings;
        (string?, PointD) Opens(params string[] connected)
        {
            var monitor = PlayerPlacement.PreferredMonitor(stored.PlaybackControlsMonitor, connected, primary);
            return (monitor, PlayerAnchors.Origin(PlayerPlacement.AnchorOn(stored.PlaybackControlsAnchors, monitor), 400, 80, work));
        }
        // The same monitor as Windows reports it another time, in other case.
        Assert.Equal((side, new PointD(1496, 24)), Opens(primary, PlayerPlacement.MonitorKey(@"\\?\display#del2#2 ", null)));
        Assert.Equal((primary, new PointD(760, 936)), Opens(PlayerPlacement.MonitorKey(null, @"\\.\DISPLAY3"), primary));
    }

    [Fact]
    public void AFasterStepIsStoredForItsEngineAndStopsAtTheTop()
    {
        var settings = new AppSettings { TtsEngine = TtsEngineKind.Edge };
        var (minimum, maximum) = PlayerSpeed.Range(TtsEngineKind.Edge);
        // The player's speed control presses Faster by one default step within the engine's range.
        double Faster(double shown) => SpeedSteps.Adjust(shown, SpeedSteps.DefaultStep, SpeedSteps.DefaultStep, minimum, maximum);

        // A speed dragged off the step grid: the step lands back on it.
        settings.SetSpeechRate(PlayerSpeed.RateFor(TtsEngineKind.Edge, 1.27), TtsEngineKind.Edge);
        var picked = Faster(PlayerInfo.From(settings, offersCloudVoices: true).Multiplier);
        settings.SetSpeechRate(PlayerSpeed.RateFor(TtsEngineKind.Edge, picked), TtsEngineKind.Edge);

        Assert.Equal((1.4, 1.4), (picked, PlayerInfo.From(settings, offersCloudVoices: true).Multiplier));
        settings.TtsEngine = TtsEngineKind.CloudMedium;
        Assert.Equal(1.0, PlayerInfo.From(settings, offersCloudVoices: true).Multiplier);
        Assert.Equal(maximum, Faster(maximum - 0.04));
        Assert.False(SpeedSteps.CanSpeedUp(maximum - 0.04, maximum));
    }
}
