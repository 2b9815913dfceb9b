/*
 * Captures 16-bit mono PCM at 16 kHz and hands each buffer to a callback as floats. Start checks
 * for a device, builds and starts the recorder, and only then keeps it in _wave. StopAsync takes
 * the recorder back, asks it to stop and disposes it after the stop event or half a second,
 * whichever comes first. Every failure to open becomes a MicrophoneUnavailableException, with
 * NoDevice set only when there is no device at all.
 */
using NAudio.Wave;

namespace LorvoLix.App.Platform;

/// <summary>
/// Records 16 kHz mono float samples for speech recognition. Delivers buffers on NAudio's
/// background thread; the recogniser marshals onto its own thread.
/// </summary>
internal sealed class MicrophoneRecorder : IMicrophone
{
    private WaveInEvent? _wave;

    /// <summary>
    /// Whether the device is there to record from, checked without creating one.
    ///
    /// An enumeration that throws is answered yes rather than no: saying a machine has no
    /// microphone when it has one would remove the feature from somebody who needs it.
    /// </summary>
    public static bool HasCaptureDevice
    {
        get
        {
            try { return WaveInEvent.DeviceCount > 0; }
            catch (Exception) { return true; }
        }
    }

    public void Start(Action<float[]> onSamples)
    {
        // Throws rather than failing silently, because dictation is otherwise attached to a
        // microphone that does not exist and records nothing with no indication why. Checked
        // before anything is constructed.
        int devices;
        try { devices = WaveInEvent.DeviceCount; }
        catch (Exception ex) { throw new MicrophoneUnavailableException(ex.Message); }
        if (devices == 0)
            throw new MicrophoneUnavailableException("no capture device", noDevice: true);

        WaveInEvent? wave;
        try
        {
            // Each buffer holds 100 ms: at 16,000 samples a second and two bytes a sample, a full
            // buffer is 3,200 bytes, which the handler turns into 1,600 floats.
            wave = new WaveInEvent
            {
                WaveFormat = new WaveFormat(16000, 16, 1),
                BufferMilliseconds = 100,
                NumberOfBuffers = 3,
            };
        }
        catch (Exception ex) { throw new MicrophoneUnavailableException(ex.Message); }

        wave.DataAvailable += (_, e) =>
        {
            // Two bytes per sample, so an odd trailing byte is dropped by the division. Dividing
            // by 32,768 maps -32,768 to -1 and 32,767 to just under 1. The callback runs on
            // NAudio's thread once per filled buffer.
            var count = e.BytesRecorded / 2;
            if (count == 0) return;
            var samples = new float[count];
            for (var i = 0; i < count; i++)
                samples[i] = BitConverter.ToInt16(e.Buffer, i * 2) / 32768f;
            onSamples(samples);
        };

        try
        {
            wave.StartRecording();
        }
        catch (Exception ex)
        {
            // The recorder never reaches _wave, so it is released here, and a failing dispose must
            // not replace the start error being reported.
            try { wave.Dispose(); } catch (Exception) { }
            throw new MicrophoneUnavailableException(ex.Message);
        }
        _wave = wave;
    }

    /// <summary>
    /// Bounded rather than awaited to completion, because <c>StopRecording</c> returns before
    /// recording has actually finished, and a driver asked to stop while the last buffer is still
    /// in flight can also never fire the event at all.
    ///
    /// The recorder is disposed afterwards rather than dropped, so the driver's callbacks do not
    /// stay live until the collector gets around to it.
    /// </summary>
    private static readonly TimeSpan StopPatience = TimeSpan.FromMilliseconds(500);

    public Task StopAsync()
    {
        // Clearing the field first makes a second call, or Dispose after StopAsync, return at
        // once.
        var wave = _wave;
        _wave = null;
        if (wave is null)
            return Task.CompletedTask;

        // Continuations run asynchronously so awaiting code does not run inside NAudio's stop
        // handler. The handler is attached before StopRecording so an event raised during that
        // call is not missed, and a throwing StopRecording ends the wait at once.
        var stopped = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        wave.RecordingStopped += (_, _) => stopped.TrySetResult();
        try { wave.StopRecording(); }
        catch (Exception) { stopped.TrySetResult(); }

        return StopThenDispose();

        async Task StopThenDispose()
        {
            await Task.WhenAny(stopped.Task, Task.Delay(StopPatience)).ConfigureAwait(false);
            try { wave.Dispose(); } catch (Exception) { }
        }
    }

    /// <summary>
    /// Does not wait: the device is disposed in the background up to half a second later.
    /// </summary>
    public void Dispose() => _ = StopAsync();
}

/// <summary>The microphone could not be opened.</summary>
internal sealed class MicrophoneUnavailableException : Exception
{
    public MicrophoneUnavailableException(string message, bool noDevice = false) : base(message)
        => NoDevice = noDevice;

    /// <summary>
    /// Whether there is nothing to record from: no capture device at all, which is an answer
    /// rather than a failure of one.
    /// </summary>
    public bool NoDevice { get; }
}
