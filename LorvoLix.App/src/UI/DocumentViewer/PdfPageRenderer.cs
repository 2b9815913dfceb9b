/*
 * Renders document pages and single pictures into WPF bitmaps and encoded bytes. When the platform
 * reports Pdfium available, a PDF page is drawn through one document that is opened lazily under a
 * lock and kept until Close. Otherwise Windows.Data.Pdf renders PNG bytes from a lazily loaded
 * document, and RenderAsync decodes those bytes into a frozen bitmap. A picture is decoded once
 * into a shared task, shrunk to the requested width, and encoded as PNG, or as JPEG flattened onto
 * white when it is a photo or its PNG is too large. Close releases the Pdfium document off the
 * calling thread, and Dispose also stops any later reopen.
 */
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows.Media.Imaging;
using Windows.Data.Pdf;
using Windows.Storage;
using Windows.Storage.Streams;
using LorvoLix.Core;
using LorvoLix.Core.DocumentViewer;
using PixelFormats = System.Windows.Media.PixelFormats;
using Transform = System.Windows.Media.Transform;
using Pdfium = LorvoLix.App.Platform.Pdfium;

namespace LorvoLix.App.UI.DocumentViewer;

//Draws the document one page at a time, and only when asked. The renderer keeps one Pdfium document open from the first draw until it is closed, so a page that has been turned is not reopened.
public sealed class PdfPageRenderer : IDisposable
{
        private readonly string _path;
        private readonly bool _isImage;
        /// <summary>
        /// Started by the first fallback render and then kept, so every later fallback call awaits
        /// the same load; a load that failed stays cached as a null result.
        /// </summary>
        private Task<PdfDocument?>? _document;
        /// <summary>
        /// Read and written only under _pdfiumGate, together with _pdfiumFailed, so a draw never
        /// sees a document that Close has already taken away.
        /// </summary>
        private Pdfium.Document? _pdfium;
        /// <summary>
        /// Records that opening returned null, so OpenPdfium stops retrying until Close clears it.
        /// </summary>
        private bool _pdfiumFailed;
        /// <summary>
        /// Once set, OpenPdfium returns null, so nothing is opened after Dispose even though Close
        /// clears the failure flag.
        /// </summary>
        private bool _disposed;

        //Pictures larger than this in area are scaled down while decoding.
        public const long MaxPicturePixels = 16_000_000;
        /// <summary>
        /// Holds the single decode of the picture; Picture creates it under _pictureGate and
        /// nothing clears it, so a failed decode is not retried.
        /// </summary>
        private Task<System.Windows.Media.Imaging.BitmapSource?>? _picture;

        /// <summary>
        /// Held only for quick reads and writes of the fields; opening and disposing happen outside
        /// it, so a slow Pdfium open never blocks Close.
        /// </summary>
        private readonly object _pdfiumGate = new();
        private readonly object _pictureGate = new();

        public PdfPageRenderer(string path, bool isImage)
        {
            _path = path;
            _isImage = isImage;
        }

        public string SourcePath => _path;
        public bool IsImage => _isImage;

        //Releases the document; the renderer can be reused after this.
        public void Close()
        {
            // The document is taken out under the lock and disposed afterwards on the thread pool,
            // so Close returns without waiting for the release; the failure flag is cleared so
            // that a later draw may try to open the file again.
            Pdfium.Document? pdfium;
            lock (_pdfiumGate)
            {
                pdfium = _pdfium;
                _pdfium = null;
                _pdfiumFailed = false;
            }
            if (pdfium != null)
                _ = System.Threading.Tasks.Task.Run(pdfium.Dispose);
        }

        public void Dispose()
        {
            // The flag is set before Close, so an OpenPdfium racing with Dispose disposes what it
            // opens instead of storing it.
            lock (_pdfiumGate) _disposed = true;
            Close();
        }

        //Draws one page; a picture has only page 0. The token stops a Pdfium draw that nobody is waiting for.
        public async Task<System.Windows.Media.Imaging.BitmapSource?> RenderAsync(int index, int pixelWidth, CancellationToken ct = default)
        {
                // For a picture, any index other than 0 gives null; ConfigureAwait(true) brings
                // the result back to the caller's context, such as the UI thread.
                if (_isImage)
                        return index == 0 ? await Picture().ConfigureAwait(true) : null;

                //Pdfium draws the page when it is available; Windows.Data.Pdf is the fallback.
                if (Pdfium.IsAvailable)
                        return await Task.Run(() => Draw(index, pixelWidth, ct)).ConfigureAwait(true);

                // The fallback path goes through PNG bytes, so the page is encoded by
                // Windows.Data.Pdf and decoded again here.
                byte[]? png = await RenderPngAsync(index, pixelWidth).ConfigureAwait(true);
                if (png == null) return null;
                // A PNG that cannot be decoded yields null, the same as a page that could not be
                // rendered.
                try
                {
                        //OnLoad reads the whole stream before EndInit returns, so the bitmap does not hold on to it.
                        var bmp = new System.Windows.Media.Imaging.BitmapImage();
                        bmp.BeginInit();
                        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bmp.StreamSource = new MemoryStream(png);
                        bmp.EndInit();
                        // Freezing makes the bitmap read-only, so threads other than the one that
                        // built it can use it.
                        bmp.Freeze();
                        return bmp;
                }
                catch (Exception ex) when (ex is NotSupportedException or IOException or InvalidOperationException or ArgumentException) { return null; }
        }

        //The image a recogniser reads: PNG for rendered pages, PNG or JPEG for pictures.
        public async Task<PageImage?> RenderPageImageAsync(int index, int pixelWidth)
        {
                // PDF pages always go out as PNG here, whatever their size; only pictures pass
                // through the JPEG size limit in ForRecognition.
                if (!_isImage)
                        return PageImage.FromPng(await RenderPngAsync(index, pixelWidth).ConfigureAwait(true));

                if (index != 0) return null;
                var picture = await Picture().ConfigureAwait(true);
                if (picture == null) return null;
                // The extension is compared without its dot and in lower case, so photo.JPG counts
                // as jpg.
                var photo = PhotoExtensions.Contains(Path.GetExtension(_path).TrimStart('.').ToLowerInvariant());
                return await Task.Run(() => ForRecognition(picture, pixelWidth, photo)).ConfigureAwait(true);
        }

        //Above 8 MB the frame goes out as JPEG at 90, with the quality stepping down if that is still over the limit.
        private const int MaxLosslessBytes = 8 * 1024 * 1024;
        private const int JpegQuality = 90;
        /// <summary>
        /// Tried in order after quality 90 until the bytes fit; the quality-50 result is returned
        /// whatever its size.
        /// </summary>
        private static readonly int[] LowerJpegQualities = [80, 65, 50];

        //Photos are delivered as JPEG straight away.
        private static readonly HashSet<string> PhotoExtensions = new(StringComparer.Ordinal) { "jpg", "jpeg", "heic", "heif" };

        public async Task<byte[]?> RenderPngAsync(int index, int pixelWidth)
        {
                if (_isImage)
                {
                        if (index != 0) return null;
                        var picture = await Picture().ConfigureAwait(true);
                        if (picture == null) return null;
                        // A picture is shrunk to the width and encoded losslessly; this path has
                        // no JPEG size limit.
                        return await Task.Run(() => Png(Scaled(picture, pixelWidth))).ConfigureAwait(true);
                }
                if (Pdfium.IsAvailable)
                        return await Task.Run(() =>
                        {
                                // No cancellation token is passed, so this draw always runs to
                                // completion.
                                var picture = Draw(index, pixelWidth, CancellationToken.None);
                                return picture == null ? null : Png(picture);
                        }).ConfigureAwait(true);
                var document = await (_document ??= Open(_path)).ConfigureAwait(true);
                // Casting to uint turns a negative index into a huge value, so one comparison
                // rejects both negative and too-large indices.
                if (document == null || (uint)index >= document.PageCount) return null;
                // The page, the WinRT stream and the copy are disposed in the finally block on
                // every path, including the error return.
                PdfPage? page = null;
                InMemoryRandomAccessStream? output = null;
                MemoryStream? input = null;
                try
                {
                        page = document.GetPage((uint)index);
                        output = new InMemoryRandomAccessStream();
                        try
                        {
                                await page.RenderToStreamAsync(output, new Windows.Data.Pdf.PdfPageRenderOptions { DestinationWidth = (uint)pixelWidth });
                                // The rendered stream's size presizes the buffer, so the copy does
                                // not have to grow it.
                                input = new MemoryStream((int)output.Size);
                                await output.AsStreamForRead().CopyToAsync(input).ConfigureAwait(true);
                                return input.ToArray();
                        }
                        catch (Exception ex) when (ex is NotSupportedException or IOException or ArgumentException or COMException or System.Runtime.InteropServices.SEHException or InvalidOperationException)
                        {
                                Diagnostics.Log("[documents] a page could not be rendered: " + ex.Message);
                                return null;
                        }
                }
                finally { input?.Dispose(); output?.Dispose(); page?.Dispose(); }
        }

        //The picture is decoded once and shared by every caller.
        private Task<BitmapSource?> Picture()
        {
                // The lock makes the first caller start the decode and hands every concurrent
                // caller that same task.
                lock (_pictureGate)
                        return _picture ??= Task.Run<BitmapSource?>(() => DecodePicture(_path));
        }

        private static PageImage ForRecognition(BitmapSource picture, int pixelWidth, bool photo)
        {
                var bitmap = Scaled(picture, pixelWidth);
                var bytes = photo ? Jpeg(bitmap, JpegQuality) : Png(bitmap);
                // Example: a 10 MB PNG is over the 8 MB limit, so it is re-encoded as JPEG at 90;
                // if that still gives 9 MB, the loop tries 80 and stops at the first quality that
                // fits. A photo skips PNG and starts at JPEG 90.
                if (!photo && bytes.Length > MaxLosslessBytes)
                        bytes = Jpeg(bitmap, JpegQuality);
                foreach (var quality in LowerJpegQualities)
                {
                        if (bytes.Length <= MaxLosslessBytes) break;
                        bytes = Jpeg(bitmap, quality);
                }
                // The reported size is that of the scaled bitmap, not of the decoded picture.
                return new(bytes, bitmap.PixelWidth, bitmap.PixelHeight);
        }

        //Shrinks a picture to the requested width; it is never enlarged.
        private static BitmapSource Scaled(BitmapSource picture, int pixelWidth)
        {
                // A width of zero or less means no limit. Example: a 3000-pixel-wide picture asked
                // for at 1500 gets scale 0.5 in both directions, which keeps its aspect ratio.
                if (picture.PixelWidth <= pixelWidth || pixelWidth <= 0) return picture;
                var scale = (double)pixelWidth / picture.PixelWidth;
                var scaled = new TransformedBitmap(picture, new System.Windows.Media.ScaleTransform(scale, scale));
                // Frozen because it is built on a pool thread and read elsewhere.
                scaled.Freeze();
                return scaled;
        }

        private BitmapSource? Draw(int index, int pixelWidth, CancellationToken ct)
        {
                try
                {
                        // A request cancelled before it reached the thread pool returns without
                        // opening the document, and a cancellation during the draw also ends as
                        // null.
                        if (ct.IsCancellationRequested) return null;
                        var document = OpenPdfium();
                        // OpenPdfium gives null after Dispose or after a failed open, and that
                        // null passes straight through.
                        return document?.Render(index, pixelWidth, ct);
                }
                catch (OperationCanceledException) { return null; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or OutOfMemoryException or InvalidOperationException)
                {
                        Diagnostics.Log("[documents] a page could not be drawn: " + ex.Message);
                        return null;
                }
        }

        //The document is opened once and kept until Close; a document that failed to open is not tried again.
        private Pdfium.Document? OpenPdfium()
        {
                lock (_pdfiumGate)
                {
                        if (_disposed || _pdfiumFailed) return null;
                        if (_pdfium != null) return _pdfium;
                }
                // Opening happens outside the lock, so two threads may open the file at once; the
                // second lock decides which copy is kept.
                var opened = Pdfium.Document.Open(_path);
                Pdfium.Document? discard = null;
                Pdfium.Document? result;
                lock (_pdfiumGate)
                {
                        // If another thread stored a document first, that one is returned and this
                        // copy is disposed; after Dispose the copy is disposed and null is
                        // returned.
                        if (_disposed || _pdfium != null)
                        {
                                discard = opened;
                                result = _disposed ? null : _pdfium;
                        }
                        else
                        {
                                _pdfium = result = opened;
                                // A null open is remembered, so later calls return null at once
                                // until Close.
                                _pdfiumFailed = opened == null;
                        }
                }
                // Disposal happens after the lock is released.
                discard?.Dispose();
                return result;
        }

        private static async Task<PdfDocument?> Open(string path)
        {
                try
                {
                        // StorageFile needs an absolute path, hence GetFullPath; a failure in
                        // either step is logged and becomes null.
                        var file = await StorageFile.GetFileFromPathAsync(Path.GetFullPath(path));
                        return await PdfDocument.LoadFromFileAsync(file);
                }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or COMException)
                {
                        Diagnostics.Log("[documents] the PDF could not be opened for drawing: " + ex.Message);
                        return null;
                }
        }

        //--- Images ---

        //Large pictures are decoded at a reduced width so they stay under MaxPicturePixels.
        private static BitmapSource? DecodePicture(string path)
        {
                // Reading the size first makes an unreadable file return null before any decode
                // starts.
                if (PixelSizeOf(path) is not (var width, var height)) return null;
                try
                {
                        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
                        bitmap.BeginInit();
                        // OnLoad reads the file completely during EndInit, so the bitmap does not
                        // keep the file open.
                        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        bitmap.CreateOptions = System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile;
                        bitmap.UriSource = new Uri(Path.GetFullPath(path));
                        // Only the width is set, so the height follows the aspect ratio. Example:
                        // 8000 by 6000 is 48,000,000 pixels; sqrt(16/48) is about 0.577, giving
                        // width 4618 and height about 3464, which is just under 16,000,000 pixels.
                        if ((long)width * height > MaxPicturePixels)
                                bitmap.DecodePixelWidth = Math.Max(1, (int)(width * Math.Sqrt((double)MaxPicturePixels / ((long)width * height))));
                        bitmap.EndInit();
                        bitmap.Freeze();
                        return bitmap;
                }
                //A file the codecs cannot read comes back as null.
                catch (Exception ex) when (IsUnreadable(ex))
                {
                        Diagnostics.Log("[documents] the picture could not be decoded: " + ex.Message);
                        return null;
                }
        }

        //Reads the first frame's pixel size without decoding the picture.
        private static (int Width, int Height)? PixelSizeOf(string path)
        {
                try
                {
                        using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                        // DelayCreation and CacheOption.None let the decoder read the frame size
                        // from the header without decoding pixels; the stream closes when the
                        // method returns.
                        var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.DelayCreation | System.Windows.Media.Imaging.BitmapCreateOptions.IgnoreColorProfile, System.Windows.Media.Imaging.BitmapCacheOption.None);
                        if (decoder.Frames.Count == 0) return null;
                        var frame = decoder.Frames[0];
                        // A frame that reports a zero or negative size is treated as unreadable.
                        return frame.PixelWidth <= 0 || frame.PixelHeight <= 0 ? null : (frame.PixelWidth, frame.PixelHeight);
                }
                catch (Exception ex) when (IsUnreadable(ex)) { return null; }
        }

        //The failures that mean a picture cannot be read.
        private static bool IsUnreadable(Exception ex)
        {
                // Both the size probe and the decode use this test, so these failures become null;
                // any other exception reaches the caller.
                return ex is NotSupportedException or IOException or System.IO.FileFormatException or UnauthorizedAccessException or ArgumentException or InvalidOperationException or OverflowException or System.Runtime.InteropServices.COMException;
        }

        //The picture's size in points, three quarters of its pixel size; null when it cannot be read.
        public static (double Width, double Height)? ImageSize(string path) => PixelSizeOf(path) is var (width, height) ? (width * 96d / 128d, height * 96d / 128d) : null;

        private static byte[] Png(BitmapSource frame)
        {
                // Used for both PDF pages and pictures; the encoded bytes are copied out before
                // the stream is disposed.
                var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(frame));
                using var output = new MemoryStream();
                encoder.Save(output);
                return output.ToArray();
        }

        //Flattened onto white first, since JPEG has no alpha channel.
        private static byte[] Jpeg(BitmapSource frame, int quality = JpegQuality)
        {
                // QualityLevel runs from 1 to 100; callers pass 90, 80, 65 or 50.
                var encoder = new System.Windows.Media.Imaging.JpegBitmapEncoder { QualityLevel = quality };
                encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(OnWhite(frame)));
                using var output = new MemoryStream();
                encoder.Save(output);
                return output.ToArray();
        }

        //Formats that may carry transparency are drawn onto white; every other frame is returned as it is.
        private static BitmapSource OnWhite(BitmapSource frame)
        {
                var format = frame.Format;
                // The indexed formats are included because a palette entry may be transparent.
                var transparent = format == PixelFormats.Bgra32 || format == PixelFormats.Pbgra32
                        || format == PixelFormats.Prgba64 || format == PixelFormats.Rgba64
                        || format == PixelFormats.Rgba128Float || format == PixelFormats.Prgba128Float
                        || format == PixelFormats.Indexed8 || format == PixelFormats.Indexed4
                        || format == PixelFormats.Indexed2 || format == PixelFormats.Indexed1;
                if (!transparent) return frame;

                var width = frame.PixelWidth;
                var height = frame.PixelHeight;
                // Pbgra32 has four bytes per pixel, so the stride is the width times 4 and the
                // rows are packed without padding.
                var stride = width * 4;
                var pixels = new byte[stride * height];
                new FormatConvertedBitmap(frame, PixelFormats.Pbgra32, null, 0d).CopyPixels(pixels, stride, 0);
                //Premultiplied colour over white: each channel gains what the alpha leaves uncovered.
                for (var i = 0; i < pixels.Length; i += 4)
                {
                        // A premultiplied channel never exceeds its alpha, so the sum stays within
                        // 255. Example: a pixel with alpha 128 and blue 64 gets blue 64 + 127 =
                        // 191.
                        var uncovered = 255 - pixels[i + 3];
                        pixels[i] = (byte)(pixels[i] + uncovered);
                        pixels[i + 1] = (byte)(pixels[i + 1] + uncovered);
                        pixels[i + 2] = (byte)(pixels[i + 2] + uncovered);
                        pixels[i + 3] = 255;
                }
                // Bgr32 ignores the fourth byte, so the JPEG encoder receives a bitmap without
                // alpha.
                var flattened = BitmapSource.Create(width, height, 96d, 96d, PixelFormats.Bgr32, null, pixels, stride);
                flattened.Freeze();
                return flattened;
        }
}
