/*
 * Lists the open-source software and data LorvoLix is built with, each with its licence and the
 * address where its copyright notice and the licence's full text are kept. Opened from Settings ▸
 * About & privacy; the window belongs to the settings window while that one is visible.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI;

/// <summary>The acknowledgements window.</summary>
internal static class ThirdPartyNoticesWindow
{
    /// <summary>What is bundled, the licence it comes under, and where its notices are.</summary>
    private static readonly (string Name, string Licence, string Url)[] Components =
    [
        ("NAudio", "MIT", "https://github.com/naudio/NAudio"),
        ("NLayer", "MIT", "https://github.com/naudio/NLayer"),
        ("System.Speech", "MIT", "https://github.com/dotnet/runtime"),
        ("ONNX Runtime", "MIT", "https://github.com/microsoft/onnxruntime"),
        ("Whisper.net", "MIT", "https://github.com/sandrohanea/whisper.net"),
        ("whisper.cpp", "MIT", "https://github.com/ggerganov/whisper.cpp"),
        ("Bouncy Castle", "MIT", "https://github.com/bcgit/bc-csharp"),
        ("ImageSharp 2", "Apache-2.0", "https://github.com/SixLabors/ImageSharp"),
        ("PdfPig", "Apache-2.0", "https://github.com/UglyToad/PdfPig"),
        ("PDFium", "BSD-3-Clause, Apache-2.0", "https://pdfium.googlesource.com/pdfium"),
        ("Tesseract OCR", "Apache-2.0", "https://github.com/tesseract-ocr/tesseract"),
        ("CMU Pronouncing Dictionary", "BSD-2-Clause", "https://github.com/cmusphinx/cmudict"),
        ("OpenDyslexic", "SIL Open Font License 1.1", "https://github.com/antijingoist/opendyslexic"),
    ];

    /// <summary>Shows the list, owned by <paramref name="owner"/> when it is visible.</summary>
    public static void Show(Window? owner)
    {
        var window = KrDialog.CreateWindow(Loc.L("Open-source software and licences"), owner);
        var column = KrDialog.Column();
        column.Children.Add(KrDialog.Heading(Loc.L("Open-source software and licences")));
        column.Children.Add(KrDialog.Message(Loc.L("LorvoLix is built with open-source software and data. Their copyright notices and licences.")));

        var list = new StackPanel();
        foreach (var (name, licence, url) in Components)
        {
            var row = KrType.Text(name + " · " + licence, KrTextStyle.Body, KrColor.TextPrimary, true);
            row.Margin = KrLayout.Above(8);
            var address = new Uri(url);
            var link = new Hyperlink(new Run(address.Host + address.AbsolutePath)) { NavigateUri = address };
            link.RequestNavigate += (_, e) => WebLink.Open(e.Uri, "notices");
            var where = KrType.Text(string.Empty, KrTextStyle.CaptionText, KrColor.TextSecondary, true);
            where.Inlines.Add(link);
            list.Children.Add(row);
            list.Children.Add(where);
        }
        column.Children.Add(new ScrollViewer
        {
            Content = list,
            MaxHeight = 420,
            MaxWidth = KrDialog.ColumnWidth,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = KrLayout.Above(8),
        });

        var close = KrDialog.Button(Loc.L("Close"), KrButtonKind.Primary, isDefault: true, isCancel: true);
        close.Click += (_, _) => window.Close();
        column.Children.Add(KrDialog.Buttons(close));
        window.Content = column;
        KrDialog.FocusOnLoad(window, close);
        window.ShowDialog();
    }
}
