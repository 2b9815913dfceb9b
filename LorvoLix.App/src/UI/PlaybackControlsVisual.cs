/*
 * Builds a preview of the player pill that cannot be used as a control. It takes a fixed preview
 * state from PlayerPill and scales it only when asked. It then turns off hit testing on the root
 * and focus on the root and on every logical descendant, so the preview never takes a click or
 * keyboard focus.
 */
using System.Collections.Generic;
using LorvoLix.App.UI.Kit;
using LorvoLix.App.UI.Player;
using LorvoLix.Core.Design;
using System.Windows;
using System.Windows.Media;

namespace LorvoLix.App.UI;

internal static class PlaybackControlsVisual
{
    public static FrameworkElement PreviewPill(double scale = 1)
    {
        var bar = PlayerPill.Preview(isReading: true, isPaused: false, isPreparing: false, 0.40, 1.2, "Carmit");
        // The 0.001 tolerance means a scale of 1, or within rounding of it, adds no layout
        // transform.
        if (System.Math.Abs(scale - 1) > 0.001)
            bar.LayoutTransform = new ScaleTransform(scale, scale);
        bar.IsHitTestVisible = false;
        bar.Focusable = false;
        // Hit testing switched off on the root already covers its subtree, but Focusable is set
        // per element, so each descendant has to be cleared on its own.
        foreach (var child in Descendants<UIElement>(bar))
            child.Focusable = false;
        return bar;
    }

    /// <summary>
    /// Walks the logical tree depth-first with an explicit stack and yields lazily as the caller
    /// enumerates. The root itself is never yielded, and children that are not DependencyObjects,
    /// such as plain strings, are skipped.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<T> Descendants<T>(DependencyObject root)
        where T : DependencyObject
    {
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            foreach (var child in LogicalTreeHelper.GetChildren(node))
            {
                if (child is not DependencyObject d) continue;
                if (d is T t) yield return t;
                stack.Push(d);
            }
        }
    }
}
