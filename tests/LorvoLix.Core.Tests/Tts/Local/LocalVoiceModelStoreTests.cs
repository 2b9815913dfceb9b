/*
 * The local voice's model store: only bytes that match the pinned manifest, in size and in
 * SHA-256, make the voice ready, and the verdict belongs to the manifest that earned it.
 */
using System.Security.Cryptography;
using LorvoLix.Core.Tts.Local;

namespace LorvoLix.Core.Tests.Tts.Local;

/// <summary>
/// Each test writes vocoder.onnx into a models folder under a fresh temporary directory. It builds
/// a store whose manifest lists that file with the size and SHA-256 of the Model text, so the
/// content put on disk decides whether verification passes. Stores built later in a test share the
/// same folder and state file, which lets them see the verdict an earlier store left.
/// </summary>
public sealed class LocalVoiceModelStoreTests : IDisposable
{
    const string Model = "a model file";

    readonly string _dir = Directory.CreateTempSubdirectory("lorvolix-store").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    string Models => Path.Combine(_dir, "models");

    LocalVoiceModelStore Store(string version = "1")
    {
        // Model.Length serves as the byte size only because the text is ASCII, which UTF-8 stores
        // as one byte per character.
        var sha = Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(Model)));
        var manifest = LocalVoiceManifest.Parse(
            $$"""{"version":"{{version}}","files":[{"path":"vocoder.onnx","size":{{Model.Length}},"sha256":"{{sha}}"}]}""");
        return new LocalVoiceModelStore(new LocalVoicePaths(Models, Path.Combine(_dir, "state.json"), false), manifest);
    }

    void PutOnDisk(string content)
    {
        Directory.CreateDirectory(Models);
        File.WriteAllText(Path.Combine(Models, "vocoder.onnx"), content);
    }

    /// <summary>
    /// "a model File" has the same length as Model, so only the hash can reject it; the trailing
    /// "!" in the other case changes the size as well.
    /// </summary>
    [Theory]
    [InlineData(Model, true)]
    [InlineData(Model + "!", false)]
    [InlineData("a model File", false)]
    public async Task OnlyAFileMatchingTheManifestMakesTheVoiceReady(string onDisk, bool ready)
    {
        PutOnDisk(onDisk);
        var store = Store();

        Assert.Equal(ready, await store.EnsureAsync());
        Assert.Equal(ready, store.IsReady);
        Assert.Equal(ready, File.Exists(Path.Combine(Models, LocalVoiceModelStore.VerifiedMarker)));
    }

    [Fact]
    public async Task AVerdictHoldsOnlyForTheManifestThatEarnedItAndUntilItIsDoubted()
    {
        PutOnDisk(Model);
        var store = Store();
        Assert.True(await store.EnsureAsync());

        Assert.False(Store(version: "2").IsReady);

        store.MarkSuspect();
        Assert.False(Store().IsReady);
    }
}
