/*
 * Names the player pill's chips that open a panel: the speed, the voice and the more-options
 * menu. The pill raises one when its chip is pressed, and the controller opens that chip's panel.
 */
namespace LorvoLix.App.UI.Player;

/// <summary>A chip of the player pill.</summary>
public enum PlayerChip
{
    Speed,
    Voice,
    More,
}
