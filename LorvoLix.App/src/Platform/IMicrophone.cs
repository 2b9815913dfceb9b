/*
 * What dictation asks of a microphone: start delivering 16 kHz mono float batches to a callback,
 * stop once the last buffer is in, and let go of the device. MicrophoneRecorder is the device's
 * one; a caller that replaces the device passes its own through DictationController.Devices.
 */
namespace LorvoLix.App.Platform;

/// <summary>A microphone dictation records from.</summary>
internal interface IMicrophone : IDisposable
{
    /// <summary>
    /// Starts recording; each batch of samples goes to <paramref name="onSamples"/> on the
    /// recorder's own thread.
    /// </summary>
    /// <exception cref="MicrophoneUnavailableException">The device could not be opened.</exception>
    void Start(Action<float[]> onSamples);

    /// <summary>Stops recording; completes once the last batch has been handed over.</summary>
    Task StopAsync();
}
