/*
 * Names the eight edge and corner positions the small player can pin to; none of them is the
 * centre.
 */
namespace LorvoLix.Core.Player;

/// <summary>
/// The eight places the small player can be pinned to the work area.
/// </summary>
public enum PlayerAnchor
{
    TopLeft,
    Top,
    TopRight,
    Left,
    Right,
    BottomLeft,
    Bottom,
    BottomRight,
}
