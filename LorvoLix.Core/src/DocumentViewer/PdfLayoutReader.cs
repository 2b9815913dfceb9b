/*
 * Opens a PDF through PdfPig and walks its pages in order, handing each page's size and letters to
 * a callback; the title and a flattened bookmark list are read only after every page has gone
 * through. Read gathers those streamed pages into one list. Letter geometry comes from a delegate
 * compiled once per letter type and cached in a shared dictionary, with dynamic member access when
 * compiling fails. Place turns a letter's corners into top-left coordinates on the cropped,
 * rotated page. Library and binding errors while reading become
 * DocumentImportException.Unreadable, while title and bookmark errors only yield null or an empty
 * list.
 */
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using LorvoLix.Core.Documents;
using LorvoLix.Core.Models;

namespace LorvoLix.Core.DocumentViewer;

/// <summary>Reads per-glyph geometry from a PDF through PdfPig.
///
/// PdfPig is already this application's extraction engine and is a page library rather
/// than a viewer; it is used here only to answer geometry questions. Everything it reports
/// is expressed in a bottom-left frame and rotated with the page, because that is PDF's
/// frame — not this application's.
///
/// Letters are read through one compiled, typed reader per letter type, with dynamic
/// member access as the fallback for a type that does not carry the expected members.</summary>
public sealed partial class PdfLayoutReader : IPdfGlyphSource {
    /// <summary>
    /// The class has no instance fields, only the static reader cache, so one shared instance
    /// serves every caller.
    /// </summary>
    public static PdfLayoutReader Shared { get; } = new();

    public PdfGlyphPages Read(string path) {
        var pages = new List<(double Width, double Height, IReadOnlyList<PdfGlyph> Glyphs)>();
        // Pages arrive in ascending order, so appending keeps book order; the index and count are
        // not needed here, and this form cannot be cancelled.
        var (title, bookmarks) = ReadPages(path, (_, _, page) => pages.Add(page), CancellationToken.None);
        return new PdfGlyphPages(title, pages, bookmarks);
    }

    /// <summary>The streaming form: each page is handed to the callback as soon as it is
    /// read, so a caller can work on it while later ones are still being read rather than
    /// waiting for the whole book. A failure in the callback stops the reading and is
    /// rethrown once the document is closed.</summary>
    public (string? Title, IReadOnlyList<(string Title, int Level, int Page)> Bookmarks) ReadPages(
            string path,
            Action<int, int, (double Width, double Height, IReadOnlyList<PdfGlyph> Glyphs)> page,
            CancellationToken ct) {
        // Only the file name goes into the Unreadable error.
        var file = Path.GetFileName(path);
        // Kept as object so disposal and the reflective bookmark lookup work on a static type,
        // while page reading goes through the dynamic alias.
        object document = PdfPigTextSource.Open(path);
        // The callback's exception is captured rather than thrown here, so the filter below cannot
        // turn it into Unreadable, and its stack trace survives the rethrow after disposal.
        System.Runtime.ExceptionServices.ExceptionDispatchInfo? failure = null;
        (string? Title, IReadOnlyList<(string Title, int Level, int Page)> Bookmarks) result =
            (null, Array.Empty<(string, int, int)>());
        try {
            dynamic pdf = document;
            int pages = (int)pdf.NumberOfPages;
            // PdfPig numbers pages from 1 and the callback gets a zero-based index: n = 1 arrives
            // as 0. The loop stops at the first callback failure.
            for (int n = 1; n <= pages && failure == null; n++) {
                // OperationCanceledException is not in the filter below, so cancellation passes
                // through unchanged once the document is disposed.
                ct.ThrowIfCancellationRequested();
                (double Width, double Height, IReadOnlyList<PdfGlyph> Glyphs) read = Page(pdf, n);
                try { page(n - 1, pages, read); }
                catch (Exception e) { failure = System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e); }
            }
            // On a callback failure the result stays (null, empty), but the rethrow below means it
            // is never returned.
            if (failure == null) result = (Title(pdf), Bookmarks(document));
        }
        catch (DocumentImportException) { throw; }
        // Dynamic dispatch throws whatever this surface allows through unchanged — a
        // RuntimeBinderException, or the TargetInvocationException wrapping it when an
        // interface member is invoked — rather than normalising it, and member access on
        // a null result throws reflection's versions of these. None of that may leak.
        catch (Exception e) when (e is System.Reflection.TargetInvocationException
                or InvalidOperationException or ArgumentException
                or Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
                or InvalidCastException or NullReferenceException
                or FormatException or IndexOutOfRangeException) {
            throw DocumentImportException.Unreadable(file);
        }
        finally { (document as IDisposable)?.Dispose(); }
        // Runs after disposal, so the callback's exception leaves with the document already
        // closed.
        failure?.Throw();
        return result;
    }

    // A compiled reader of each letter's position and size, cached per letter type.
    private static readonly ConcurrentDictionary<Type, Func<object, LetterData>?> LetterReaders = new();

    // The typed reader where one could be compiled for this letter type; otherwise the
    // letter's members are read dynamically.
    private static LetterData Letter(object letter) {
        // GetOrAdd also caches a null result, so a type that failed to compile is not retried and
        // always takes the dynamic path.
        if (LetterReaders.GetOrAdd(letter.GetType(), CompileReader) is { } typed) return typed(letter);
        dynamic source = letter;
        var rectangle = source.GlyphRectangle;
        var start = source.StartBaseLine;
        var end = source.EndBaseLine;
        return new LetterData((string)source.Value, (double)rectangle.Left, (double)rectangle.Bottom,
            (double)rectangle.Right, (double)rectangle.Top,
            (double)source.PointSize, (double)start.X, (double)start.Y, (double)end.X, (double)end.Y);
    }

    // One expression tree per letter type, compiled to a typed delegate; null where the
    // type does not carry the members (left on the dynamic path), so a missing
    // member degrades instead of failing the book.
    private static Func<object, LetterData>? CompileReader(Type type) {
        // PropertyOrField throws ArgumentException when the member is absent, which is caught
        // below and turned into null.
        static Expression Get(Expression of, string name) => Expression.PropertyOrField(of, name);
        // The conversion lets float or other numeric members feed the double parameters.
        static Expression Number(Expression of, string name) => Expression.Convert(Get(of, name), typeof(double));
        try {
            var parameter = Expression.Parameter(typeof(object), "letter");
            var source = Expression.Convert(parameter, type);
            var rectangle = Get(source, "GlyphRectangle");
            var start = Get(source, "StartBaseLine");
            var end = Get(source, "EndBaseLine");
            // Assumes the primary constructor is the first one reflection reports; the argument
            // order must match the LetterData declaration.
            var body = Expression.New(typeof(LetterData).GetConstructors()[0],
                Expression.Convert(Get(source, "Value"), typeof(string)),
                Number(rectangle, "Left"), Number(rectangle, "Bottom"), Number(rectangle, "Right"), Number(rectangle, "Top"),
                Number(source, "PointSize"),
                Number(start, "X"), Number(start, "Y"), Number(end, "X"), Number(end, "Y"));
            return Expression.Lambda<Func<object, LetterData>>(body, parameter).Compile();
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or NotSupportedException) {
            // Null sends every letter of this type through the dynamic path in Letter.
            return null;
        }
    }

    /// <summary>
    /// Coordinates stay in PDF's bottom-left, unrotated frame; Size holds the point size.
    /// </summary>
    private readonly record struct LetterData(string Value, double Left, double Bottom, double Right, double Top,
        double Size, double StartX, double StartY, double EndX, double EndY);

    /// <summary>Where one letter sits on the rendered page: its two opposite corners in
    /// the source frame, with crop and rotation applied. Returns the top-left corner and
    /// the size.</summary>
    public static RectD Place(double left, double bottom, double right, double top,
            double cropX, double cropY, double width, double height, int rotation) {
        (double, double) To(double x, double y) {
            // Shifts by the crop origin and flips y. With cropY 0 and height 792, y = 700 gives cy
            // = 92.
            double cx = x - cropX;
            double cy = cropY + height - y;
            // Any other value, including 0, 360 or a negative angle, leaves the point unrotated.
            // At 90 with height 792, (cx 10, cy 92) becomes (700, 10).
            return rotation switch {
                90 => (height - cy, cx),
                180 => (width - cx, height - cy),
                270 => (cy, width - cx),
                _ => (cx, cy)
            };
        }
        // After rotation either corner can land anywhere, hence the min and absolute values. With
        // left 100, bottom 700, right 110, top 712, no crop, height 792 and rotation 0, a = (100,
        // 80) and b = (110, 92), giving (100, 80, 10, 12).
        var a = To(left, top);
        var b = To(right, bottom);
        double x = Math.Min(a.Item1, b.Item1);
        double y = Math.Min(a.Item2, b.Item2);
        return new RectD(x, y, Math.Abs(a.Item1 - b.Item1), Math.Abs(a.Item2 - b.Item2));
    }

    private static string? Title(dynamic document) {
        try {
            // PdfPig surfaces the document information dictionary as Information.Title.
            return DocumentText.NonBlank((string)document.Information.Title);
        }
        catch (Exception e) when (e is Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
                or TargetInvocationException) { return null; }
    }

    // The outline's root bookmarks, flattened to at most three levels, each with the page it
    // opens at. Optional: an invalid bookmark dictionary throws, and that must not fail
    // a book whose text is otherwise readable.
    private static IReadOnlyList<(string Title, int Level, int Page)> Bookmarks(object document) {
        var result = new List<(string, int, int)>();
        try {
            // Reflection is needed because the method returns its result through an out parameter.
            // If PdfPig's bookmark type is not found, MakeByRefType throws NullReferenceException,
            // which is caught below.
            // PdfPig 0.1.16 adds an optional allowContainerNode after the out parameter, so the
            // overload is matched by its first parameter and the rest take their defaults.
            Type byRef = document.GetType().Assembly.GetType("UglyToad.PdfPig.Outline.Bookmarks")!.MakeByRefType();
            MethodInfo? method = document.GetType().GetMethods().FirstOrDefault(m => m.Name == "TryGetBookmarks"
                && m.GetParameters() is [{ } first, .. { } rest] && first.ParameterType == byRef && rest.All(p => p.IsOptional));
            if (method == null) return result;
            // Invoke writes the out value back into this array.
            object?[] arguments = method.GetParameters().Select(p => p.IsOptional ? p.DefaultValue : null).ToArray();
            if (method.Invoke(document, arguments) is not bool found || !found || arguments[0] == null)
                return result;
            dynamic bookmarks = arguments[0]!;
            Walk(bookmarks.Roots, 0);
            void Walk(dynamic nodes, int level) {
                foreach (dynamic node in nodes) {
                    // Caps the total at 500 entries across all levels; each nested loop checks the
                    // count, so every level stops.
                    if (result.Count >= 500) return;
                    string? title = DocumentText.NonBlank((string)node.Title);
                    int target = -1;
                    // Nodes without a page number, for example links to other places, keep -1 and
                    // are skipped, but their children are still walked.
                    try { target = (int)node.PageNumber - 1; }
                    catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
                    if (title != null && target >= 0) result.Add((title, level, target));
                    // Levels 0, 1 and 2 are collected, which is three levels.
                    if (level < 2) Walk(node.Children, level + 1);
                }
            }
        }
        catch (Exception e) when (e is Microsoft.CSharp.RuntimeBinder.RuntimeBinderException
                or TargetInvocationException or InvalidOperationException or ArgumentException
                or NullReferenceException or System.Reflection.AmbiguousMatchException) { }
        // Entries added before a caught exception are kept, so a partly broken outline still
        // yields its readable part.
        return result;
    }
}
