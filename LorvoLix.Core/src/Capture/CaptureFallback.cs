/*
 * Decides, from the Windows build and what the capture API itself reports, which way the screen is
 * captured: Windows.Graphics.Capture where the build can capture a whole monitor, and the GDI copy
 * otherwise. It also says whether the build can leave the reader's own windows out of a capture.
 */
namespace LorvoLix.Core.Capture;

/// <summary>
/// The rules the platform's screen capturer follows when it picks between Windows.Graphics.Capture
/// and the GDI copy of the screen.
/// </summary>
public static class CaptureFallback
{
    /// <summary>The first build (1903) that can make a capture item for a whole monitor.</summary>
    public const int MonitorCaptureBuild = 18362;

    /// <summary>
    /// The first build (2004) where a window can ask to be left out of captures; on older builds
    /// the same request blacks the window out instead.
    /// </summary>
    public const int ExcludeFromCaptureBuild = 19041;

    /// <summary>
    /// Whether Windows.Graphics.Capture can be used: the session says it is supported and the
    /// build can capture a monitor. Build 18363 with support gives true; 17763 gives false.
    /// </summary>
    public static bool WgcUsable(int osBuild, bool sessionSupported) =>
        sessionSupported && osBuild >= MonitorCaptureBuild;

    /// <summary>Whether the reader's own windows can be kept out of a capture on this build.</summary>
    public static bool CanExcludeSelf(int osBuild) => osBuild >= ExcludeFromCaptureBuild;
}
