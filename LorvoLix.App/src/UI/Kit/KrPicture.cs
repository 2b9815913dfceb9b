/*
 * Wraps an image as the background brush of a Border whose FlowDirection is pinned to
 * left-to-right, so the picture is not mirrored inside a right-to-left panel.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace LorvoLix.App.UI.Kit;

/// <summary>
/// Draws imagery in its intended screen space, independent of the direction the
/// surrounding UI is currently laid out in.
///
/// FlowDirection is inherited, so a right-to-left panel would also mirror every
/// image inside it. The imagery itself keeps natural left-to-right flow.
/// </summary>
public static class KrPicture
{
    public static Border Upright(ImageSource source, Stretch stretch = Stretch.UniformToFill)
    {
        return new()
        {
            FlowDirection = FlowDirection.LeftToRight,
            Background = new ImageBrush(source) { Stretch = stretch },
        };
    }
}
