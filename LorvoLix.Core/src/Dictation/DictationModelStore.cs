/*
 * Keeps the dictation models on the disk. A bundled model is read from the install folder; every
 * other model lives in its own folder under the data folder and is fetched file by file from the
 * models' address through the resumable downloader, each file checked against its SHA-256 before
 * it counts. EnsureAsync runs one fetch at a time; IsReady only looks at the disk.
 */
using System.Security.Cryptography;
using LorvoLix.Core.Updates;

namespace LorvoLix.Core.Dictation;

/// <summary>Where the dictation models are, and fetching the ones that are not shipped.</summary>
/// <param name="appDirectory">The install folder; bundled models are under its Dictation folder.</param>
/// <param name="modelsDirectory">Where downloaded models go; null is the data folder's.</param>
/// <param name="baseUrl">Where models are fetched from; null is <see cref="BaseUrl"/>.</param>
/// <param name="log">Log sink.</param>
public sealed class DictationModelStore(
    string appDirectory, string? modelsDirectory = null, Uri? baseUrl = null, Action<string>? log = null)
{
    /// <summary>Where the release publishes the models, one folder per model id.</summary>
    public static Uri BaseUrl { get; set; } = new($"https://{UpdateEndpoints.DefaultHost}/windows/dictation/");

    /// <summary>Where downloaded models go when no folder is given.</summary>
    public static string DefaultDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorvoLix", "dictation");

    private readonly string _modelsDirectory = modelsDirectory ?? DefaultDirectory;
    private readonly Uri _baseUrl = baseUrl ?? BaseUrl;
    private readonly Action<string> _log = log ?? (_ => { });
    private readonly SemaphoreSlim _fetching = new(1, 1);
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromMinutes(30) };

    /// <summary>The folder that holds <paramref name="model"/>'s files.</summary>
    public string Folder(DictationModel model) =>
        Path.Combine(model.Bundled ? Path.Combine(appDirectory, "Dictation") : _modelsDirectory, model.Id);

    /// <summary>True when every file of the model is in its folder, at its pinned size where it has one.</summary>
    public bool IsReady(DictationModel model) =>
        model.Files.Count > 0 && model.Files.All(file =>
        {
            var path = Path.Combine(Folder(model), file.Name);
            return File.Exists(path) && (file.Size is not { } size || new FileInfo(path).Length == size);
        });

    /// <summary>
    /// Makes the model ready, fetching its files when it can be downloaded. True once ready; false
    /// when it is not and cannot be fetched (bundled, or not pinned).
    /// </summary>
    /// <exception cref="HttpRequestException">A response that is not a success.</exception>
    /// <exception cref="InvalidDataException">A file that does not match its SHA-256.</exception>
    public async Task<bool> EnsureAsync(DictationModel model, IProgress<double>? progress, CancellationToken ct = default)
    {
        if (IsReady(model)) return true;
        if (!model.IsDownloadable) return false;
        await _fetching.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            if (IsReady(model)) return true;
            var folder = Folder(model);
            Directory.CreateDirectory(folder);
            var downloader = new ResumableDownloader(_http, _log, "dictation");
            foreach (var file in model.Files)
            {
                var target = Path.Combine(folder, file.Name);
                if (File.Exists(target) && new FileInfo(target).Length == file.Size && await HashMatchesAsync(target, file, ct).ConfigureAwait(false))
                    continue;
                var source = new ResumableFile(new Uri(_baseUrl, $"{model.Id}/{file.Name}"), file.Size!.Value,
                    $"{model.Id}|{file.Name}|{file.Size}|{file.Sha256}");
                await downloader.DownloadAsync(source, target, progress, ct).ConfigureAwait(false);
                if (!await HashMatchesAsync(target, file, ct).ConfigureAwait(false))
                {
                    ResumableDownloader.Discard(target);
                    throw new InvalidDataException($"{model.Id}/{file.Name} does not match its SHA-256");
                }
            }
            _log($"[dictation] {model.Id} is ready");
            return IsReady(model);
        }
        finally
        {
            _fetching.Release();
        }
    }

    /// <summary>Deletes a downloaded model's folder; a bundled model is never removed.</summary>
    public void Remove(DictationModel model)
    {
        if (model.Bundled) return;
        try
        {
            var folder = Folder(model);
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _log($"[dictation] could not remove {model.Id}: {ex.Message}");
        }
    }

    private static async Task<bool> HashMatchesAsync(string path, DictationModelFile file, CancellationToken ct)
    {
        await using var stream = File.OpenRead(path);
        var digest = await SHA256.HashDataAsync(stream, ct).ConfigureAwait(false);
        return Convert.ToHexString(digest).Equals(file.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
