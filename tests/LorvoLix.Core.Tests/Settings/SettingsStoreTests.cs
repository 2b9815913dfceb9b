/*
 * Changing a setting: a change made through Mutate reaches the observers and is read back by the
 * next launch's store from the same file.
 */
using LorvoLix.Core.Settings;

namespace LorvoLix.Core.Tests.Settings;

/// <summary>
/// Each test gets its own fresh temporary directory, created in the field initializer and deleted
/// recursively in Dispose, so no test sees another test's settings file.
/// </summary>
public sealed class SettingsStoreTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("lorvolix-settings").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void AChangeIsBroadcastAndSurvivesARestart()
    {
        var path = Path.Combine(_dir, "settings.json");
        var store = new SettingsStore(path);
        float? seen = null;
        // The subscription is disposed when the test ends. The callback keeps the SpeechRate of
        // the settings it is handed.
        using var _ = store.Observe(s => seen = s.SpeechRate);

        store.Mutate(s => s.SpeechRate = 1.5f);

        // This assertion runs right after Mutate returns, so observers must be called
        // synchronously inside Mutate.
        Assert.Equal(1.5f, seen);
        // A second store over the same path acts as the next launch, so Mutate must have written
        // the file before it returned.
        Assert.Equal(1.5f, new SettingsStore(path).Settings.SpeechRate);
    }

    [Fact]
    public void AnEngineIsStoredUnderItsOwnNameNotAnAlias()
    {
        var path = Path.Combine(_dir, "settings.json");
        new SettingsStore(path).Mutate(s => s.TtsEngine = TtsEngineKind.CloudMedium);

        // The raw file must hold the quoted member name, so the enum is written as text and not as
        // a number.
        Assert.Contains("\"CloudMedium\"", File.ReadAllText(path));
        Assert.Equal(TtsEngineKind.CloudMedium, new SettingsStore(path).Settings.TtsEngine);
    }

    [Fact]
    public void ADamagedFileFallsBackToDefaultsAndIsKeptAside()
    {
        var path = Path.Combine(_dir, "settings.json");
        File.WriteAllText(path, "{ not json");

        var store = new SettingsStore(path);

        Assert.Equal(new AppSettings().SpeechRate, store.Settings.SpeechRate);
        // The directory starts empty apart from the damaged file, so any other file in it must be
        // where the store set the damaged copy aside.
        Assert.Contains(Directory.GetFiles(_dir), f => f != path);
    }
}
