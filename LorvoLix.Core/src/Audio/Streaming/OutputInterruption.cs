namespace LorvoLix.Core.Audio.Streaming;

/// <summary>
/// Where playback stopped, in samples played, and the error that stopped it.
/// </summary>
public readonly record struct OutputInterruption(long PlayedSamples, Exception Error);
