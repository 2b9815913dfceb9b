/*
 * Puts a proofread text back in place of the selection it was made from. Capture notes the window
 * the selection was read in and the text that was selected. ReplaceAsync gives that window the
 * foreground back, reads its selection again through the clipboard, and pastes with Ctrl+V only
 * when the same text is still selected (white space and line endings aside), keeping the
 * selection's own leading and trailing white space around the new text. The new text stays on the
 * clipboard afterwards, so a paste the program ignored still leaves it one keystroke away.
 */
using System.Runtime.InteropServices;
using System.Windows;
using LorvoLix.Core.Proofread;

namespace LorvoLix.App.Platform;

/// <summary>Replaces the selection a proofread was made from with the accepted text.</summary>
internal static class SelectionReplacer
{
    /// <summary>How long a window given back the foreground has to take it.</summary>
    private static readonly TimeSpan FocusPatience = TimeSpan.FromMilliseconds(150);

    private const ushort VkControl = 0x11, VkV = 0x56;

    /// <summary>The selection a proofread was made from.</summary>
    /// <param name="Window">The window it was read in.</param>
    /// <param name="Text">The text that was selected.</param>
    internal sealed record Target(nint Window, string Text);

    /// <summary>What became of a replacement.</summary>
    internal enum Outcome
    {
        /// <summary>The new text was pasted over the selection.</summary>
        Pasted,
        /// <summary>The window has nothing selected any more.</summary>
        NothingSelected,
        /// <summary>Something else is selected now.</summary>
        SelectionChanged,
        /// <summary>The window could not be reached, or the paste could not be made.</summary>
        Failed,
    }

    /// <summary>
    /// The selection <paramref name="text"/> in <paramref name="window"/>, or in the window in
    /// front when none is given; null when there is no window or no text.
    /// </summary>
    public static Target? Capture(nint window, string? text)
    {
        var owner = window != 0 ? window : FloatingNative.Foreground();
        return owner == 0 || string.IsNullOrEmpty(text) ? null : new Target(owner, text);
    }

    /// <summary>Pastes <paramref name="text"/> over the target's selection if it is still selected.</summary>
    public static async Task<Outcome> ReplaceAsync(Target target, string text)
    {
        if (FloatingNative.Foreground() != target.Window)
        {
            FloatingNative.Activate(target.Window);
            await Task.Delay(FocusPatience);
            if (FloatingNative.Foreground() != target.Window)
            {
                Diagnostics.Log("[proofread] the window the text came from could not be brought back");
                return Outcome.Failed;
            }
        }

        var selected = await SelectionReader.ReadSelectionAsync();
        if (string.IsNullOrEmpty(selected)) return Outcome.NothingSelected;
        if (!EdgeWhitespace.Same(selected, target.Text)) return Outcome.SelectionChanged;

        try
        {
            Clipboard.SetText(EdgeWhitespace.KeepingEdges(selected, text));
        }
        catch (ExternalException ex)
        {
            Diagnostics.Log($"[proofread] the replacement could not be put on the clipboard: {ex.Message}");
            return Outcome.Failed;
        }
        if (!TextInserter.Press(VkControl, VkV))
        {
            Diagnostics.Log($"[proofread] Ctrl+V was not sent ({Marshal.GetLastWin32Error()})");
            return Outcome.Failed;
        }
        return Outcome.Pasted;
    }
}
