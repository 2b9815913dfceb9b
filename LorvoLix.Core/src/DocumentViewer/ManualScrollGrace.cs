/*
 * Holds one deadline. UserScrolled sets it Duration past now, AllowsFollow checks whether now has
 * reached it, and Reset clears it so following resumes at once.
 */
namespace LorvoLix.Core.DocumentViewer;

/// <summary>
/// Keeps the OCR reader from dragging the page underneath someone who has just scrolled
/// it themselves. A deliberate scroll buys a short window in which following is
/// suppressed outright.
/// </summary>
public sealed class ManualScrollGrace
{
    /// <summary>Long enough that one deliberate scroll does not walk the page; short enough
    /// that precise re-aiming an instant later is followed without being noticed.</summary>
    public static readonly TimeSpan Duration = TimeSpan.FromSeconds(4);

    private DateTime _until = DateTime.MinValue;

    public void UserScrolled(DateTime? now = null) =>
        _until = (now ?? DateTime.UtcNow) + Duration;

    public void Reset() => _until = DateTime.MinValue;

    /// <summary>
    /// After a scroll at time t, following is refused until t plus four seconds and allowed from
    /// that instant.
    /// </summary>
    public bool AllowsFollow(DateTime? now = null) => (now ?? DateTime.UtcNow) >= _until;
}
