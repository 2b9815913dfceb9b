/*
 * Turns a list of text sections into one MP3 audiobook. ExportAudiobookAsync keeps the speakable
 * sections, renders each one through RenderSectionAsync and appends its MP3 segments to a staged
 * file. Where a chapter starts, it adds a chapter mark at the running duration, while
 * SectionProgress scales each section's progress into a fraction of the whole export. The staged
 * file moves over the destination only once its stream is closed, and the finally block always
 * clears the renderer's export profile and deletes any staged leftover. Describe turns failures
 * into the messages the reader sees.
 */
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Models;
using LorvoLix.Core.Library;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Tts.Cloud;

namespace LorvoLix.Core.Audio;

/// <summary>What saving a reading as audio produced.</summary>
public sealed record AudiobookExportResult(
    string Path,
    IReadOnlyList<AudiobookChapter> Chapters,
    long Bytes);

/// <summary>
/// Saves a reading as one audio file with its chapters, rendering the sections one at a time.
/// </summary>
public static class AudioExporter
{
    /// <summary>
    /// Renders every speakable section in turn and writes them to one MP3, with a chapter mark
    /// where a chapter starts. The file only replaces the destination once every section is written.
    /// </summary>
    public static async Task<AudiobookExportResult> ExportAudiobookAsync(
        IReadOnlyList<string> sections,
        IReadOnlyList<int> chapterStartSections,
        AppSettings settings,
        IOfflineAudioRenderer renderer,
        string destinationPath,
        IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath)!);
        // Each section keeps its original index, because chapterStartSections counts all sections,
        // including the unspeakable ones dropped here.
        var texts = sections.Select((text, index) => (text, index))
            .Where(section => AudioExportPolicy.IsSpeakable(section.text)).ToList();
        if (texts.Count == 0) throw AudioExportException.NoSpeakableText();
        var chapterOfSection = new HashSet<int>(chapterStartSections ?? []);
        string file = AudioExportFormats.NormalizeExtension(destinationPath, AudioExportFormat.Mp3);
        // The staged name sits beside the final file with a fresh GUID, as in book.mp3.<32 hex
        // digits>.tmp, so a failed export never touches an existing destination file.
        string staged = $"{file}.{Guid.NewGuid():N}.tmp";
        try
        {
            // The returned rate is passed to every section's render, and the finally block clears
            // this profile on every exit path.
            float rate = renderer.SetExportProfile(
                ProxyTtsRig.ExportVoice(settings.ProxyTtsVoice), ProxyTtsRig.VoiceModel,
                AudiobookEncoding.AudiobookBitrate);

            var chapters = new List<AudiobookChapter>();
            // This is the running duration of everything written so far; a chapter's start time is
            // its value before that section's bytes are added.
            double sizeSeconds = 0;
            bool wroteAny = false;
            FileStream stream;
            // Opening is wrapped on its own so that only a failure to create the staged file
            // becomes NotWritable; errors while writing propagate unchanged.
            try
            {
                stream = new FileStream(staged, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 81920, useAsync: true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                throw AudioExportException.NotWritable(file, error);
            }

            // The stream must be disposed before the move below, since it was opened with
            // FileShare.None and would still hold the staged file.
            await using (stream)
            {
                for (int position = 0; position < texts.Count; position++)
                {
                    ct.ThrowIfCancellationRequested();
                    // Each section's progress is mapped into its slice of the whole export, so
                    // position 1 of 4 covers 0.25 to 0.5.
                    IReadOnlyList<byte[]> sectionBytes = await RenderSectionAsync(
                        renderer, texts[position].text, settings, rate,
                        WithinSection(progress, position, texts.Count),
                        ct).ConfigureAwait(false);
                    // A section that renders to nothing is skipped entirely, so it gets no chapter
                    // mark even when a chapter starts there.
                    if (sectionBytes.Count == 0) continue;
                    if (chapterOfSection.Contains(texts[position].index))
                    {
                        chapters.Add(new AudiobookChapter(
                            texts[position].text.Split('\n')[0].Trim(), sizeSeconds));
                    }

                    foreach (byte[] mp3 in sectionBytes)
                    {
                        await stream.WriteAsync(mp3, ct).ConfigureAwait(false);
                        sizeSeconds += Mp3Duration.Seconds(mp3);
                        wroteAny = true;
                    }
                }
            }

            // Every section may come back empty; then nothing was written, and the staged file is
            // removed by the finally block.
            if (!wroteAny) throw AudioExportException.ProducedNoAudio();

            try
            {
                // The overwrite flag replaces an existing destination. After a successful move the
                // staged path no longer exists, so the cleanup's delete finds nothing.
                File.Move(staged, file, overwrite: true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                throw AudioExportException.NotWritable(file, error);
            }

            long total = new FileInfo(file).Length;
            progress?.Report(1);
            return new AudiobookExportResult(file, chapters, total);
        }
        finally
        {
            renderer.SetExportProfile(null, null);
            TryDelete(staged);
        }
    }

    /// <summary>
    /// One section rendered as MP3 segments with their ID3 tags stripped. A section the voice
    /// finds nothing to say in comes back empty.
    /// </summary>
    private static async Task<IReadOnlyList<byte[]>> RenderSectionAsync(
        IOfflineAudioRenderer renderer, string text, AppSettings settings, float rate,
        IProgress<double>? progress, CancellationToken ct)
    {
        var plan = ExportRunBuilder.For(renderer, text, settings);
        if (plan.Count == 0) return Array.Empty<byte[]>();
        IReadOnlyList<byte[]> segments;
        try
        {
            segments = await renderer.RenderSegmentsAsync(plan, rate, progress, ct).ConfigureAwait(false);
        }
        catch (AudioExportException error) when (error.Kind == AudioExportFailure.NoSpeakableText)
        {
            // A renderer that finds nothing to say yields an empty section instead of failing the
            // whole export.
            return Array.Empty<byte[]>();
        }

        // Empty segments are dropped and the ID3 tag is stripped from each, since they are written
        // back to back into one file. Any segment left empty after stripping is dropped too.
        return segments
            .Where(segment => segment.Length != 0).Select(Mp3Duration.WithoutId3).Where(segment => segment.Length != 0).ToArray();
    }

    /// <summary>
    /// Turns one section's progress into the whole export's fraction.
    /// </summary>
    private static IProgress<double>? WithinSection(IProgress<double>? inner, int position, int count) =>
        inner is null ? null : new SectionProgress(inner, position, count);

    /// <summary>The whole export's fraction rather than one section's.</summary>
    private sealed class SectionProgress : IProgress<double>
    {
        private readonly IProgress<double> inner;
        private readonly int position;
        private readonly int count;

        public SectionProgress(IProgress<double> inner, int position, int count)
        {
            this.inner = inner;
            this.position = position;
            this.count = count;
        }

        /// <summary>
        /// Clamping keeps one section from reaching into the next; position 2 of 4 reporting 0.5
        /// gives (2 + 0.5) / 4 = 0.625.
        /// </summary>
        public void Report(double value)
            => inner.Report((position + Math.Clamp(value, 0, 1)) / count);
    }

    /// <summary>What the reader sees when an export can't finish.</summary>
    public static string Describe(Exception error) => error switch
    {
        ProxyException { Kind: ProxyFailure.InsufficientCredits }
            => Loc.L(CreditAdvice.IsTrial
                ? "Your free trial's premium-voice words ran out partway through, " +
                  "so nothing was saved. Choose a plan on the website, or export with " +
                  "the on-device voice, which is free."
                : "Your reading credit ran out partway through, so nothing was saved. Top up " +
                  "your reading credit, or save with the free voice, which needs no reading credit."),
        ProxyException { Kind: ProxyFailure.NotSignedIn or ProxyFailure.Unauthorized }
            => Loc.L("Sign in again to save a reading with a premium voice."),
        ProxyException { Kind: ProxyFailure.Network } or System.Net.WebSockets.WebSocketException
            => Loc.L("The connection dropped partway through, so nothing was saved. Try again."),
        TimeoutException
            => Loc.L("The voice service didn't answer in time, so nothing was saved. Try again in a moment."),
        OperationCanceledException
            => Loc.L("The export was stopped, so nothing was saved."),
        _ => error.Message,
    };

    /// <summary>
    /// This is a best-effort removal of the staged file: IO and access errors are swallowed so that
    /// cleanup does not replace the export's own outcome.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
        }
    }
}

