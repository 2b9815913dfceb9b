using System.Drawing;

namespace LorvoLix.App.Platform;

/// <summary>
/// A display: its key, work area, scale, and whether it is the primary one.
/// </summary>
internal sealed record MonitorInfo(string Key, Rectangle WorkArea, double Scale, bool IsPrimary);
