using LorvoLix.Core.Models;

namespace LorvoLix.Core.Tts.Cloud;

/// <summary>A word's UTF-16 range, and the audio second it starts at.</summary>
public readonly record struct WordTiming(TextRange Range, double AudioTime);
