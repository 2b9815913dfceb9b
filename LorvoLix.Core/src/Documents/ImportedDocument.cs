/*
 * Packages extracted text as an imported document with a title, sections and optional chapter
 * starts. ImportedDocument drops blank sections, remaps chapter-start indices onto the sections it
 * keeps, and caches their joined text.
 */
namespace LorvoLix.Core.Documents {
    /// <summary>
    /// Title, text sections and optional chapter-start indices; every kept section contains
    /// non-whitespace text, and an all-blank input leaves one empty section.
    /// </summary>
    public sealed class ImportedDocument {
        private string _fullText;
        public string Title { get; }
        public System.Collections.Generic.IReadOnlyList<string> Sections { get; }
        public System.Collections.Generic.IReadOnlyList<int> ChapterStartSections { get; }
        public ImportedDocument(string title, System.Collections.Generic.IEnumerable<string> sections,
            System.Collections.Generic.IEnumerable<int> chapterStartSections = null) {
            Title = title;
            if (chapterStartSections == null) {
                // Without chapter starts, ChapterStartSections stays null.
                string[] compact = sections.Where(s => !string.IsNullOrWhiteSpace(s)).ToArray();
                Sections = compact.Length > 0 ? compact : [string.Empty];
                return;
            }
            // Duplicate indices collapse, and indices matching no non-blank section are ignored.
            var boundaries = new System.Collections.Generic.HashSet<int>(chapterStartSections);
            var kept = new System.Collections.Generic.List<string>();
            var starts = new System.Collections.Generic.List<int>();
            int index = 0;
            foreach (string section in sections) {
                if (!string.IsNullOrWhiteSpace(section)) {
                    // Indices are remapped to positions among kept sections: for ["A", "", "B"]
                    // with starts {0, 2} the result is ["A", "B"] with starts [0, 1]; a start on a
                    // blank section is lost.
                    if (boundaries.Contains(index)) {
                        starts.Add(kept.Count);
                    }
                    kept.Add(section);
                }
                index++;
            }
            Sections = kept.Count > 0 ? kept : new[] { string.Empty };
            // When every section was blank there are no chapter starts, only the empty placeholder
            // section.
            ChapterStartSections = kept.Count > 0 ? starts : null;
        }
        /// <summary>
        /// Computed once on first access and reused.
        /// </summary>
        public string FullText => _fullText ??= string.Join("\n\n", Sections);
        /// <summary>
        /// True only for the placeholder case, since every kept section contains non-whitespace
        /// text.
        /// </summary>
        public bool IsEmpty => string.IsNullOrWhiteSpace(FullText);
    }
}
