/*
 * Defines how a reading takes its picture of the screen: a whole display, or a rectangle of one.
 * The platform supplies the implementation; the reading session only awaits the capture.
 */
using LorvoLix.Core.Models;

namespace LorvoLix.Core.Abstractions;

/// <summary>Captures the screen for a read.</summary>
public interface IScreenCapturer
{
    /// <summary>Captures the whole of one display.</summary>
    Task<CaptureResult> CaptureDisplayAsync(int displayId, CancellationToken ct = default);

    /// <summary>Captures a rectangle, given in screen DIPs, of one display.</summary>
    Task<CaptureResult> CaptureRegionAsync(RectD screenRect, int displayId, CancellationToken ct = default);
}
