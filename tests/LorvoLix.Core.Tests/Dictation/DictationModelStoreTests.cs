/*
 * Fetching a dictation model: a pinned model comes down from the models' address and is ready; a
 * file that does not match its SHA-256 is refused and not left behind.
 */
using System.Security.Cryptography;
using LorvoLix.Core.Dictation;

namespace LorvoLix.Core.Tests.Dictation;

public sealed class DictationModelStoreTests : IDisposable
{
    readonly string _dir = Directory.CreateTempSubdirectory("lorvolix-models").FullName;
    /// <summary>
    /// Random bytes, static so both rows download the same content; the right hash is computed from
    /// them.
    /// </summary>
    static readonly byte[] Bytes = RandomNumberGenerator.GetBytes(50_000);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public async Task APinnedModelIsFetchedAndCheckedAgainstItsHash(bool rightHash)
    {
        string? asked = null;
        using var server = new LoopbackServer(async context =>
        {
            asked = context.Request.Url!.AbsolutePath;
            context.Response.ContentLength64 = Bytes.Length;
            await context.Response.OutputStream.WriteAsync(Bytes);
        });
        // For the wrong-hash row the expected SHA-256 is that of a one-byte array, so the download
        // cannot match it.
        var sha = Convert.ToHexString(SHA256.HashData(rightHash ? Bytes : [1]));
        var model = new DictationModel("whisper-test", false, [new DictationModelFile("ggml.bin", Bytes.Length, sha)]);
        // The same temporary folder serves as both directories; the last argument is the base
        // address that the model files are fetched from.
        var store = new DictationModelStore(_dir, _dir, server.BaseUrl);

        if (rightHash) Assert.True(await store.EnsureAsync(model, null));
        else await Assert.ThrowsAsync<InvalidDataException>(() => store.EnsureAsync(model, null));

        // The download address is the model's name followed by the file's name.
        Assert.Equal("/whisper-test/ggml.bin", asked);
        Assert.Equal(rightHash, store.IsReady(model));
        // After a mismatch the file is not left in the model's folder, and the model does not
        // count as ready.
        Assert.Equal(rightHash, File.Exists(Path.Combine(store.Folder(model), "ggml.bin")));
    }
}
