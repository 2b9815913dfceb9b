/*
 * PdfDocumentExtractor reads page texts from a page source, normalizes each page, splits only long
 * pages, and builds one ImportedDocument whose title falls back to the file name.
 */
namespace LorvoLix.Core.Documents {
    public sealed record PdfExtraction(string Title, System.Collections.Generic.IReadOnlyList<string> PageTexts);
}
namespace LorvoLix.Core.Documents {
    public sealed class PdfDocumentExtractor : IDocumentTextExtractor {
        private readonly IPdfPageTextSource _source;
        /// <summary>
        /// A null source falls back to the shared PdfPigTextSource instance.
        /// </summary>
        public PdfDocumentExtractor(IPdfPageTextSource source = null) => _source = source ?? PdfPigTextSource.Shared;
        public ImportedDocument Extract(string path) {
            PdfExtraction read = _source.Read(path);
            var pages = new System.Collections.Generic.List<string>(read.PageTexts.Count);
            foreach (string text in read.PageTexts) {
                string normalized = DocumentChunker.Normalize(text);
                // Pages of up to 4400 characters after normalization stay whole, including blank
                // pages, which ImportedDocument later drops; longer pages go through
                // DocumentChunker.Chunk with 2200.
                if (normalized.Length <= 4400) {
                    pages.Add(normalized);
                }
                else {
                    // A page of ordinary length stays one section; an overly long
                    // page is split into smaller sections.
                    pages.AddRange(DocumentChunker.Chunk(normalized, DocumentChunker.DefaultTargetChars));
                }
            }
            // One title for the whole book, not a per-page repetition.
            return new ImportedDocument(DocumentText.NonBlank(read.Title) ?? System.IO.Path.GetFileNameWithoutExtension(path), pages);
        }
    }
}
