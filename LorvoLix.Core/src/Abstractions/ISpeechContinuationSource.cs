/*
 * Lets an engine that fails after its audio began say where to go on from, so the reader can
 * finish the read with another voice instead of starting it over.
 */
namespace LorvoLix.Core.Abstractions;

/// <summary>
/// An engine that can fail part-way through a read and name the place to continue from.
/// </summary>
public interface ISpeechContinuationSource
{
    /// <summary>
    /// Raised with the global text offset to resume at and the failure's message, once the audio
    /// that did arrive has been heard.
    /// </summary>
    Action<int, string>? OnFailedAfterStart { get; set; }
}
