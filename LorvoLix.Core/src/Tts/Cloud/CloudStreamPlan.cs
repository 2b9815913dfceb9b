/*
 * Describes a read for StreamingCloudEngine: the pieces in order, each with the words it covers and
 * an opener that sends its request only when the download reaches it, plus how much audio to hold
 * before playback starts and the sample rate the output is opened at. CloudPieceAudio is what an
 * opened piece hands back: MP3 chunks, or PCM blocks from a voice on this machine.
 */
using LorvoLix.Core.Audio.Streaming;
using LorvoLix.Core.Models;

namespace LorvoLix.Core.Tts.Cloud;

/// <summary>
/// One read, planned: its pieces, the start buffer at normal speed in seconds, and the output's
/// sample rate.
/// </summary>
public sealed record CloudStreamPlan(
    IReadOnlyList<CloudStreamPiece> Pieces, double StartBufferAtNormalSpeed, int SampleRate);

/// <summary>
/// One request of a read: the source ranges of its words, its size, where it starts in the source
/// text, and the opener that fetches its audio.
/// </summary>
public sealed record CloudStreamPiece(
    IReadOnlyList<TextRange> Words,
    int CharacterCount,
    int SourceStart,
    Func<CancellationToken, Task<CloudPieceAudio>> Open);

/// <summary>
/// The audio of one opened piece.
/// </summary>
/// <param name="Chunks">MP3 bytes as they arrive; empty when the piece is PCM.</param>
/// <param name="StartBufferAtNormalSpeed">A start buffer replacing the plan's for the rest of the
/// read, or null to keep it.</param>
/// <param name="ReportedWordTimings">The word timings the service reported so far, or null when it
/// reports none and they are estimated.</param>
/// <param name="Pcm">Decoded audio, when the piece was made on this machine.</param>
public sealed record CloudPieceAudio(
    IAsyncEnumerable<byte[]> Chunks,
    double? StartBufferAtNormalSpeed,
    Func<IReadOnlyList<WordTiming>>? ReportedWordTimings = null,
    IAsyncEnumerable<PcmBlock>? Pcm = null)
{
    /// <summary>A piece whose audio is already decoded.</summary>
    public static CloudPieceAudio FromPcm(IAsyncEnumerable<PcmBlock> pcm, double? startBufferAtNormalSpeed) =>
        new(AsyncEnumerable.Empty<byte[]>(), startBufferAtNormalSpeed, null, pcm);
}
