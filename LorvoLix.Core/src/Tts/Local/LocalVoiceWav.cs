/*
 * Writes float samples as a mono 16-bit PCM WAV file: a fixed 44-byte header, then each sample
 * clamped to [-1, 1] and scaled to a short.
 */
namespace LorvoLix.Core.Tts.Local;

/// <summary>
/// Writes the audition WAV.
///
/// <para><b>Why PCM16 and not float32.</b> 16-bit PCM carries 96 dB of
/// dynamic range (6.02 x bits + 1.76, full scale), far more than speech
/// needs: a read page's noise floor - headset hiss, a VAD transition - sits
/// far above it. 16 bits is also the format every mobile and desktop audio
/// stack expects. Revisit both encoding and sample rate only if the
/// listening check says so.</para>
/// </summary>
public static class LocalVoiceWav
{
    /// <summary>
    /// Writes single-channel signed-16-bit PCM with a canonical 44-byte RIFF
    /// header. <paramref name="pcm"/> is the model's own float32 in
    /// [-1, 1]; clamping before scaling keeps a model-side overshoot from
    /// wrapping around.
    /// </summary>
    public static void Write(string path, ReadOnlySpan<float> pcm, int sampleRate = LocalVoice.SampleRate)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sampleRate);

        var directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        const short channels = 1;
        const short bitsPerSample = 16;
        var blockAlign = (short)(channels * bitsPerSample / 8);
        // checked: a sample count whose byte length overflows int throws OverflowException rather
        // than writing a wrong size.
        var dataBytes = checked(pcm.Length * 2);

        using var writer = new BinaryWriter(File.Create(path));
        writer.Write("RIFF"u8);
        // RIFF size counts everything after this field: 36 header bytes plus the data. Example:
        // 44100 samples give 88200 data bytes and 88236 here.
        writer.Write(36 + dataBytes);
        writer.Write("WAVE"u8);
        writer.Write("fmt "u8);
        // Size of the fmt chunk for plain PCM.
        writer.Write(16);
        writer.Write((short)1);                            // PCM
        writer.Write(channels);
        writer.Write(sampleRate);
        // Example: at 44100 Hz with 2-byte blocks this is 88200 bytes per second.
        writer.Write(sampleRate * blockAlign);             // byte rate
        writer.Write(blockAlign);
        writer.Write(bitsPerSample);
        writer.Write("data"u8);
        writer.Write(dataBytes);

        foreach (var sample in pcm)
        {
            var clamped = Math.Clamp(sample, -1f, 1f);
            // Example: 0.5 scales to 16383.5 and rounds to even, 16384; -1 becomes -32767, so
            // -32768 is never written.
            writer.Write((short)Math.Round(clamped * short.MaxValue));
        }
    }
}
