/*
 * Holds a resume position and turns it into two things: the point an engine starts at, and the
 * message the listener hears. For moves the offset back to a sentence start only for the two
 * sentence-by-sentence engines, and keeps the section and the restart flag as they are. Notice
 * gives the restart message priority. It stays silent for section 0 even when the offset is past
 * that section's start.
 */
using LorvoLix.Core.Documents;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Reader;
using LorvoLix.Core.Settings;

namespace LorvoLix.Core.Library;

/// <summary>Where an opening reading should begin and why, decided from what the library remembers about a document.</summary>
public readonly record struct ResumePoint(int SectionIndex, int CharacterOffset, bool Restarted)
{
    /// <summary>Section 0, the beginning: an empty library, a reading of nothing, a missing or damaged entry.</summary>
    public static ResumePoint Beginning { get; } = new(SectionIndex: 0, CharacterOffset: 0, Restarted: false);

    /// <summary>Aligned to the resumed engine rather than trusted to the library's offset. Engines that speak a
    /// section sentence by sentence (<c>ReadingSession.SentenceStarts</c>) resume at the start of the sentence
    /// that holds the position; any other engine keeps the point as it is.</summary>
    public ResumePoint For(TtsEngineKind engine, string sectionText)
    {
        if (engine is not (TtsEngineKind.WindowsSpeech or TtsEngineKind.SystemSpeakers))
        {
            return this;
        }

        int sentence = 0;
        // Keeps the last sentence start at or before the offset, and stays 0 when no start is
        // yielded. The early break assumes the starts come in ascending order. Starts 0, 40 and 95
        // with offset 60 give 40, and an offset of exactly 40 stays 40.
        foreach (int start in ReadingSession.SentenceStarts(sectionText))
        {
            if (start > CharacterOffset)
            {
                break;
            }

            sentence = start;
        }

        // Only the offset changes here, so the section index and the Restarted flag carry over
        // from the stored point.
        return this with { CharacterOffset = sentence };
    }

    /// <summary>What the host should tell the listener about this resume, or <c>null</c> for a read from the
    /// beginning, which needs no notice.</summary>
    public string? Notice(ImportedDocument document) => Restarted
        ? Loc.L("“{0}” has changed since you last read it. Starting from the beginning.", document.Title)
        : SectionIndex > 0
            ? Loc.L("“{0}”, resuming at section {1} of {2}",
                document.Title, SectionIndex + 1, document.Sections.Count)
            : null;
}
