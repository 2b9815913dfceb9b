/*
 * Produces a whole document's speech as a list of MP3 byte arrays, each about a minute or more,
 * with the device voice runtime. RenderSegmentsAsync plans pieces with the Edge exporter's planner
 * and the current settings, then runs Render on a worker thread. Render synthesizes each piece,
 * buffers samples until a minute is reached and hands the buffer to Encode, which goes through a
 * scratch WAV and the platform MP3 encoder. Any piece that fails aborts the whole export.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using LorvoLix.Core.Audio;
using LorvoLix.Core.Models;
using LorvoLix.Core.Settings;

namespace LorvoLix.Core.Tts.Local;

/// <summary>
/// Renders a document to MP3 with the free device voice, offline.
/// </summary>
public sealed class LocalExportRenderer : IOfflineAudioRenderer
{
  /// <summary>Seconds of audio per file part.</summary>
  public const double SegmentSeconds = 60d;

  public AudioExportFormat Format => AudioExportFormat.Mp3;
  public ExportRunGranularity Granularity => ExportRunGranularity.Document;

  private readonly LocalVoiceRuntime _runtime;
  private readonly Func<AppSettings> _settings;
  private readonly IHeardAudioPlatform _encoder;
  private readonly string _scratchDirectory;

  /// <param name="settings">Read per job, so a voice change between renders is honoured.</param>
  /// <param name="scratchDirectory">Where the short-lived WAV handed to the MP3 encoder goes.</param>
  public LocalExportRenderer(LocalVoiceRuntime runtime, Func<AppSettings> settings, IHeardAudioPlatform encoder, string scratchDirectory = null)
  {
    _runtime = runtime ?? throw new ArgumentNullException(nameof(runtime));
    _settings = settings ?? throw new ArgumentNullException(nameof(settings));
    _encoder = encoder ?? throw new ArgumentNullException(nameof(encoder));
    _scratchDirectory = scratchDirectory ?? Path.GetTempPath();
  }

  public Task<IReadOnlyList<byte[]>> RenderSegmentsAsync(IReadOnlyList<SpeechRun> runs, float rate,
    IProgress<double> progress = null, CancellationToken ct = default)
  {
    AppSettings settings = _settings();
    IReadOnlyList<EdgeExportRenderer.ExportPiece> pieces = EdgeExportRenderer.Plan(runs, settings);
    // Checked before any thread starts, so a document with nothing to say fails at once.
    if (pieces.Count == 0) throw AudioExportException.NoSpeakableText();

    float speed = LocalVoiceMapping.SpeedFor(rate);
    // The Hebrew Edge voice setting is passed on so SpeaksAsMan can decide male or female speech
    // for each piece.
    return Task.Run(() => Render(pieces, settings.EdgeHebrewVoiceId, speed, progress, ct), ct);
  }

  private IReadOnlyList<byte[]> Render(IReadOnlyList<EdgeExportRenderer.ExportPiece> pieces, string hebrewSetting,
    float speed, IProgress<double> progress, CancellationToken ct)
  {
    // 44100 × 60 = 2,646,000 samples; the WAV is written at the same 44100 rate, so runtime
    // samples are treated as 44100 Hz.
    long targetSamples = (long)(LocalVoice.SampleRate * SegmentSeconds);
    List<byte[]> segments = [];
    List<float[]> pending = [];
    long pendingSamples = 0;

    for (int i = 0; i < pieces.Count; i++)
    {
      ct.ThrowIfCancellationRequested();
      float[] audio;
      try
      {
        audio = _runtime.Synthesize(pieces[i].Text, LocalVoiceMapping.SpeaksAsMan(pieces[i].Voice, hebrewSetting),
          speed, ct, false, LocalVoiceMapping.IsEnglishVoice(pieces[i].Voice));
      }
      catch (LocalVoiceException)
      {
        // A document export has no fallback audio at hand, and a truncated file is not valid audio,
        // so the save reports the part that was lost and writes nothing.
        throw AudioExportException.Incomplete(i, pieces.Count);
      }
      if (audio.Length != 0)
      {
        pending.Add(audio);
        pendingSamples += audio.Length;
      }
      // A part closes only after the piece that crosses the target, so parts can run over a
      // minute: two 40-second pieces make one 80-second part.
      if (pendingSamples >= targetSamples)
      {
        segments.Add(Encode(pending, ct));
        pending.Clear();
        pendingSamples = 0;
      }
      // Progress counts pieces, not time, and silent pieces still advance it; the third of four
      // reports 0.75.
      progress?.Report((i + 1) / (double)pieces.Count);
    }

    if (pending.Count > 0)
      segments.Add(Encode(pending, ct));
    // Every piece came back empty, so there is no part to return.
    if (segments.Count == 0)
      throw AudioExportException.ProducedNoAudio();
    return segments;
  }

  /// <summary>Pending pieces back up as one MP3 file: concatenate, write a short-lived WAV, encode, then clean up.</summary>
  private byte[] Encode(IReadOnlyList<float[]> pcm, CancellationToken ct)
  {
    // A fresh GUID in "N" form keeps concurrent exports from sharing scratch files.
    string stem = Path.Combine(_scratchDirectory, "lorvolix-local-" + Guid.NewGuid().ToString("N"));
    string wav = stem + ".wav";
    string mp3 = stem + ".mp3";
    try
    {
      // The using block closes the WAV before the encoder opens it.
      using (SpokenAudioExporter.WavSink sink = new(wav, LocalVoice.SampleRate))
        foreach (float[] audio in pcm)
          sink.Write(audio);

      _encoder.EncodeMp3(wav, mp3, SpokenAudioExporter.BitrateFor(LocalVoice.SampleRate), null, ct);
      byte[] bytes = File.ReadAllBytes(mp3);
      if (bytes.Length == 0) throw AudioExportException.ProducedNoAudio();
      return bytes;
    }
    finally
    {
      // Runs on success, cancellation and failure alike; deleting an MP3 that was never written is
      // harmless because File.Delete ignores a missing file.
      TryDelete(wav);
      TryDelete(mp3);
    }
  }

  private static void TryDelete(string path)
  {
    try
    {
      File.Delete(path);
    }
    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
    {
      // Scratch files are disposable; one we cannot delete is left for the OS temp cleaner.
    }
  }
}
