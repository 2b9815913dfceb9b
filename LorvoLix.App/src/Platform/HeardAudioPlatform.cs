/*
 * What saving heard audio needs from Windows. The system voice renders its runs again, with the
 * same voice and rate choices as when they were heard, into 16-bit mono PCM in memory. MP3 is
 * written by the Media Foundation encoder from the joined WAV, reading it through a source that
 * reports how far it got and stops when the save is cancelled. A heard MP3 is decoded by Media
 * Foundation and brought to mono at the export's sample rate. EncoderAvailable asks once whether
 * this Windows has an MP3 encoder at all.
 */
using System.Speech.AudioFormat;
using System.Speech.Synthesis;
using LorvoLix.Core.Audio;
using LorvoLix.Core.Models;
using NAudio.MediaFoundation;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace LorvoLix.App.Platform;

/// <summary>The on-device voice, the MP3 encoder and the MP3 decoder of Windows.</summary>
public sealed class HeardAudioPlatform : IHeardAudioPlatform
{
    private static readonly Lazy<bool> Encoder = new(ProbeEncoder);

    /// <summary>Whether Media Foundation offers an MP3 encoder here (it does from Windows 8).</summary>
    public static bool EncoderAvailable => Encoder.Value;

    public IPcmReader RenderOnDevice(IReadOnlyList<SpeechRun> runs, float rate, int sampleRate, CancellationToken ct)
    {
        var pcm = new MemoryStream();
        using (var synthesizer = new SpeechSynthesizer())
        {
            synthesizer.SetOutputToAudioStream(pcm,
                new SpeechAudioFormatInfo(sampleRate, AudioBitsPerSample.Sixteen, AudioChannel.Mono));
            foreach (var run in runs)
            {
                ct.ThrowIfCancellationRequested();
                if (string.IsNullOrWhiteSpace(run.Text)) continue;
                SapiTtsEngine.Prepare(synthesizer, run, rate);
                synthesizer.Speak(run.Text);
            }
            synthesizer.SetOutputToNull();
        }
        pcm.Position = 0;
        return new Pcm16Reader(pcm);
    }

    public void EncodeMp3(string wavPath, string mp3Path, int bitrate, IProgress<double>? progress, CancellationToken ct)
    {
        MediaFoundationApi.Startup();
        using var wav = new WaveFileReader(wavPath);
        MediaFoundationEncoder.EncodeToMp3(new ReportingSource(wav, progress, ct), mp3Path, bitrate);
        ct.ThrowIfCancellationRequested();
    }

    public IPcmReader OpenMp3(byte[] mp3, int sampleRate)
    {
        MediaFoundationApi.Startup();
        var reader = new StreamMediaFoundationReader(new MemoryStream(mp3, writable: false));
        try
        {
            ISampleProvider samples = reader.ToSampleProvider();
            if (samples.WaveFormat.Channels == 2) samples = samples.ToMono();
            if (samples.WaveFormat.SampleRate != sampleRate)
                samples = new WdlResamplingSampleProvider(samples, sampleRate);
            return new SampleReader(samples, reader);
        }
        catch
        {
            reader.Dispose();
            throw;
        }
    }

    private static bool ProbeEncoder()
    {
        try
        {
            MediaFoundationApi.Startup();
            return MediaFoundationEncoder.GetOutputMediaTypes(AudioSubtypes.MFAudioFormat_MP3).Length > 0;
        }
        catch (Exception ex)
        {
            Diagnostics.Log("[audio] no MP3 encoder: " + ex.Message);
            return false;
        }
    }

    /// <summary>Raw 16-bit mono PCM read out as floats.</summary>
    private sealed class Pcm16Reader(MemoryStream pcm) : IPcmReader
    {
        public int Read(Span<float> buffer)
        {
            var bytes = new byte[buffer.Length * 2];
            var read = pcm.Read(bytes, 0, bytes.Length) / 2;
            for (var i = 0; i < read; i++)
                buffer[i] = BitConverter.ToInt16(bytes, i * 2) / 32768f;
            return read;
        }

        public void Dispose() => pcm.Dispose();
    }

    /// <summary>A decoded MP3 read as mono floats; disposing closes the decoder.</summary>
    private sealed class SampleReader(ISampleProvider samples, IDisposable decoder) : IPcmReader
    {
        public int Read(Span<float> buffer) => samples.Read(buffer);

        public void Dispose() => decoder.Dispose();
    }

    /// <summary>The WAV as the encoder reads it, reporting the share read and stopping on cancel.</summary>
    private sealed class ReportingSource(WaveFileReader wav, IProgress<double>? progress, CancellationToken ct) : IWaveProvider
    {
        public WaveFormat WaveFormat => wav.WaveFormat;

        public int Read(Span<byte> buffer)
        {
            ct.ThrowIfCancellationRequested();
            var read = wav.Read(buffer);
            if (wav.Length > 0) progress?.Report((double)wav.Position / wav.Length);
            return read;
        }
    }
}
