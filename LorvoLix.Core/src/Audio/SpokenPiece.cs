/*
 * Inputs to the exporter: a window of heard MP3 bytes with its playback rate, or speech runs to
 * render again on the device.
 */
namespace LorvoLix.Core.Audio;

using LorvoLix.Core.Models;

/// <summary>
/// One piece of an audio export: a window of MP3 audio that was heard at a given
/// playback rate, or runs of text rendered again on the device.
/// </summary>
public abstract record SpokenPiece;

/// <summary>
/// A negative StartSeconds reads from zero, and a null EndSeconds reads to the end of the MP3.
/// </summary>
public sealed record HeardMp3(
    byte[] Mp3,
    float PlaybackRate,
    double StartSeconds,
    double? EndSeconds) : SpokenPiece;

/// <param name="Rate">Speech rate passed to the on-device renderer.</param>
public sealed record SpokenOnDevice(
    IReadOnlyList<SpeechRun> Runs,
    float Rate) : SpokenPiece;
