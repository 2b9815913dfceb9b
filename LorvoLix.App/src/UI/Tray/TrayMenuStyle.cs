/*
 * Colours the tray menu for the app's theme rather than the foreground app's: Apply puts one
 * renderer on the menu and its submenus with Core's tray menu colours (KrMenuColors: panel, ink,
 * rule and hover; the system colours under High Contrast), sets their direction, and returns the colour
 * glyphs are drawn in. Render draws one icon-font glyph into a bitmap of the menu's image size,
 * and Blank gives the empty image of that size that keeps unstarred rows aligned.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;

namespace LorvoLix.App.UI.Tray;

/// <summary>The tray menu's theme colours and its glyph images.</summary>
internal static class TrayMenuStyle
{
    /// <summary>The icon fonts, newest first; Windows 10 has only the second.</summary>
    private static readonly string[] GlyphFonts = ["Segoe Fluent Icons", "Segoe MDL2 Assets"];

    /// <summary>
    /// Restyles <paramref name="menu"/> and <paramref name="dropDowns"/> for
    /// <paramref name="theme"/>. The shortcut column of a row that has a shortcut is drawn in the
    /// secondary ink. Returns the colour the row glyphs should be drawn in.
    /// </summary>
    public static Color Apply(
        ContextMenuStrip menu,
        IReadOnlyList<ToolStripDropDown> dropDowns,
        KrThemeKind theme,
        Func<ToolStripItem, TrayShortcut?> shortcutOf,
        bool rightToLeft)
    {
        var colors = ColorsFor(theme);
        var renderer = new Renderer(colors, shortcutOf);
        foreach (ToolStrip strip in dropDowns.Prepend(menu))
        {
            strip.Renderer = renderer;
            strip.BackColor = colors.Surface;
            strip.ForeColor = colors.Ink;
            strip.RightToLeft = rightToLeft ? RightToLeft.Yes : RightToLeft.No;
        }
        return colors.Ink;
    }

    /// <summary>
    /// The glyph drawn centred into a transparent bitmap of <paramref name="size"/>, or null when
    /// no icon font is installed or drawing fails.
    /// </summary>
    public static Image? Render(string glyph, Size size, Color color)
    {
        if (size.Width <= 0 || size.Height <= 0) return null;
        var family = InstalledGlyphFont();
        if (family is null) return null;
        Bitmap? bitmap = null;
        try
        {
            bitmap = new Bitmap(size.Width, size.Height);
            using var graphics = Graphics.FromImage(bitmap);
            graphics.Clear(Color.Transparent);
            graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            graphics.SmoothingMode = SmoothingMode.AntiAlias;
            // The glyph fills about three quarters of the cell, as the system draws menu icons.
            using var font = new Font(family, size.Height * 0.75f, FontStyle.Regular, GraphicsUnit.Pixel);
            using var brush = new SolidBrush(color);
            using var format = new StringFormat(StringFormat.GenericTypographic)
            {
                Alignment = StringAlignment.Center,
                LineAlignment = StringAlignment.Center,
            };
            graphics.DrawString(glyph, font, brush, new RectangleF(0, 0, size.Width, size.Height), format);
            return bitmap;
        }
        catch (Exception)
        {
            bitmap?.Dispose();
            return null;
        }
    }

    /// <summary>A fully transparent image of <paramref name="size"/>.</summary>
    public static Image Blank(Size size) => new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height));

    private static string? InstalledGlyphFont()
    {
        using var installed = new InstalledFontCollection();
        return GlyphFonts.FirstOrDefault(name => installed.Families.Any(f => f.Name == name));
    }

    private sealed record MenuColors(Color Surface, Color Ink, Color InkSecondary, Color Rule, Color Hover);

    private static MenuColors ColorsFor(KrThemeKind theme)
    {
        if (theme == KrThemeKind.HighContrast)
            return new(SystemColors.Menu, SystemColors.MenuText, SystemColors.GrayText,
                SystemColors.MenuText, SystemColors.Highlight);

        // Core derives the tray menu's colours, each flattened onto the opaque panel.
        var menu = KrMenuColors.For(KrTheme.AppearanceOf(theme));
        static Color Of(KrRgba value) => Color.FromArgb(value.R, value.G, value.B);
        return new(Of(menu.Background), Of(menu.Text), Of(menu.TextSecondary),
            Of(menu.Separator), Of(menu.Hover));
    }

    /// <summary>The menu's colours as the professional renderer asks for them.</summary>
    private sealed class ColorTable(MenuColors colors) : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground => colors.Surface;
        public override Color ImageMarginGradientBegin => colors.Surface;
        public override Color ImageMarginGradientMiddle => colors.Surface;
        public override Color ImageMarginGradientEnd => colors.Surface;
        public override Color MenuBorder => colors.Rule;
        public override Color MenuItemBorder => colors.Hover;
        public override Color MenuItemSelected => colors.Hover;
        public override Color MenuItemSelectedGradientBegin => colors.Hover;
        public override Color MenuItemSelectedGradientEnd => colors.Hover;
        public override Color MenuItemPressedGradientBegin => colors.Hover;
        public override Color MenuItemPressedGradientEnd => colors.Hover;
        public override Color SeparatorDark => colors.Rule;
        public override Color SeparatorLight => colors.Surface;
        public override Color CheckBackground => colors.Hover;
        public override Color CheckSelectedBackground => colors.Hover;
        public override Color CheckPressedBackground => colors.Hover;
    }

    private sealed class Renderer(MenuColors colors, Func<ToolStripItem, TrayShortcut?> shortcutOf)
        : ToolStripProfessionalRenderer(new ColorTable(colors))
    {
        protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
        {
            // A row draws its caption and its shortcut column through here, one call each.
            var isShortcut = e.Item is ToolStripMenuItem { ShortcutKeyDisplayString: { } shown }
                && e.Text == shown && shortcutOf(e.Item) is not null;
            e.TextColor = !e.Item.Enabled || isShortcut ? colors.InkSecondary : colors.Ink;
            base.OnRenderItemText(e);
        }

        protected override void OnRenderArrow(ToolStripArrowRenderEventArgs e)
        {
            e.ArrowColor = colors.Ink;
            base.OnRenderArrow(e);
        }
    }
}
