namespace LorvoLix.Core.Tts.Local;

/// <summary>
/// One bundled model file: its path, size and SHA-256 digest.
/// </summary>
public sealed record LocalVoiceModelFile(string Path, long Size, string Sha256);
