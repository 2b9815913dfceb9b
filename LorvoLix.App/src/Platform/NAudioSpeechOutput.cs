/*
 * The sound card a read plays through, over NAudio's WASAPI player in shared mode. Open builds a
 * player on the default output for one mono float stream at the read's sample rate; Start hands it
 * the reader's render callback, which the player's own thread calls to fill each buffer. The
 * frames the callback fills are counted, so the reader knows how much it has handed over. A
 * device that fails or goes away raises Interrupted once with that count; TryRestart then opens
 * the default output again and counts from zero, and Abandon closes the player and raises the same
 * interruption itself. Players are always closed outside the lock, because closing waits for the
 * player's thread, which may be raising its stop event.
 */
using System.Runtime.InteropServices;
using LorvoLix.Core.Audio.Streaming;
using NAudio.Wave;

namespace LorvoLix.App.Platform;

/// <summary>The reader's speech output on the default sound device.</summary>
public sealed class NAudioSpeechOutput : ISpeechOutput
{
    /// <summary>The buffer asked of the device; the reader measures what is heard against it.</summary>
    private const int LatencyMilliseconds = 100;

    /// <summary>Guards the player and the flags; never held while a player is closed.</summary>
    private readonly object _gate = new();
    private readonly RenderSource _source;
    private WasapiPlayer? _player;
    private bool _started;
    private bool _paused;
    private bool _disposed;

    private NAudioSpeechOutput(int sampleRate)
    {
        _source = new RenderSource(sampleRate);
        // A machine without an output device throws here, before the read plans any audio.
        _player = OpenPlayer();
    }

    /// <summary>Opens the default output for mono speech at this sample rate.</summary>
    public static ISpeechOutput Open(int sampleRate) => new NAudioSpeechOutput(sampleRate);

    public long PlayedSamples => _source.Frames;

    public double LatencySeconds
    {
        get
        {
            lock (_gate)
                return (_player?.AverageLatency ?? TimeSpan.FromMilliseconds(LatencyMilliseconds)).TotalSeconds;
        }
    }

    public event Action<OutputInterruption>? Interrupted;

    public void Start(SpeechRenderCallback render)
    {
        _source.Render = render;
        lock (_gate)
        {
            _started = true;
            if (!_paused) _player?.Play();
        }
    }

    public void Pause()
    {
        lock (_gate)
        {
            _paused = true;
            _player?.Pause();
        }
    }

    public void Resume()
    {
        lock (_gate)
        {
            _paused = false;
            if (_started) _player?.Play();
        }
    }

    public bool TryRestart()
    {
        WasapiPlayer? old;
        lock (_gate)
        {
            if (_disposed) return false;
            old = _player;
            _player = null;
        }
        Close(old);

        WasapiPlayer fresh;
        try
        {
            fresh = OpenPlayer();
        }
        catch (Exception ex)
        {
            Diagnostics.Log("[audio] the sound card could not be opened again: " + ex.Message);
            return false;
        }

        lock (_gate)
        {
            if (!_disposed)
            {
                // The new device counts its own frames from zero, as the reader expects.
                _source.Reset();
                _player = fresh;
                if (_started && !_paused) fresh.Play();
                return true;
            }
        }
        Close(fresh);
        return false;
    }

    public void Abandon(Exception reason)
    {
        WasapiPlayer? old;
        long played;
        lock (_gate)
        {
            if (_disposed) return;
            old = _player;
            _player = null;
            played = _source.Frames;
        }
        // The player is taken out first, so closing it raises no interruption of its own.
        Close(old);
        Interrupted?.Invoke(new OutputInterruption(played, reason));
    }

    public void Dispose()
    {
        WasapiPlayer? old;
        lock (_gate)
        {
            _disposed = true;
            old = _player;
            _player = null;
        }
        _source.Render = null;
        Close(old);
    }

    private WasapiPlayer OpenPlayer()
    {
        var player = new WasapiPlayerBuilder()
            .WithSharedMode()
            .WithCategory(NAudio.CoreAudioApi.AudioStreamCategory.Speech)
            .WithLatency(LatencyMilliseconds)
            .Build();
        try
        {
            // Shared mode converts the mono stream to the device's own format and rate.
            player.Init(_source);
        }
        catch
        {
            player.Dispose();
            throw;
        }
        player.PlaybackStopped += (_, e) => OnStopped(player, e.Exception);
        return player;
    }

    /// <summary>
    /// A stop with an error from the current player is the device failing or going away. The
    /// reader is told on the thread pool, since it may close this very player in answer.
    /// </summary>
    private void OnStopped(WasapiPlayer player, Exception? error)
    {
        long played;
        lock (_gate)
        {
            if (error is null || _disposed || !ReferenceEquals(player, _player)) return;
            played = _source.Frames;
        }
        ThreadPool.QueueUserWorkItem(_ => Interrupted?.Invoke(new OutputInterruption(played, error)));
    }

    private static void Close(WasapiPlayer? player)
    {
        if (player is null) return;
        try { player.Dispose(); }
        catch (Exception ex) { Diagnostics.Log("[audio] closing the sound card: " + ex.Message); }
    }

    /// <summary>
    /// The stream the player pulls: mono 32-bit float frames from the reader's callback, with
    /// silence before the callback is set. Only frames the callback filled are counted.
    /// </summary>
    private sealed class RenderSource : IWaveProvider
    {
        private long _frames;

        public RenderSource(int sampleRate) =>
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sampleRate, 1);

        public WaveFormat WaveFormat { get; }

        public volatile SpeechRenderCallback? Render;

        public long Frames => Interlocked.Read(ref _frames);

        public void Reset() => Interlocked.Exchange(ref _frames, 0);

        public int Read(Span<byte> buffer)
        {
            // Whole frames only: four bytes each.
            var samples = MemoryMarshal.Cast<byte, float>(buffer);
            var render = Render;
            if (render is null)
            {
                samples.Clear();
            }
            else
            {
                render(samples);
                Interlocked.Add(ref _frames, samples.Length);
            }
            return samples.Length * sizeof(float);
        }
    }
}
