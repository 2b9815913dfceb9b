/*
 * Describes how pasted paragraphs should be formatted: direction, alignment and an optional font
 * name, size in points, bold and italic, which default to unset.
 */
namespace LorvoLix.Core.Proofread;

/// <summary>
/// How a pasted paragraph should look, for the programs that consider that part of
/// the paste rather than the application's own business.
/// </summary>
public sealed record PasteParagraphStyle(bool RightToLeft, PasteAlignment Alignment,
    string? FontName = null, double? FontSizePoints = null, bool Bold = false, bool Italic = false);

/// <summary>Where the paragraph is pinned.</summary>
public enum PasteAlignment
{
    Natural,
    Left,
    Right,
    Center,
    Justify,
}
