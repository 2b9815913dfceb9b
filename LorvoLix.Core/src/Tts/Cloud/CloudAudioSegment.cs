using System.Collections.Generic;

namespace LorvoLix.Core.Tts.Cloud;

/// <summary>
/// One segment of premium audio with the word ranges it speaks.
/// </summary>
public sealed record CloudAudioSegment(byte[] Audio, IReadOnlyList<LorvoLix.Core.Models.TextRange> Words);
