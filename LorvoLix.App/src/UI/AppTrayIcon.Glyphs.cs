/*
 * Gives each tray row its glyph: one icon-font character per row, drawn by TrayMenuStyle in the
 * colour of the current styling pass at the menu's image size. The pause row swaps between the
 * pause and play glyphs as the reading pauses and resumes. Each row's Tag holds the glyph its image
 * was drawn from, so an unchanged row keeps its image, and every image made here is listed in
 * _glyphs for FreeGlyphs and Dispose to release.
 */
using System.Drawing;
using LorvoLix.App.UI.Tray;
using LorvoLix.Core.Tray;

namespace LorvoLix.App.UI;

public sealed partial class AppTrayIcon
{
    /// <summary>Draws, or redraws, the glyph of <paramref name="row"/>.</summary>
    private void SetGlyph(TrayRow row)
    {
        if (_disposed || _menu is null || !_rows.TryGetValue(row, out var item))
        {
            return;
        }

        var glyph = GlyphOf(row);
        if (item.Image is not null && Equals(item.Tag, glyph))
        {
            return;
        }

        var previous = item.Image;
        var image = TrayMenuStyle.Render(glyph, _menu.ImageScalingSize, _glyphColor ?? SystemColors.MenuText);
        item.Image = image;
        item.Tag = image is null ? null : glyph;
        if (image is not null)
        {
            _glyphs.Add(image);
        }

        // The image the row showed before is freed only once the row no longer points at it.
        if (previous is not null && _glyphs.Remove(previous))
        {
            previous.Dispose();
        }
    }

    /// <summary>Segoe icon-font characters; the reading rows match the key helper's.</summary>
    private string GlyphOf(TrayRow row) => row switch
    {
        TrayRow.OpenMain => "\uE80F",
        TrayRow.Subscribe => "\uE8C7",
        TrayRow.ReadFullScreen => "\uE740",
        TrayRow.ReadRegion => "\uE8B3",
        TrayRow.TranslateRegion => "\uE8C1",
        TrayRow.ReadSelection => "\uE8AC",
        TrayRow.Proofread => "\uE73E",
        TrayRow.SummarizeSelection => "\uE8FD",
        TrayRow.OpenDocument => "\uE8E5",
        TrayRow.RecentDocuments => "\uE823",
        TrayRow.SaveAudio => "\uE74E",
        TrayRow.Library => "\uE8F1",
        TrayRow.PauseResume => _paused ? "\uE768" : "\uE769",
        TrayRow.Stop => "\uE71A",
        TrayRow.FocusPlayer => "\uE8A7",
        TrayRow.Settings => "\uE713",
        TrayRow.UsageTour => "\uE7BE",
        TrayRow.KeyHelper => "\uE765",
        TrayRow.CheckForUpdates => "\uE777",
        _ => "\uE7E8",
    };
}
