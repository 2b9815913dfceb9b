/*
 * Names each model dictation can use and the files it is made of. The light streaming model ships
 * in the install folder; the whisper models and the speed check's clip are fetched at run time,
 * each file pinned by size and SHA-256 once the release publishes them. A row without both pins is
 * not fetched, only used when already in place.
 */
namespace LorvoLix.Core.Dictation;

/// <summary>One file of a model, pinned by size and hash when it may be downloaded.</summary>
public sealed record DictationModelFile(string Name, long? Size = null, string? Sha256 = null)
{
    /// <summary>True when the file is pinned well enough to be downloaded and checked.</summary>
    public bool IsPinned => Size is > 0 && Sha256 is { Length: 64 };
}

/// <summary>A dictation model: its folder name, whether it ships with the app, and its files.</summary>
/// <param name="Id">The model's folder under the store.</param>
/// <param name="Bundled">Installed with the app, never downloaded or removed.</param>
public sealed record DictationModel(string Id, bool Bundled, IReadOnlyList<DictationModelFile> Files)
{
    /// <summary>The light streaming model, in the install folder.</summary>
    public static readonly DictationModel Zipformer = new("zipformer", true,
        [new("encoder.onnx"), new("decoder.onnx"), new("joiner.onnx"), new("tokens.txt")]);

    /// <summary>The middle whisper model, for the processor or the graphics card.</summary>
    public static readonly DictationModel WhisperMiddle = new("whisper-small", false, [new("ggml-small.bin")]);

    /// <summary>The large whisper model.</summary>
    public static readonly DictationModel WhisperLarge = new("whisper-large", false, [new("ggml-large-v3-turbo.bin")]);

    /// <summary>The benchmark clip the speed check times, removed once the check is done.</summary>
    public static readonly DictationModel SpeedProbe = new("speed-probe", false, [new("speed-probe.wav")]);

    /// <summary>True when every file is pinned, so the model can be fetched.</summary>
    public bool IsDownloadable => !Bundled && Files.Count > 0 && Files.All(f => f.IsPinned);
}
