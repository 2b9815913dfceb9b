/*
 * Export checks the pieces and the destination and picks one sample rate for all of them. Join
 * then writes every piece, in order, into a WavSink backed by a temporary file. Heard MP3 windows
 * go through the platform's decoder, and also through a TimeStretchRun when they were played
 * faster or slower; on-device pieces are rendered straight into the sink. Disposing the sink
 * finalises the WAV header. The platform then encodes the WAV to a hidden partial file beside the
 * destination, which is moved over the destination last. Both temporary files are deleted whatever
 * the outcome.
 */
namespace LorvoLix.Core.Audio;

using System.Buffers.Binary;
using LorvoLix.Core.Models;

/// <summary>
/// Joins rendered speech into one downloadable file.
/// </summary>
/// <remarks>
/// The join is streamed through a temporary WAV file, so memory stays bounded by a
/// fixed copy buffer rather than growing with the length of the book: heard MP3
/// pieces are decoded and copied in, pieces played at a non-1.0x rate are
/// time-stretched run by run, on-device pieces are rendered straight into the file.
/// The WAV is then encoded to MP3 next to the destination and moved into place.
/// </remarks>
public static class SpokenAudioExporter
{
    /// <summary>
    /// Size, in samples, of the one decode buffer that Join reuses for every piece.
    /// </summary>
    private const int ChunkSamples = 8192;
    /// <summary>
    /// Share of overall progress given to the join; the encode reports within the remaining 0.1.
    /// </summary>
    private const double JoinShare = 0.9;

    private static readonly int[] EncoderRates = [48000, 44100, 32000, 24000, 22050, 16000];

    public static AudioExportResult Export(
        IReadOnlyList<SpokenPiece> pieces,
        IHeardAudioPlatform platform,
        string destinationPath,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        ArgumentException.ThrowIfNullOrEmpty(destinationPath);
        if (pieces.Count == 0) throw AudioExportException.NothingHeard();

        var destination = AudioExportFormats.NormalizeExtension(
            Path.GetFullPath(destinationPath),
            AudioExportFormat.Mp3);
        var directory = Path.GetDirectoryName(destination);
        if (directory is null)
            throw AudioExportException.NotWritable(destination, new IOException("the destination has no folder"));

        var sampleRate = SampleRateFor(pieces);
        // The temp holds the join before the encoder reads it; the partial sits in the
        // destination folder so the final step renames within one volume.
        var temp = Path.Combine(Path.GetTempPath(), $"lorvolix-reading-{Guid.NewGuid():N}.wav");
        var partial = Path.Combine(directory, $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.partial.mp3");
        try
        {
            // The sink is disposed before encoding, so its header holds the final data size when
            // the encoder opens the file. The using block also disposes it when the join throws.
            using (var sink = new WavSink(temp, sampleRate))
            {
                Join(pieces, platform, sink, sampleRate, progress, ct);
                // Zero samples means every window was empty or every reader returned nothing, and
                // the export stops before trying to encode.
                if (sink.Samples == 0) throw AudioExportException.ProducedNoAudio();
            }

            ct.ThrowIfCancellationRequested();
            long byteCount;
            try
            {
                // Encoder progress from 0 to 1 maps onto 0.9 to 1.0 of the whole export.
                var encode = progress is null ? null : new Share(progress, JoinShare, 1 - JoinShare);
                platform.EncodeMp3(temp, partial, BitrateFor(sampleRate), encode, ct);
                ct.ThrowIfCancellationRequested();

                byteCount = new FileInfo(partial).Length;
                // An empty encoded file is reported as a failure instead of being moved over the
                // destination.
                if (byteCount == 0) throw AudioExportException.ProducedNoAudio();
                // Because the partial is in the same folder, one move replaces any existing file
                // at the destination.
                File.Move(partial, destination, overwrite: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException)
            {
                // I/O, access and unsupported-path errors from encoding, sizing or moving all
                // surface as one not-writable error that names the destination.
                throw AudioExportException.NotWritable(destination, ex);
            }

            progress?.Report(1);
            return new AudioExportResult(destination, AudioExportFormat.Mp3, byteCount);
        }
        finally
        {
            // After a successful move, the partial no longer exists and its delete does nothing.
            // After a failure, both files are removed.
            TryDelete(temp);
            TryDelete(partial);
        }
    }

    /// <summary>
    /// Encoder sample rate for the pieces: the highest rate among the heard MP3s,
    /// rounded down to a rate the encoder supports (24 kHz when there is none).
    /// </summary>
    public static int SampleRateFor(IReadOnlyList<SpokenPiece> pieces)
    {
        var source = pieces.OfType<HeardMp3>()
            .Select(p => Mp3Duration.SampleRate(p.Mp3))
            .DefaultIfEmpty(0)
            .Max();
        // With no heard MP3, or none that has a readable frame, the rate falls back to 24 kHz.
        if (source <= 0) return 24000;

        // EncoderRates runs from high to low, so the first rate not above the source is chosen.
        // Example: sources at 44100 and 22050 give a maximum of 44100, which is kept; a source of
        // 40000 becomes 32000; 11025 matches no rate, so the last one, 16000, is returned.
        foreach (var rate in EncoderRates)
        {
            if (source >= rate) return rate;
        }

        return EncoderRates[^1];
    }

    /// <summary>
    /// Example: 44100 or 48000 Hz encode at 96000, while 24000 Hz and below encode at 48000.
    /// </summary>
    public static int BitrateFor(int sampleRate) => sampleRate > 24000 ? 96000 : 48000;

    /// <summary>
    /// Writes the pieces one after another into the sink. Heard MP3s are cut to their
    /// window; consecutive pieces at the same non-1.0x rate share one time-stretch run,
    /// which ends at a rate change, at a 1.0x piece or at an on-device piece. Only one
    /// piece is decoded at a time through a fixed-size copy buffer.
    /// </summary>
    private static void Join(
        IReadOnlyList<SpokenPiece> pieces,
        IHeardAudioPlatform platform,
        WavSink sink,
        int sampleRate,
        IProgress<double>? progress,
        CancellationToken ct)
    {
        // The time-stretch run shared by consecutive heard pieces at one rate. EndRun finishes it
        // before any unstretched audio reaches the sink, so the output stays in piece order.
        TimeStretchRun? run = null;
        void EndRun()
        {
            run?.Finish();
            run = null;
        }

        // The open reader is reused while the next piece continues the same MP3 further
        // on; a different MP3 or an earlier start reopens it from the beginning.
        IPcmReader? mp3Reader = null;
        byte[]? readerMp3 = null;
        // Counts the samples already pulled from the open reader, at the target sample rate.
        long readerFrom = 0;

        var copy = new float[ChunkSamples];
        try
        {
            for (var i = 0; i < pieces.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                switch (pieces[i])
                {
                    // A rate within 0.01 of 1 counts as 1.0x, both here and in the run-start check
                    // below.
                    case HeardMp3 { PlaybackRate: var rate } when Math.Abs(rate - 1f) < 0.01:
                        // A 1.0x piece is copied as it is, so a running stretch ends first.
                        EndRun();
                        break;
                    // A run continues only while it Accepts the next piece's rate. Otherwise it is
                    // finished, so a new run can start at the new rate.
                    case HeardMp3 heard when run is not null && !run.Accepts(heard.PlaybackRate):
                        EndRun();
                        break;
                }

                switch (pieces[i])
                {
                    case HeardMp3 heard:
                    {
                        if (Math.Abs(heard.PlaybackRate - 1f) >= 0.01 && run is null)
                            run = new TimeStretchRun(new WsolaStretcher(sampleRate, heard.PlaybackRate, 30, 15, 0), sampleRate, sink.Write);
                        // The start offset in samples; a negative start reads from zero. Example
                        // at 24000 Hz: StartSeconds 2.5 gives 60000.
                        var readFrom = (long)Math.Round(Math.Max(0, heard.StartSeconds) * sampleRate);
                        // The reader is reopened for a different array, compared by reference
                        // rather than by content, or for a start behind the reader, since reading
                        // only goes forward.
                        if (mp3Reader is null || !ReferenceEquals(readerMp3, heard.Mp3) || readFrom < readerFrom)
                        {
                            mp3Reader?.Dispose();
                            mp3Reader = platform.OpenMp3(heard.Mp3, sampleRate);
                            readerMp3 = heard.Mp3;
                            readerFrom = 0;
                        }

                        // Example: with the reader at 49152 samples and a start of 72000, the next
                        // reads discard 22848 samples.
                        var skip = readFrom - readerFrom;
                        // A null end reads to the end of the decoded stream. An end at or before
                        // the start makes wanted 0, so nothing is read.
                        var wanted = heard.EndSeconds is { } end
                            ? (long)Math.Round(Math.Max(0, end - heard.StartSeconds) * sampleRate)
                            : long.MaxValue;
                        int read;
                        while (wanted > 0 && (read = mp3Reader.Read(copy)) > 0)
                        {
                            ct.ThrowIfCancellationRequested();
                            readerFrom += read;

                            var window = copy.AsSpan(0, read);
                            if (skip > 0)
                            {
                                var dropped = (int)Math.Min(skip, read);
                                skip -= dropped;
                                window = window[dropped..];
                            }

                            // The last chunk of a window is cut so that no samples past EndSeconds
                            // are written. The unused tail still counts in readerFrom, so a later
                            // piece that starts inside it reopens the reader.
                            if (window.Length > wanted) window = window[..(int)wanted];
                            // A chunk used up entirely by the skip writes nothing, and reading
                            // continues.
                            if (window.IsEmpty) continue;

                            wanted -= window.Length;
                            if (run is null) sink.Write(window);
                            else run.Feed(window);
                        }

                        break;
                    }
                    case SpokenOnDevice device:
                    {
                        // On-device audio is never stretched, so any open run is finished first to
                        // keep the order.
                        EndRun();
                        // Rendered on the device at its own rate and copied straight
                        // into the sink, never stretched.
                        using var reader = platform.RenderOnDevice(device.Runs, device.Rate, sampleRate, ct);
                        int read;
                        while ((read = reader.Read(copy)) > 0)
                        {
                            ct.ThrowIfCancellationRequested();
                            sink.Write(copy.AsSpan(0, read));
                        }

                        break;
                    }
                }

                // Example with 4 pieces: reports 0.225, 0.45, 0.675 and 0.9.
                if (progress is not null) progress.Report(JoinShare * (i + 1) / pieces.Count);
            }

            // Finishes a run still open after the last piece, before Export disposes the sink.
            EndRun();
        }
        finally
        {
            // Also disposes the reader on cancellation or failure.
            mp3Reader?.Dispose();
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            // Only I/O and access errors are swallowed, so a failed cleanup does not replace the
            // export's own result or exception.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Reports into a slice of a wider range (the encode's share of the whole export).
    /// Out-of-range values clamp rather than fail a finished encode.
    /// </summary>
    private sealed class Share(IProgress<double> inner, double from, double size) : IProgress<double>
    {
        /// <summary>
        /// Example: with from 0.9 and size 0.1, an encoder value of 0.5 reports 0.95, and 1.2
        /// clamps to report 1.0.
        /// </summary>
        public void Report(double value) => inner.Report(from + (size * Math.Clamp(value, 0, 1)));
    }

    /// <summary>
    /// Streaming RIFF/WAVE writer for the export's join: mono 16-bit PCM whose data size
    /// is patched in place on dispose, so the join never holds the whole book in memory.
    /// The byte buffer is reused across writes and only grows when a write needs more.
    /// </summary>
    internal sealed class WavSink : IDisposable
    {
        private readonly FileStream _file;
        private readonly BinaryWriter _writer;
        private readonly int _sampleRate;
        /// <summary>
        /// Two bytes per sample. The buffer grows to fit the largest write so far and is reused
        /// after that.
        /// </summary>
        private byte[] _bytes = new byte[16384];

        public long Samples { get; private set; }

        public WavSink(string path, int sampleRate)
        {
            _sampleRate = sampleRate;
            // CreateNew fails rather than truncating an existing file.
            _file = new FileStream(path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, bufferSize: 65536);
            _writer = new BinaryWriter(_file);
            // The data size starts at 0 as a placeholder; Dispose rewrites the header once Samples
            // is known.
            WriteHeader(dataBytes: 0);
        }

        public void Write(ReadOnlySpan<float> samples)
        {
            // Example: 0.5 scales to 16383.5 and rounds to 16384; 1.2 clamps to 32767; -1 gives
            // -32767.
            if (_bytes.Length < samples.Length * 2) _bytes = new byte[samples.Length * 2];
            var bytes = _bytes;
            for (var i = 0; i < samples.Length; i++)
                // Clamped so an overshooting sample does not wrap around.
                BinaryPrimitives.WriteInt16LittleEndian(
                    bytes.AsSpan(2 * i, 2),
                    (short)Math.Round(Math.Clamp(samples[i], -1, 1) * 32767));

            // Only the filled part of the reused buffer is written.
            _file.Write(bytes, 0, samples.Length * 2);
            Samples += samples.Length;
        }

        public void Dispose()
        {
            // Rewinding to the start overwrites the 44-byte header in place and leaves the samples
            // after it untouched.
            _file.Position = 0;
            WriteHeader(Samples * 2);
            _writer.Flush();
            // Disposing the writer also closes the underlying file stream.
            _writer.Dispose();
        }

        private void WriteHeader(long dataBytes)
        {
            // Clamped so the RIFF size (36 + data) still fits in 32 bits; a longer
            // stream is written whole but its header under-reports the data size.
            var size = (uint)Math.Min(dataBytes, 0xFFFFFFFFL - 36);
            _writer.Write("RIFF"u8);
            _writer.Write(36 + size);
            _writer.Write("WAVE"u8);
            _writer.Write("fmt "u8);
            _writer.Write(16);
            _writer.Write((short)1);                 // PCM
            _writer.Write((short)1);                 // Mono
            _writer.Write(_sampleRate);
            // The byte rate, then the block align: 2 bytes per sample frame for mono 16-bit audio.
            _writer.Write(_sampleRate * 2);
            _writer.Write((short)2);
            _writer.Write((short)16);
            _writer.Write("data"u8);
            _writer.Write(size);
        }
    }
}
