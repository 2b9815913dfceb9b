/*
 * Reads the tour's and the setup's lines aloud. A line with a recorded clip in the app's
 * TourNarration folder (TourNarration.Clip finds it by the line's text) is decoded whole off the
 * UI thread and played through the host's speaker output; a line without one goes to the host's
 * fallback voice, when the host has one, and is otherwise left unread. Every Speak and Stop
 * raises a generation, so a clip still decoding for an older line never starts.
 */
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Audio.Streaming;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Tour;
using LorvoLix.Core.Tts;
using NAudio.Wave;

namespace LorvoLix.App.UI.Tour;

/// <summary>The recorded narrator, with a synthetic voice for what was never recorded.</summary>
public sealed class TourNarrator(TourHost host) : ITourNarrator, IDisposable
{
    private readonly object _gate = new();
    private ISpeechOutput? _output;
    private ITtsEngine? _fallback;
    private int _generation;
    private bool _disposed;

    public void Speak(string text)
    {
        Stop();
        if (_disposed || host.IsSnapshot || string.IsNullOrWhiteSpace(text)) return;
        int generation;
        lock (_gate) generation = _generation;

        if (TourNarration.Clip(text, host.AppDirectory) is { } clip && host.OpenOutput is { } open)
        {
            // Decoding a whole clip takes a moment; the window does not wait for it.
            _ = Task.Run(() => Play(clip, open, generation));
            return;
        }
        SpeakWithFallback(text);
    }

    public void Stop()
    {
        ISpeechOutput? output;
        lock (_gate)
        {
            _generation++;
            output = _output;
            _output = null;
        }
        // Closed outside the lock: closing waits for the output's own thread.
        output?.Dispose();
        _fallback?.Stop();
    }

    public void Dispose()
    {
        Stop();
        _disposed = true;
        (_fallback as IDisposable)?.Dispose();
        _fallback = null;
    }

    /// <summary>Decodes <paramref name="clip"/> to mono samples and plays them, unless a newer line came first.</summary>
    private void Play(string clip, Func<int, ISpeechOutput> open, int generation)
    {
        try
        {
            float[] samples;
            int rate;
            using (var reader = new Mp3FileReader(clip))
            {
                var source = reader.ToSampleProvider();
                if (source.WaveFormat.Channels == 2) source = source.ToMono();
                rate = source.WaveFormat.SampleRate;
                samples = ReadAll(source);
            }

            var output = open(rate);
            var position = 0;
            var ended = 0;
            lock (_gate)
            {
                if (generation != _generation || _disposed)
                {
                    output.Dispose();
                    return;
                }
                _output = output;
            }
            output.Start(buffer =>
            {
                // Runs on the output's thread: copies what is left and pads with silence.
                var count = Math.Min(buffer.Length, samples.Length - position);
                samples.AsSpan(position, count).CopyTo(buffer);
                buffer[count..].Clear();
                position += count;
                if (position >= samples.Length && Interlocked.Exchange(ref ended, 1) == 0)
                    ThreadPool.QueueUserWorkItem(_ => Release(output));
            });
        }
        catch (Exception ex)
        {
            Diagnostics.Log("[tour] could not play the narration clip: " + ex.Message);
        }
    }

    /// <summary>Closes an output whose clip has played out, if it is still the current one.</summary>
    private void Release(ISpeechOutput output)
    {
        lock (_gate)
        {
            if (!ReferenceEquals(_output, output)) return;
            _output = null;
        }
        // A short wait lets the device play the last buffer it was handed.
        Thread.Sleep(TimeSpan.FromSeconds(output.LatencySeconds + 0.1));
        output.Dispose();
    }

    private static float[] ReadAll(ISampleProvider source)
    {
        var all = new List<float>();
        var chunk = new float[source.WaveFormat.SampleRate];
        int read;
        while ((read = source.Read(chunk)) > 0)
            all.AddRange(chunk.AsSpan(0, read));
        return all.ToArray();
    }

    /// <summary>Reads a line no clip covers with the host's fallback voice, at the free voice's rate.</summary>
    private void SpeakWithFallback(string text)
    {
        try
        {
            if (host.CreateFallbackVoice is not { } create) return;
            var voice = _fallback ??= create();
            var spoken = TourNarration.SpokenForm(text);
            voice.Speak(ScriptSegmenter.Segment(spoken, null, null),
                host.Store.Settings.SpeechRateFor(TtsEngineKind.Edge));
        }
        catch (Exception ex)
        {
            Diagnostics.Log("[tour] the fallback voice could not read the line: " + ex.Message);
        }
    }
}
