/*
 * Turns a library entry into the text of one recently-read row. The name is shortened first, then
 * one status phrase is chosen and filled in through the localisation templates. The elided name is
 * also kept on its own in Name.
 */
using LorvoLix.Core.Localization;

namespace LorvoLix.Core.Library;

/// <summary>One “Recently read” entry's display. <see cref="Title"/> is the library-order line, signalled in
/// words (when the file is gone, that is "file not found", a reason rather than a category); <see cref="Name"/>
/// is the document's own name elided to <see cref="ElideName"/>'s limit.</summary>
public readonly record struct RecentDocumentItem(Guid Id, string Title, bool IsReachable, bool IsStarred = false, string Name = "")
{
    /// <summary>The row for one library entry, already localised and already signalled in words.</summary>
    public static RecentDocumentItem From(LibraryEntry entry)
    {
        // The shortened name is used both inside the status line and as the stored Name, so the
        // two always agree.
        string name = ElideName(entry.Title);
        bool reachable = entry.IsReachable;
        // Reachability is tested first, so a finished document whose file is gone reads "file not
        // found". SectionIndex is zero-based, so index 2 of 10 sections shows "section 3 of 10".
        string title = !reachable
            ? Loc.L("{0} · file not found", name)
            : entry.IsFinished
                ? Loc.L("{0} · finished", name)
                : Loc.L("{0} · section {1} of {2}", name, entry.SectionIndex + 1, Math.Max(1, entry.Fingerprint.SectionCount));
        return new(entry.Id, title, reachable, entry.IsStarred, name);
    }

    /// <summary>An over-long document name cut to <paramref name="limit"/> displayed glyphs, ending in an
    /// ellipsis: the start and the end kept (names usually end with the part that tells them apart).</summary>
    public static string ElideName(string name, int limit = 44)
    {
        // "…" is a single displayed glyph; this counts chars, which for Latin names is the displayed width.
        if (name.Length <= limit)
        {
            return name;
        }

        // With the default limit of 44, a 60-character name keeps its first 22 and last 21
        // characters around the ellipsis: 22 + 1 + 21 = 44.
        return name[..(limit / 2)] + "…" + name[^(limit / 2 - 1)..];
    }
}
