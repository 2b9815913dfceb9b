/*
 * Extension methods give each elevation its shadow numbers: Soft gets blur 3, offset 1 and opacity
 * 0.14, and any other elevation gets 36, 8 and 0.22. Margin therefore comes to ceil(1.5 + 1) = 3
 * for Soft and 26 otherwise.
 */
namespace LorvoLix.Core.Design;

/// <summary>
/// Shadows, as data: blur, vertical offset and opacity for each elevation.
/// </summary>
public static class KrElevations
{
    public static double BlurRadius(this KrElevation elevation) => elevation == KrElevation.Soft ? 3 : 36;

    public static double OffsetY(this KrElevation elevation) => elevation == KrElevation.Soft ? 1 : 8;

    public static double Opacity(this KrElevation elevation) => elevation == KrElevation.Soft ? 0.14 : 0.22;

    /// <summary>
    /// The room a shadow needs around its element: half the blur plus the offset, rounded up.
    /// </summary>
    public static double Margin(this KrElevation elevation) => Math.Ceiling(elevation.BlurRadius() / 2 + elevation.OffsetY());
}
