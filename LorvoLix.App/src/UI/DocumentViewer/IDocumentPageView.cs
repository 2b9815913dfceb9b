/*
 * The page surface a DocumentViewerWindow hosts: one element that shows the open document, follows
 * the spoken word, scrolls to a place, zooms, and reports where it is and which word was clicked.
 * FlowPageView lays out flowed text; PdfPageView draws fixed pages.
 */
using System.Windows;
using LorvoLix.Core.DocumentViewer;
using TextRange = LorvoLix.Core.Models.TextRange;

namespace LorvoLix.App.UI.DocumentViewer;

/// <summary>The viewer's page: what the window asks of whichever kind of document is open.</summary>
public interface IDocumentPageView
{
    /// <summary>The element the window puts into its page host.</summary>
    FrameworkElement View { get; }

    /// <summary>The section now on screen.</summary>
    int VisibleSection { get; }

    /// <summary>Fires when another section comes on screen.</summary>
    event Action<int>? VisibleSectionChanged;

    /// <summary>A click asking to be read from: the section and the spoken offset in it.</summary>
    event Action<int, int>? WordClicked;

    /// <summary>Shows the section's page with the given spoken offset in view.</summary>
    void Reveal(int section, int offset);

    /// <summary>Marks the spoken word, and its sentence when there is one, in the section.</summary>
    void Highlight(int section, TextRange word, TextRange? sentence);

    void ClearHighlight();

    /// <summary>Zooms by whole steps: positive is bigger.</summary>
    void Zoom(int steps);

    /// <summary>A section was filled in after the page opened, such as a recognized scan.</summary>
    void SectionUpdated(int section, ReadableDocument document);

    /// <summary>Repaints with the current theme and highlight colour.</summary>
    void Restyle();
}
