/*
 * One word boundary the online voice reports beside its audio: the word as spoken and when it
 * starts and how long it lasts, in seconds from the start of that request's audio.
 */
namespace LorvoLix.Core.Tts.Edge;

/// <summary>A word the service reported, with its place in the request's audio.</summary>
public sealed record EdgeWordBoundary(string Text, double OffsetSeconds, double DurationSeconds);
