/*
 * Builds a page's section from OCR output. Columns are reordered first, so the text map's length
 * and the carried words both describe the served text rather than the raw OCR order.
 */
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Models;

namespace LorvoLix.Core.DocumentViewer;

/// <summary>
/// Turns an OCR result into the section served for a page.
/// </summary>
public static class OcrPageText
{
	/// <summary>
	/// The recognized text reordered by columns, with an identity map onto the page and the recognized words
	/// carried along, so the words match the served text.
	/// </summary>
	public static ReadableSection Section(RecognizedText raw, int page)
	{
		var text = OcrColumns.Reorder(raw);
		var map = TextMap.Identity(text.Text.Length, page, 0);
		return new ReadableSection(text.Text, map, page) { Words = text.Words };
	}
}
