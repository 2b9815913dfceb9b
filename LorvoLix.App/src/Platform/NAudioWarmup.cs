/*
 * Wakes the sound device as a read begins. Start opens a WASAPI stream on the default output that
 * plays silence, so a device that sleeps between sounds (many USB and Bluetooth ones do) is awake
 * when the speech arrives and its first syllable is not lost; Stop closes it. A second Start while
 * one runs changes nothing, and a device that cannot be opened is only logged.
 */
using LorvoLix.Core.Abstractions;
using NAudio.Wave;

namespace LorvoLix.App.Platform;

/// <summary>Keeps the default output playing silence for the length of a read.</summary>
public sealed class NAudioWarmup : IAudioWarmup
{
    private readonly object _gate = new();
    private WasapiPlayer? _player;

    public void Start()
    {
        lock (_gate)
        {
            if (_player is not null) return;
            WasapiPlayer? player = null;
            try
            {
                player = new WasapiPlayerBuilder().WithSharedMode().Build();
                player.Init(new SilenceProvider(WaveFormat.CreateIeeeFloatWaveFormat(48000, 1)));
                player.Play();
                _player = player;
            }
            catch (Exception ex)
            {
                player?.Dispose();
                Diagnostics.Log("[audio] the sound card could not be woken: " + ex.Message);
            }
        }
    }

    public void Stop()
    {
        WasapiPlayer? player;
        lock (_gate)
        {
            player = _player;
            _player = null;
        }
        if (player is null) return;
        // Closed outside the lock: closing waits for the player's thread.
        try { player.Dispose(); }
        catch (Exception ex) { Diagnostics.Log("[audio] closing the warm-up stream: " + ex.Message); }
    }
}
