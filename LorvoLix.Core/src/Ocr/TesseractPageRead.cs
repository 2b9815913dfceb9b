/*
 * Carries one page's tesseract result: the raw TSV, the pixel size of the recognised image, the
 * run diagnostics and, optionally, that image itself.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace LorvoLix.Core.Ocr;

/// <param name="Tsv">Tesseract's TSV output for the page.</param>
/// <param name="PixelWidth">Pixel width of the recognised image.</param>
/// <param name="PixelHeight">Pixel height of the recognised image.</param>
/// <param name="Run">How the read was done.</param>
public sealed record TesseractPageRead(
    string Tsv,
    int PixelWidth,
    int PixelHeight,
    TesseractOcrRun Run) : System.IDisposable
{
    /// <remarks>
    /// Held by the read itself rather than read back once per consumer. The image is the
    /// render that was recognised, so the boxes read beside it share its pixel space.
    /// </remarks>
    public Image<Rgba32>? Image { get; init; }

    /// <summary>
    /// Disposing the read releases only the held image; the TSV and the run stay usable.
    /// </summary>
    public void Dispose() => Image?.Dispose();
}
