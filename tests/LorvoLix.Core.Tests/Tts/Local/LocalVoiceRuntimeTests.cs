/*
 * The local voice with no model installed: the runtime the program builds reports model_missing,
 * which sends every read to the proxy, and refuses a sentence with that reason, whether the store
 * has nothing to offer or a hand-placed folder lacks the model and the load itself fails.
 */
using LorvoLix.Core.Tts.Local;

namespace LorvoLix.Core.Tests.Tts.Local;

public sealed class LocalVoiceRuntimeTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("lorvolix-runtime").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task WithNoModelInstalledTheVoiceFallsBackAsModelMissing(bool handPlacedFolder)
    {
        var appDirectory = Path.Combine(_dir, "app");
        Directory.CreateDirectory(Path.GetDirectoryName(LocalVoiceLayout.DictionaryPath(appDirectory))!);
        File.WriteAllText(LocalVoiceLayout.DictionaryPath(appDirectory), "hello HH AH0 L OW1\n");
        var models = Directory.CreateDirectory(Path.Combine(_dir, "models")).FullName;
        File.WriteAllText(Path.Combine(models, "readme.txt"), "not a model");
        var state = Path.Combine(_dir, LocalVoicePaths.StateFileName);
        using var runtime = new LocalVoiceRuntime(
            new LocalVoiceModelStore(new LocalVoicePaths(models, state, handPlacedFolder)),
            LocalVoiceLayout.CreateLoader(appDirectory),
            new LocalVoiceSpeedGuard(state),
            idleRelease: Timeout.InfiniteTimeSpan);

        await runtime.Preload();

        Assert.Equal("model_missing", runtime.UnavailableReason);
        Assert.Equal(handPlacedFolder, runtime.LoadFailed);
        var refused = Assert.Throws<LocalVoiceException>(() => runtime.Synthesize("שלום", true, 1f, CancellationToken.None));
        Assert.Equal("model_missing", refused.Reason);
    }
}
