namespace LorvoLix.Core.Audio;

/// <summary>One rendered chunk: its MP3 and the post-render server balance
/// (<c>null</c> when the server did not say one).</summary>
public sealed record ExportAudioChunk(byte[] Audio, decimal? Balance);
