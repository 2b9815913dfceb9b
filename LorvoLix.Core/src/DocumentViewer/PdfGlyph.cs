using LorvoLix.Core.Models;

namespace LorvoLix.Core.DocumentViewer;

/// <summary>A glyph with its page-space box and type size, reading order.</summary>
public readonly record struct PdfGlyph(string Value, RectD Box, double Size);
