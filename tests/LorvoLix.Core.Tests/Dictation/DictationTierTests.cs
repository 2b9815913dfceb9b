/*
 * Choosing the dictation tier: the speed check times this machine once and keeps the ruling, the
 * selector picks from the hardware, that ruling and the tier health's demotions, and a tier whose
 * model is not on the disk steps down to one that is.
 */
using LorvoLix.Core.Dictation;

namespace LorvoLix.Core.Tests.Dictation;

public sealed class DictationTierTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("lorvolix-dictation").FullName;
    static readonly DictationHardware Strong = new(16, 8, 32, "x64");

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task TheSpeedCheckTimesTheMachineOnceAndKeepsTheRuling()
    {
        var store = new DictationModelStore(_dir, Path.Combine(_dir, "models"));
        var probe = Path.Combine(store.Folder(DictationModel.SpeedProbe), "speed-probe.wav");
        Directory.CreateDirectory(Path.GetDirectoryName(probe)!);
        File.WriteAllText(probe, "clip");
        var runs = new List<DictationProbeRequest>();
        Task<DictationProbeRun?> Run(DictationProbeRequest request, CancellationToken ct)
        {
            runs.Add(request);
            return Task.FromResult<DictationProbeRun?>(request.Gpu ? new(2.0, "Card") : new(request.Threads == 8 ? 1.2 : 0.9, "cpu"));
        }
        var resultPath = Path.Combine(_dir, "speed.json");
        var checker = new DictationSpeedChecker(store, resultPath, "whisper-1", () => true, Run, Strong, hasGpu: true);

        var result = await checker.EnsureAsync(TimeSpan.Zero);
        var again = await checker.EnsureAsync(TimeSpan.Zero);

        Assert.Equal((0.9, 16, 2.0), (result!.CpuSeconds, result.CpuThreads, result.GpuSeconds));
        Assert.Equal(3, runs.Count);
        Assert.Equal(result, again);
        Assert.False(File.Exists(probe));
        Assert.Equal(DictationTier.WhisperLarge, DictationTierSelector.Select(Strong, DictationSpeedResult.Load(resultPath, "whisper-1"), 0, false));
    }

    [Fact]
    public async Task HardwareTooSmallForWhisperIsNeverTimed()
    {
        var calls = 0;
        var checker = new DictationSpeedChecker(new DictationModelStore(_dir, _dir), Path.Combine(_dir, "speed.json"), "d",
            () => true, (_, _) => { calls++; return Task.FromResult<DictationProbeRun?>(null); }, new DictationHardware(4, 2, 8, "x64"), false);

        Assert.Null(await checker.EnsureAsync(TimeSpan.Zero));
        Assert.Equal(0, calls);
    }

    [Theory]
    [InlineData(2, 0.5, 1.2, 0, DictationTier.Zipformer)]      // two cores: whisper is not tried
    [InlineData(8, 1.0, null, 0, DictationTier.WhisperLarge)]  // fast enough for the large model
    [InlineData(8, 4.0, 2.0, 0, DictationTier.WhisperCuda)]    // the large model is too slow; the card passed
    [InlineData(8, 4.0, 2.0, 1, DictationTier.WhisperCpu)]     // one demotion from the health record
    [InlineData(8, 4.0, 2.0, 9, DictationTier.Zipformer)]      // never below the light model
    [InlineData(8, 6.0, null, 0, DictationTier.Zipformer)]     // the processor failed the check
    public void TheSelectorPicksByHardwareSpeedAndHealth(int physicalCores, double cpu, double? gpu, int demotions, DictationTier expected)
    {
        var hardware = new DictationHardware(physicalCores * 2, physicalCores, 32, "x64");
        var check = new DictationSpeedResult(1, "d", cpu, physicalCores, gpu, gpu is null ? null : "Card");

        Assert.Equal(expected, DictationTierSelector.Select(hardware, check, demotions, demoted: false));
    }

    [Fact]
    public void ATierWhoseModelIsMissingStepsDownOnTheSameDevice()
    {
        var middleOnly = (DictationModel m) => m == DictationModel.WhisperMiddle || m == DictationModel.Zipformer;

        Assert.Equal(DictationTier.WhisperCpu, DictationTierSelector.Effective(DictationTier.WhisperLarge, middleOnly));
        Assert.Equal(DictationTier.WhisperCuda, DictationTierSelector.Effective(DictationTier.WhisperCuda, middleOnly));
        Assert.Equal(DictationTier.Zipformer, DictationTierSelector.Effective(DictationTier.WhisperCuda, m => m == DictationModel.Zipformer));
    }
}
