/*
 * Binds PdfPig once through reflection and uses that binding to open a PDF, walk its pages in
 * order and read its embedded title. Bind runs lazily on first use of Bound. A failed bind caches
 * a null binding, so IsAvailable reports false and Open and Read throw a component-missing reason
 * instead of a load failure. For each page, PageText first tries WordsToText, which groups words
 * into lines by their box bottoms, and falls back to the page's own text. Errors from opening a
 * document become locked or unreadable reasons through Translate, while a failed page or title
 * read only yields empty text or no title.
 */
using System.Reflection;

namespace LorvoLix.Core.Documents;

/// <summary>
/// The shared reader of the PdfPig component. The component is loaded and bound through
/// reflection, so a missing component is reported as a named reason instead of failing
/// the whole application. <see cref="IsAvailable"/> tells whether the binding succeeded.
/// </summary>
public sealed class PdfPigTextSource : IPdfPageTextSource
{
    /// <summary>
    /// The one shared instance consumers read through.
    /// </summary>
    public static PdfPigTextSource Shared { get; } = new();

    /// <summary>
    /// Bind runs at most once even when several threads ask at the same time, and a null result is
    /// cached as well, so a missing component is never retried during the process's lifetime.
    /// </summary>
    private static readonly Lazy<Binding?> Bound = new(Bind, LazyThreadSafetyMode.ExecutionAndPublication);

    /// <summary>True when the PdfPig component could be loaded and bound.</summary>
    public bool IsAvailable =>
        Bound.Value is not null;

    /// <summary>
    /// Opens one PDF through PdfPig by path, translating a missing component and a locked
    /// or unreadable document into named reasons. The caller owns the returned instance
    /// and disposes it.
    /// </summary>
    internal static object Open(string path)
    {
        var fileName = Path.GetFileName(path);
        var binding = Bound.Value ?? throw DocumentImportException.ComponentMissing(fileName);
        try
        {
            // The array is sized to the bound Open's whole parameter list. Bind only accepts an
            // overload whose first parameter is a string and whose others are all optional, so
            // every slot after the path gets Type.Missing and OptionalParamBinding fills in the
            // defaults.
            var arguments = new object?[binding.Open.GetParameters().Length]; arguments[0] = path;
            for (var i = 1; i < arguments.Length; i++) arguments[i] = Type.Missing;
            return binding.Open.Invoke(null, BindingFlags.OptionalParamBinding, null, arguments, null)
                ?? throw DocumentImportException.Unreadable(fileName);
        }
        catch (TargetInvocationException targetInvocation)
        {
            // Reflection wraps the component's own exception, and unwrapping it lets Translate
            // inspect the real exception type's name.
            throw Translate(targetInvocation.InnerException, fileName);
        }
        catch (Exception exception) when (exception is not DocumentImportException)
        {
            // Binding mismatches and bad arguments become Unreadable, and the filter lets an
            // import exception already thrown above pass through unchanged.
            throw DocumentImportException.Unreadable(fileName);
        }
    }

    /// <summary>
    /// Opens the PDF and pulls per-page text plus the embedded title, translating a
    /// missing component and a locked or unreadable document into named, user-safe
    /// reasons. Page order is preserved.
    /// </summary>
    public PdfExtraction Read(string path)
    {
        var fileName = Path.GetFileName(path);
        var binding = Bound.Value ?? throw DocumentImportException.ComponentMissing(fileName);
        object document;
        try
        {
            var arguments = new object?[binding.Open.GetParameters().Length]; arguments[0] = path;
            for (var i = 1; i < arguments.Length; i++) arguments[i] = Type.Missing;
            document = binding.Open.Invoke(null, BindingFlags.OptionalParamBinding, null, arguments, null)
                ?? throw DocumentImportException.Unreadable(fileName);
        }
        catch (TargetInvocationException targetInvocation)
        {
            throw Translate(targetInvocation.InnerException, fileName);
        }
        catch (Exception exception) when (exception is not DocumentImportException)
        {
            throw DocumentImportException.Unreadable(fileName);
        }

        // The document is disposed when reading ends, even if a page or title read throws. If the
        // type is not disposable, the cast yields null and using skips disposal.
        using (document as IDisposable)
        {
            // A null or non-int page count reads as zero, which produces an extraction with no
            // pages rather than an error.
            var pageCount = (binding.NumberOfPages.GetValue(document) as int?) ?? 0;
            var pages = new List<string>(Math.Max(0, pageCount));
            // Page numbers start at one, and each page adds exactly one entry, possibly empty, so
            // list index plus one always equals the page number.
            for (var number = 1; number <= pageCount; number++) pages.Add(PageText(binding, document, number));
            return new PdfExtraction(EmbeddedTitle(binding, document), pages);
        }
    }

    /// <summary>Reads one page top→bottom (then left→right within a line) and falls back
    /// to the page's plain text only when that yields nothing.</summary>
    private static string PageText(Binding binding, object document, int number)
    {
        try
        {
            var page = binding.GetPage.Invoke(document, [number]);
            if (page is null) return string.Empty;
            var reordered = WordsToText(binding, page);
            // A null or empty reordering falls through to the page's Text property, which the
            // binding may also lack, giving an empty string.
            if (reordered is { Length: > 0 }) return reordered;
            return binding.PageText?.GetValue(page) as string ?? string.Empty;
        }
        catch (Exception exception) when (exception is TargetInvocationException or InvalidOperationException
            or NotSupportedException or ArgumentException)
        {
            // A page that fails to load or read contributes empty text, so the rest of the
            // document still imports.
            return string.Empty;
        }
    }

    /// <summary>
    /// Returns null when the binding lacks the word members or the page has no non-empty words,
    /// which tells PageText to fall back.
    /// </summary>
    private static string? WordsToText(Binding binding, object page)
    {
        if (binding.GetWords is null || binding.WordText is null || binding.WordBox is null) return null;
        if (binding.GetWords.Invoke(page, null) is not System.Collections.IEnumerable words) return null;
        var all = new List<(double Top, double Left, string Text)>();
        foreach (var word in words)
        {
            if (word is null) continue;
            var text = binding.WordText.GetValue(word) as string;
            if (string.IsNullOrEmpty(text)) continue;
            var box = binding.WordBox.GetValue(word);
            // The box bottom is stored in the tuple's Top slot. PDF coordinates grow upward, so a
            // larger value is higher on the page, and a missing box or coordinate counts as zero.
            var bottom = box is null ? 0d : Convert.ToDouble(binding.BoxBottom?.GetValue(box) ?? 0d);
            var left = box is null ? 0d : Convert.ToDouble(binding.BoxLeft?.GetValue(box) ?? 0d);
            all.Add((bottom, left, text));
        }
        if (all.Count == 0) return null;
        var lines = new List<List<(double Left, string Text)>>();
        var baselines = new List<double>();
        // Words are taken from highest to lowest, and each joins the first line whose first-seen
        // baseline is within 3 units, otherwise it starts a new line. For example, bottoms 700,
        // 698.5 and 690 give two lines: 698.5 is 1.5 from 700 and joins it, while 690 is 10 away
        // and starts its own.
        foreach (var word in all.OrderByDescending(w => w.Top))
        {
            var at = baselines.FindIndex(b => Math.Abs(b - word.Top) <= 3);
            if (at < 0) { baselines.Add(word.Top); lines.Add([]); at = lines.Count - 1; }
            lines[at].Add((word.Left, word.Text));
        }

        // Lines are output highest baseline first and joined by newlines, with each line's words
        // sorted left to right and joined by single spaces.
        return string.Join("\n", lines
            .Select((line, i) => new { Y = baselines[i], Words = line })
            .OrderByDescending(x => x.Y)
            .Select(x => string.Join(" ", x.Words.OrderBy(w => w.Left).Select(w => w.Text))));
    }

    private static string? EmbeddedTitle(Binding binding, object document)
    {
        try
        {
            var information = binding.Information?.GetValue(document);
            if (information is null) return null;
            // Title is looked up on the runtime type of the information object, because the
            // binding holds no member for it.
            var title = information.GetType().GetProperty("Title")?.GetValue(information) as string;
            return DocumentText.NonBlank(title);
        }
        catch (Exception exception) when (exception is TargetInvocationException or NotSupportedException or ArgumentException)
        {
            // A failed title read drops only the title and leaves the page text intact.
            return null;
        }
    }

    /// <summary>
    /// An inner exception whose type name mentions encryption means the document is
    /// locked; anything else is reported as unreadable.
    /// </summary>
    private static DocumentImportException Translate(Exception? inner, string fileName)
    {
        // A null inner exception gives an empty name and so counts as unreadable. The match is
        // case-sensitive, so only a type name containing exactly "Encrypted" maps to Locked.
        var kind = inner?.GetType().Name ?? string.Empty;
        return kind.Contains("Encrypted", StringComparison.Ordinal)
            ? DocumentImportException.Locked(fileName)
            : DocumentImportException.Unreadable(fileName);
    }

    private static Binding? Bind()
    {
        try
        {
            // Any failure to load the assembly or reflect over it returns null, which Bound caches
            // and which callers then report as ComponentMissing.
            var assembly = Assembly.Load(new AssemblyName("UglyToad.PdfPig"));
            var document = assembly.GetType("UglyToad.PdfPig.PdfDocument");
            if (document is null) return null;
            // Matches an Open whose first parameter is a string and whose remaining parameters, if
            // any, are all optional.
            var open = document.GetMethods(BindingFlags.Public | BindingFlags.Static)
                .FirstOrDefault(m => m.Name == "Open" && m.GetParameters() is [{ ParameterType.FullName: "System.String" }, .. { } rest] && rest.All(p => p.IsOptional));
            var numberOfPages = document.GetProperty("NumberOfPages");
            var overloads = document.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .Where(m => m.Name == "GetPage" && m.GetParameters() is [{ ParameterType.FullName: "System.Int32" }])
                .ToArray();
            // Prefers the single-int GetPage overload that returns the content Page type,
            // otherwise takes any single-int overload. Its return type then decides where Text and
            // GetWords are looked up.
            var getPage = overloads.FirstOrDefault(m => m.ReturnType.FullName == "UglyToad.PdfPig.Content.Page")
                ?? overloads.FirstOrDefault();
            // Only these three members are required. The remaining ones may be null, and every
            // reader checks them before use.
            if (open is null || numberOfPages is null || getPage is null) return null;
            var pageType = getPage.ReturnType;
            var getWords = pageType.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(m => m.Name == "GetWords" && m.GetParameters().Length == 0);
            var wordType = assembly.GetType("UglyToad.PdfPig.Content.Word");
            var wordBox = wordType?.GetProperty("BoundingBox");
            return new Binding(open, numberOfPages, getPage,
                document.GetProperty("Information"), pageType.GetProperty("Text"),
                getWords, wordType?.GetProperty("Text"), wordBox,
                wordBox?.PropertyType.GetProperty("Bottom"), wordBox?.PropertyType.GetProperty("Left"));
        }
        catch (Exception)
        {
            return null;
        }
    }

    private sealed record Binding(
        MethodInfo Open, PropertyInfo NumberOfPages, MethodInfo GetPage,
        PropertyInfo? Information, PropertyInfo? PageText,
        MethodInfo? GetWords, PropertyInfo? WordText, PropertyInfo? WordBox,
        PropertyInfo? BoxBottom, PropertyInfo? BoxLeft);
}
