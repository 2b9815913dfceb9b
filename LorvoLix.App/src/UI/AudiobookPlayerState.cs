/*
 * One snapshot of the audiobook player, as the scrubber and the transport read it: whether audio
 * is loaded, its length, where playback stands and where each chapter starts, all in seconds.
 */
namespace LorvoLix.App.UI;

/// <summary>Where an audiobook's playback stands, in seconds.</summary>
/// <param name="IsAvailable">False until the audio has opened, and after it failed to.</param>
/// <param name="ChapterStarts">Where each chapter begins, the first one included.</param>
internal sealed record AudiobookPlayerState(
    bool IsAvailable,
    double Duration,
    double Position,
    IReadOnlyList<double> ChapterStarts);
