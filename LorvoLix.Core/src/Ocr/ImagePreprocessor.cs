/*
 * Turns screenshot crops into recognizer input with ImageSharp. EnhanceImage decodes the bytes and
 * applies grayscale, a fixed contrast bump and an optional upscale; Enhance and EncodePng turn the
 * result back into PNG bytes. CropRows cuts full-width row bands from a decoded image, and
 * GrayPixels flattens an image to row-major bytes with transparency merged onto white, which
 * GrayCrop builds on.
 */
using LorvoLix.Core.Models;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Bmp;
using SixLabors.ImageSharp.Formats.Jpeg;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace LorvoLix.Core.Ocr;

/// <summary>
/// Pure-image preprocessing for OCR. Prepare the crop bytes from the screenshot,
/// grayscale, raise contrast and upscale, encode them as PNG. Both the Windows.Media.Ocr engine
/// (WinUI-specific) and the Cloud engine (LorvoLix.Core, platform-free) share
/// this - the whole point of this class is that it should.
///
/// Runs entirely on the CPU via ImageSharp. Windows does not
/// need a native imaging library at all; keeping this managed is what lets the same
/// code run on Linux, where no such DLL is available.
/// </summary>
public static class ImagePreprocessor
{
    /// <summary>
    /// Upscale + contrast in one pass, ready to write. The WinUI caller uses this.
    /// </summary>
    public static (byte[] Bytes, PixelSize Size) Enhance(byte[] pngBytes, double upscale)
    {
        // The image is disposed when the method ends, so its size is read here; it is the upscaled
        // size, e.g. 400x60 at 1.5 gives 600x90.
        using var image = EnhanceImage(pngBytes, upscale);
        return (EncodePng(image), new PixelSize(image.Width, image.Height));
    }

    /// <summary>
    /// Decode a PNG crop, clean it up for text recognition, and hand back the live image.
    ///
    /// Gray-first, mirroring what the platform engine measured: the platform recogniser
    /// (Windows.Media.Ocr on Windows, tesseract elsewhere)
    /// lost entire lines in the colour image but read all of them once it
    /// was grayscaled.
    /// </summary>
    public static Image<Rgba32> EnhanceImage(byte[] pngBytes, double upscale)
    {
        // Decoders come from OwnImages, so only PNG, JPEG and BMP bytes load; a decode failure
        // throws before there is an image to dispose.
        var image = Image.Load<Rgba32>(OwnImages, pngBytes);
        try
        {
            image.Mutate(ctx =>
            {
                ctx.Grayscale();
                // Mild contrast bump so antialiased caption edges are sharper for the
                // detector without blowing them out.
                ctx.Contrast(1.10f);
                // A factor within 0.001 of 1 skips the resize. Width and Height are still the
                // decoded size here, since grayscale and contrast keep dimensions, and Max(1, ...)
                // keeps at least one pixel for tiny factors.
                if (Math.Abs(upscale - 1.0) > 0.001)
                {
                    int w = Math.Max(1, (int)Math.Round(image.Width * upscale));
                    int h = Math.Max(1, (int)Math.Round(image.Height * upscale));
                    // Lanczos is the right kernel for upscaling photographic content
                    // and keeps character edges smooth for the detector.
                    ctx.Resize(w, h, KnownResamplers.Lanczos3);
                }
            });
            // Ownership passes to the caller, who must dispose it; only the failure path below
            // disposes here.
            return image;
        }
        catch
        {
            image.Dispose();
            throw;
        }
    }

    /// <summary>
    /// PNG-encode. This is what the rest of the OCR pipeline consumes, so the
    /// engines never need to know which library produced the bytes.
    /// </summary>
    public static byte[] EncodePng(Image<Rgba32> image)
    {
        using var stream = new MemoryStream();
        image.SaveAsPng(stream);
        return stream.ToArray();
    }

    /// <summary>
    /// Crop full-width image rows into a new image, same width. Runs of ink (or
    /// blank) down one side is how broadcast two-column captions are told apart:
    /// cropping each half lets the read follow reading order instead of zigzagging
    /// across the gap.
    /// </summary>
    public static Image<Rgba32> CropRows(Image<Rgba32> image, RowRange rows)
    {
        // End is exclusive: a range ending at 30 fits a 30-row image, while a negative Start, an
        // End past the height or an empty range throws.
        if (rows.Start < 0 || rows.End > image.Height || rows.Count <= 0)
            throw new ArgumentOutOfRangeException(nameof(rows), $"rows {rows} outside an image {image.Height} tall");
        // Clone leaves the source unchanged and returns a new image the caller must dispose.
        return image.Clone(ctx => ctx.Crop(new Rectangle(0, rows.Start, image.Width, rows.Count)));
    }

    /// <summary>
    /// Grayscale in row-major order: the ink map and the nested
    /// re-recognition both want only tonal separation, and row-major is the layout
    /// both callers index with.
    ///
    /// Weights are ITU-R BT.601 (77/256 ≈ 0.299, 150/256 ≈ 0.587, 29/256 ≈ 0.113),
    /// alpha-weighted over white. Transparent pixels are ignored and alpha-blended
    /// pixels weigh less, so anti-aliased caption edges do not invent ink on a clear
    /// plane.
    ///
    /// It is deliberately still the 601-inspired distortion rather than the modern
    /// 709 one (which is 54/183/19 over 256): the published Hebrew accuracy figures
    /// were measured against the ink map this function feeds, so standardising it
    /// is a behaviour change that needs its own REG 1-4 measurement.
    /// </summary>
    public static byte[] GrayPixels(Image<Rgba32> image)
    {
        int w = image.Width;
        var gray = new byte[w * image.Height];

        image.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < accessor.Height; y++)
            {
                Span<Rgba32> row = accessor.GetRowSpan(y);
                int offset = y * w;
                for (int x = 0; x < row.Length; x++)
                {
                    Rgba32 p = row[x];
                    // The weights sum to 256, so opaque white stays 255 after the shift, and the
                    // +128 rounds instead of truncating.
                    int luma = (p.R * 77 + p.G * 150 + p.B * 29 + 128) >> 8;
                    // Blends luma with white by alpha and rounds: black at alpha 128 gives (0 +
                    // 255*127 + 127)/255 = 127, and alpha 0 gives 255 whatever the colour.
                    gray[offset + x] = (byte)((luma * p.A + 255 * (255 - p.A) + 127) / 255);
                }
            }
        });
        return gray;
    }

    /// <summary>
    /// Decoding uses its own Configuration holding only these three formats, separate from
    /// ImageSharp's default one.
    /// </summary>
    private static readonly Configuration OwnImages = SkipMetadata(
        new Configuration(
            new PngConfigurationModule(),
            new JpegConfigurationModule(),
            new BmpConfigurationModule()));

    /// <summary>
    /// Screenshot metadata is useless here and only risks a parse failure, so the PNG and JPEG
    /// decoders skip it; BMP carries none.
    /// </summary>
    private static Configuration SkipMetadata(Configuration configuration)
    {
        configuration.ImageFormatsManager.SetDecoder(PngFormat.Instance, new PngDecoder { IgnoreMetadata = true });
        configuration.ImageFormatsManager.SetDecoder(JpegFormat.Instance, new JpegDecoder { IgnoreMetadata = true });
        return configuration;
    }
}
