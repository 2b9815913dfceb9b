/*
 * Lays the tray menu out from top to bottom: the main window, the subscribe row with the divider
 * it owns, the reading group under its header, the documents, the playback group under its
 * header, then the app's own rows and Quit last. A shell draws the entries in this order and looks
 * every row up by its TrayRow.
 */
namespace LorvoLix.Core.Tray;

/// <summary>
/// One place in the tray menu: a row and the command it carries, a header and the interface
/// string it shows, or a separator. A separator that names a row is that row's own divider and
/// shows only with it.
/// </summary>
public sealed record TrayEntry(TrayEntryKind Kind, TrayRow? Row = null, string? HeaderKey = null)
{
    public static TrayEntry ForRow(TrayRow row) => new(TrayEntryKind.Row, row);

    /// <summary>A group title; <paramref name="key"/> is the English string Loc translates.</summary>
    public static TrayEntry ForHeader(string key) => new(TrayEntryKind.Header, HeaderKey: key);

    public static TrayEntry Divider(TrayRow? owner = null) => new(TrayEntryKind.Separator, owner);
}

/// <summary>The order of the tray menu.</summary>
public static class TrayMenuLayout
{
    /// <summary>Every entry, top to bottom; each row appears exactly once.</summary>
    public static IReadOnlyList<TrayEntry> Entries { get; } =
    [
        TrayEntry.ForRow(TrayRow.OpenMain),
        TrayEntry.ForRow(TrayRow.Subscribe),
        TrayEntry.Divider(TrayRow.Subscribe),
        TrayEntry.ForHeader("Read"),
        TrayEntry.ForRow(TrayRow.ReadFullScreen),
        TrayEntry.ForRow(TrayRow.ReadRegion),
        TrayEntry.ForRow(TrayRow.TranslateRegion),
        TrayEntry.ForRow(TrayRow.ReadSelection),
        TrayEntry.ForRow(TrayRow.Proofread),
        TrayEntry.ForRow(TrayRow.SummarizeSelection),
        TrayEntry.Divider(),
        TrayEntry.ForRow(TrayRow.OpenDocument),
        TrayEntry.ForRow(TrayRow.RecentDocuments),
        TrayEntry.ForRow(TrayRow.SaveAudio),
        TrayEntry.ForRow(TrayRow.Library),
        TrayEntry.ForHeader("Playback"),
        TrayEntry.ForRow(TrayRow.PauseResume),
        TrayEntry.ForRow(TrayRow.Stop),
        TrayEntry.ForRow(TrayRow.FocusPlayer),
        TrayEntry.Divider(),
        TrayEntry.ForRow(TrayRow.Settings),
        TrayEntry.ForRow(TrayRow.UsageTour),
        TrayEntry.ForRow(TrayRow.KeyHelper),
        TrayEntry.ForRow(TrayRow.CheckForUpdates),
        TrayEntry.Divider(),
        TrayEntry.ForRow(TrayRow.Quit),
    ];
}
