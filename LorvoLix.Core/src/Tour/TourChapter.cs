/*
 * Names the four chapters of the guided tour.
 */
namespace LorvoLix.Core.Tour;

/// <summary>
/// One of the four parts of the guided tour.
/// </summary>
public enum TourChapter
{
    Listen,
    Screen,
    Write,
    Documents,

    // The same chapters under the names the tour's welcome page gives them.
    Reading = Listen,
    Practice = Screen,
    Proofreading = Write,
}
