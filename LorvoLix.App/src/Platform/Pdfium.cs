/*
 * Draws PDF pages through the native PDFium library that the bblanchon.PDFium package ships. The
 * library is started once, on first use; when it can't be loaded IsAvailable is false and callers
 * fall back to Windows.Data.Pdf. PDFium is not thread-safe, so every call into it, from any
 * document, runs under one lock. A page is drawn onto white into a BGRx bitmap of the requested
 * width, its height following the page's proportions, and copied out into a frozen WPF bitmap.
 */
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace LorvoLix.App.Platform;

/// <summary>PDF page drawing through PDFium.</summary>
internal static class Pdfium
{
    /// <summary>Held around every native call.</summary>
    private static readonly object Gate = new();

    private static readonly Lazy<bool> Started = new(Start);

    /// <summary>Whether the native library loaded and started.</summary>
    public static bool IsAvailable => Started.Value;

    private static bool Start()
    {
        try
        {
            lock (Gate) FPDF_InitLibrary();
            return true;
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException or BadImageFormatException)
        {
            Diagnostics.Log("[documents] PDFium could not be loaded, so pages are drawn by Windows: " + ex.Message);
            return false;
        }
    }

    /// <summary>One open PDF file. Dispose closes it.</summary>
    public sealed class Document : IDisposable
    {
        /// <summary>The tallest or widest page drawn, in pixels, so a huge page can't exhaust memory.</summary>
        private const int MaxPixelSide = 10_000;

        private IntPtr _handle;

        private Document(IntPtr handle, int pageCount)
        {
            _handle = handle;
            PageCount = pageCount;
        }

        public int PageCount { get; }

        /// <summary>Opens the file, or null when PDFium is missing or the file is no PDF it can read
        /// (damaged, or protected by a password).</summary>
        public static Document? Open(string path)
        {
            if (!IsAvailable) return null;
            lock (Gate)
            {
                var handle = FPDF_LoadDocument(Path.GetFullPath(path), null);
                if (handle == IntPtr.Zero)
                {
                    Diagnostics.Log($"[documents] PDFium could not open the document (error {FPDF_GetLastError()})");
                    return null;
                }
                return new Document(handle, FPDF_GetPageCount(handle));
            }
        }

        /// <summary>Draws page <paramref name="index"/> at <paramref name="pixelWidth"/> pixels wide;
        /// null for a page that isn't there. The token is checked before and after the draw.</summary>
        public BitmapSource? Render(int index, int pixelWidth, CancellationToken ct)
        {
            ct.ThrowIfCancellationRequested();
            lock (Gate)
            {
                if (_handle == IntPtr.Zero || (uint)index >= (uint)PageCount) return null;
                var page = FPDF_LoadPage(_handle, index);
                if (page == IntPtr.Zero) return null;
                IntPtr bitmap = IntPtr.Zero;
                try
                {
                    float width = FPDF_GetPageWidthF(page), height = FPDF_GetPageHeightF(page);
                    if (width <= 0 || height <= 0) return null;
                    // A 612 by 792 point page asked for at 1224 pixels is drawn 1224 by 1584.
                    var scale = Math.Min((double)Math.Clamp(pixelWidth, 1, MaxPixelSide) / width, MaxPixelSide / height);
                    var w = Math.Max(1, (int)Math.Round(width * scale));
                    var h = Math.Max(1, (int)Math.Round(height * scale));
                    bitmap = FPDFBitmap_Create(w, h, 0);
                    if (bitmap == IntPtr.Zero) throw new OutOfMemoryException("PDFium could not make a page bitmap.");
                    FPDFBitmap_FillRect(bitmap, 0, 0, w, h, 0xFFFFFFFF);
                    FPDF_RenderPageBitmap(bitmap, page, 0, 0, w, h, 0, RenderAnnotations);
                    ct.ThrowIfCancellationRequested();
                    var stride = FPDFBitmap_GetStride(bitmap);
                    var picture = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr32, null,
                        FPDFBitmap_GetBuffer(bitmap), stride * h, stride);
                    picture.Freeze();
                    return picture;
                }
                finally
                {
                    if (bitmap != IntPtr.Zero) FPDFBitmap_Destroy(bitmap);
                    FPDF_ClosePage(page);
                }
            }
        }

        public void Dispose()
        {
            lock (Gate)
            {
                if (_handle == IntPtr.Zero) return;
                FPDF_CloseDocument(_handle);
                _handle = IntPtr.Zero;
            }
        }
    }

    /// <summary>FPDF_ANNOT: annotations that need no interaction are drawn with the page.</summary>
    private const int RenderAnnotations = 0x01;

    private const string Library = "pdfium";

    [DllImport(Library)] private static extern void FPDF_InitLibrary();
    [DllImport(Library)] private static extern IntPtr FPDF_LoadDocument([MarshalAs(UnmanagedType.LPUTF8Str)] string path, [MarshalAs(UnmanagedType.LPStr)] string? password);
    [DllImport(Library)] private static extern uint FPDF_GetLastError();
    [DllImport(Library)] private static extern void FPDF_CloseDocument(IntPtr document);
    [DllImport(Library)] private static extern int FPDF_GetPageCount(IntPtr document);
    [DllImport(Library)] private static extern IntPtr FPDF_LoadPage(IntPtr document, int index);
    [DllImport(Library)] private static extern void FPDF_ClosePage(IntPtr page);
    [DllImport(Library)] private static extern float FPDF_GetPageWidthF(IntPtr page);
    [DllImport(Library)] private static extern float FPDF_GetPageHeightF(IntPtr page);
    [DllImport(Library)] private static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);
    [DllImport(Library)] private static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
    [DllImport(Library)] private static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int x, int y, int width, int height, int rotate, int flags);
    [DllImport(Library)] private static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);
    [DllImport(Library)] private static extern int FPDFBitmap_GetStride(IntPtr bitmap);
    [DllImport(Library)] private static extern void FPDFBitmap_Destroy(IntPtr bitmap);
}
