/*
 * Maps a status kind to its leading icon: no element for None, a new spinner for Working, and a
 * coloured glyph for Success, Failure and any other kind.
 */
using System.Windows;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Kit;

/// <summary>The icon that says which status-line kind is showing, apart from the sentence: a spinner
/// while work runs, a check or a cross once it has ended, a small information mark otherwise.
/// Nothing at all when there is no line.</summary>
public static class KrStatusIcon
{
    /// <summary>An element sized for the sentence, or null when the kind shows no status line.</summary>
    public static FrameworkElement? For(KrStatusKind kind, double size = 16)
    {
        if (kind == KrStatusKind.None)
            return null;
        if (kind == KrStatusKind.Working)
            return new KrSpinner();

        var (glyph, color) = kind switch
        {
            KrStatusKind.Success => ("\uE930", KrColor.Success),
            KrStatusKind.Failure => ("\uE7BA", KrColor.Failure),
            _ => ("\uEA39", KrColor.Info),
        };
        return new KrGlyph(glyph, size, KrColors.Brush(color));
    }
}
