/*
 * Where the tour and the setup resume: a tour step is stored under its own declared name (never a
 * second name the window gives it) and read back, the tour has its four chapters once each, and
 * the setup opens by itself until it is completed, and again when a run of it stopped part-way.
 */
using LorvoLix.Core.Setup;
using LorvoLix.Core.Tour;

namespace LorvoLix.Core.Tests.Tour;

public sealed class TourAndSetupStateTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("lorvolix-tour-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    [Theory]
    [InlineData(TourStep.Highlight, "\"highlight\"")]
    [InlineData(TourStep.Translate, "\"translate\"")]
    public void ATourStepResumesUnderItsOwnName(TourStep step, string stored)
    {
        var path = Path.Combine(_folder, "tour.json");
        new TourStateStore(path).SetResumeStep(step);

        Assert.Contains(stored, File.ReadAllText(path));
        Assert.Equal(step, new TourStateStore(path).State.ResumeStep);
    }

    [Fact]
    public void TheTourHasEachChapterOnce() =>
        Assert.Equal([TourChapter.Listen, TourChapter.Screen, TourChapter.Write, TourChapter.Documents], TourChapters.All);

    [Fact]
    public void SetupRunsAtLaunchUntilCompletedAndAgainWhenLeftPartWay()
    {
        var path = Path.Combine(_folder, "setup.json");
        var store = new SetupStateStore(path);
        Assert.True(store.ShouldRunAtLaunch);

        store.MarkCompleted("1.0.0");
        Assert.False(new SetupStateStore(path).ShouldRunAtLaunch);

        store.SetResumeStep(SetupStep.Reading);
        Assert.True(new SetupStateStore(path).ShouldRunAtLaunch);
    }
}
