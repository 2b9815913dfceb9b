/*
 * The text layer of one PDF page as the page builder laid it out: the page text in reading order
 * and the lines it is made of, each a range of that text with the type size it is set in.
 */
using LorvoLix.Core.Models;

namespace LorvoLix.Core.DocumentViewer;

/// <summary>One line of a page's text: its range in the page text and its modal type size.</summary>
public readonly record struct PdfTextLine(TextRange Range, double Size);

/// <summary>A page whose text layer is taken as its text, with the lines that make it up.</summary>
public sealed record PdfPageText(string Text, IReadOnlyList<PdfTextLine> Lines);
