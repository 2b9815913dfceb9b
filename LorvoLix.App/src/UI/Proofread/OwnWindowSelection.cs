/*
 * Finds the selected text in one of this program's own WPF windows, starting from a window handle.
 * The handle is mapped to its Window, the focused editor is tried first, and then the logical tree
 * is walked lazily for other text boxes, stopping at the first one with a non-empty selection. The
 * result tells a window with no counted box (null text) apart from one whose boxes have nothing
 * selected (empty text).
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;

namespace LorvoLix.App.UI.Proofread;

/// <summary>The selection of LorvoLix's own editors, for reading when grabbing by a control API fails.</summary>
internal static class OwnWindowSelection
{
    /// <summary>What the window offers; <c>Text</c> is null when no box in that window is visible.</summary>
    internal sealed record Found(string? Text);

    /// <summary>The selection in LorvoLix's own window behind the handle, if the handle is one of its windows.</summary>
    public static Found? In(IntPtr hwnd)
    {
        // FromHwnd gives null for a handle that is not a WPF source in this process, so such a
        // handle yields null rather than a Found.
        if (hwnd == IntPtr.Zero || HwndSource.FromHwnd(hwnd)?.RootVisual is not Window window) return null;
        return In(window);
    }

    /// <summary>The selection in the window's focused editor, else in the first visible box that has one.</summary>
    internal static Found In(Window window)
    {
        // The pattern { Length: > 0 } rejects both a null and an empty selection, so the search
        // falls through to the other boxes.
        if (FocusManager.GetFocusedElement(window) is TextBoxBase focused &&
            Selected(focused) is { Length: > 0 } text) return new Found(text);

        var boxless = false;
        foreach (var box in TextBoxes(window))
        {
            // While the window is hidden every box counts; while it is shown, hidden boxes are
            // skipped. Any counted box changes the final result from null text to empty text.
            if (!window.IsVisible || box.IsVisible) boxless = true; else continue;
            if (Selected(box) is { Length: > 0 } found) return new Found(found);
        }
        return new Found(boxless ? "" : null);
    }

    static string Selected(TextBoxBase box) => box switch
    {
        RichTextBox rich => rich.Selection.Text,
        TextBox plain => plain.SelectedText,
        _ => "",
    };

    static IEnumerable<TextBoxBase> TextBoxes(DependencyObject root)
    {
        foreach (var child in LogicalTreeHelper.GetChildren(root))
        {
            // A text box is yielded without searching inside it. Children that are not dependency
            // objects, such as plain strings, are skipped.
            if (child is TextBoxBase box) yield return box;
            else if (child is DependencyObject element)
                foreach (var nested in TextBoxes(element))
                    yield return nested;
        }
    }
}
