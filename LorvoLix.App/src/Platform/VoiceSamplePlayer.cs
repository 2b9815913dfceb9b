/*
 * Plays one cached voice sample at a time. Play stops any earlier sample, loads the file into
 * memory and builds a media source and a player. It publishes all three under _gate and only then
 * starts playback. Stop takes them back under the same lock and disposes them outside it, and the
 * MediaEnded handler reads that shared state to ignore players that are no longer current.
 */
using System.IO;
using LorvoLix.Core.Tts.Cloud;
using UwpMedia = global::Windows.Media.Core.MediaSource;
using WinRtStreamExtensions = global::System.IO.WindowsRuntimeStreamExtensions;
using WMedia = global::Windows.Media.Playback;

namespace LorvoLix.App.Platform;

/// <summary>
/// Plays one cached voice sample.
///
/// <para>The sample bytes are handed to the WinRT <c>MediaPlayer</c> through
/// <c>CreateFromStream</c>, with <c>audio/mpeg</c> as the content type. The
/// rate is applied at playback, so one cached file serves every speed.</para>
/// </summary>
internal sealed class VoiceSamplePlayer
{
    /// <summary>
    /// Guards the three fields below, which are always set and cleared together.
    /// </summary>
    private readonly object _gate = new();
    private WMedia.MediaPlayer? _player;
    private UwpMedia? _source;
    private MemoryStream? _stream;

    /// <summary>Raised once when the sample runs out on its own; never on Stop.</summary>
    public Action? Ended { get; set; }

    /// <summary>False when the cache holds no sample for the voice.</summary>
    public bool Play(string voiceId, float rate)
    {
        Stop();
        var path = VoiceSampleLibrary.SampleFile(voiceId);
        if (path is null)
            return false;

        MemoryStream stream;
        UwpMedia source;
        WMedia.MediaPlayer player;
        try
        {
            // An in-memory copy keeps the player independent of later writes
            // to the cached file.
            stream = new MemoryStream(File.ReadAllBytes(path), writable: false);
            source = UwpMedia.CreateFromStream(
                WinRtStreamExtensions.AsRandomAccessStream(stream), "audio/mpeg");
            player = new WMedia.MediaPlayer { Source = source, AutoPlay = false };
            player.PlaybackSession.PlaybackRate =
                CloudPlaybackRate.Multiplier(rate);
            player.MediaEnded += (sender, _) =>
            {
                // The comparison drops the event from a player that Stop or a later Play has
                // already replaced, which is how Ended stays silent after Stop.
                lock (_gate) if (sender != _player) return;
                Ended?.Invoke();
            };
            // The fields are published before Play, so an immediate MediaEnded finds its own
            // player current.
            lock (_gate)
            {
                _stream = stream;
                _source = source;
                _player = player;
            }
            player.Play();
            return true;
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"[voice-sample] could not play {voiceId}: {ex}");
            // Clears and disposes whatever was already published under the lock.
            Stop();
            return false;
        }
    }

    public void Stop()
    {
        WMedia.MediaPlayer? player;
        UwpMedia? source;
        MemoryStream? stream;
        // Swapping the fields out under the lock means concurrent Stop calls never dispose the
        // same objects twice.
        lock (_gate)
        {
            player = _player;
            source = _source;
            stream = _stream;
            _player = null;
            _source = null;
            _stream = null;
        }
        if (player is not null)
        {
            // Pause failures are ignored so disposal still happens: the player first, then the
            // source, then the backing stream.
            try { player.Pause(); } catch { }
            player.Dispose();
        }
        source?.Dispose();
        stream?.Dispose();
    }
}
