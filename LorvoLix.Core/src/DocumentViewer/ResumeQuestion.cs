using LorvoLix.Core.Library;
using LorvoLix.Core.Localization;

namespace LorvoLix.Core.DocumentViewer;

/// <summary>What opening a document should do about where the reader was last time.</summary>
public static class ResumeQuestion
{
    /// <summary>Only worth asking when there is genuinely somewhere else to go.</summary>
    public static bool ShouldAsk(ResumePoint resume) =>
        !resume.Restarted && (resume.SectionIndex > 0 || resume.CharacterOffset > 0);

    public static ResumePoint StartPoint(ResumeChoice choice, ResumePoint resume) => choice switch
    {
        ResumeChoice.Resume => resume,
        _ => ResumePoint.Beginning,
    };

    /// <summary>How to mention the reader's position: a page for PDFs, a chapter for books or a part elsewhere.</summary>
    public static string PositionDescription(ReadableDocument document, int section)
    {
        var index = Math.Clamp(section, 0, document.Sections.Count - 1);
        return document.Kind switch
        {
            ReadableKind.Pdf => Loc.L("on page {0}", document.Sections[index].Page + 1),
            ReadableKind.Book => Loc.L("in chapter {0}", document.ChapterOf(index)),
            _ => Loc.L("in part {0} of {1}", index + 1, document.Sections.Count),
        };
    }
}
