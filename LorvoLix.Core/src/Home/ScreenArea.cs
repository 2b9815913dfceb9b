/*
 * Holds a monitor rectangle as a plain value whose derived Right and Bottom edges the window
 * placement code clamps against.
 */
namespace LorvoLix.Core.Home;

/// <summary>
/// One display's rectangle in the coordinate space the platform reports monitor bounds in.
/// It is a plain value, so the placement logic can be unit-tested without any platform's own
/// screen type.
/// </summary>
public readonly record struct ScreenArea(double Left, double Top, double Width, double Height)
{
    public double Right => Left + Width;
    public double Bottom => Top + Height;
}
