/*
 * Types dictated text where the caret is. CaptureAsync notes the window in front when the key
 * goes down and, off the UI thread, its focused element; InsertAsync later gives that window the
 * foreground back, waits for the shortcut's modifiers to be let go and types the text as Unicode
 * key strokes, a line break as Enter. CharacterBeforeCaretAsync reads the character before the
 * caret through the element's UI Automation text, so the text can be spaced against it. What
 * cannot be typed goes to the clipboard through Copy, and the outcome says which happened.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Text;
using LorvoLix.Core.Dictation;

namespace LorvoLix.App.Platform;

/// <summary>Puts text at the caret of another program, or on the clipboard when it cannot.</summary>
internal static class TextInserter
{
    /// <summary>How long a window given back the foreground has to take it.</summary>
    private static readonly TimeSpan FocusPatience = TimeSpan.FromMilliseconds(150);

    /// <summary>The window and element the text is meant for, as they were when the key went down.</summary>
    /// <param name="Window">The top-level window that was in front.</param>
    /// <param name="Element">Its focused element, when UI Automation could name it.</param>
    internal sealed record Target(nint Window, AutomationElement? Element);

    /// <summary>What became of the text.</summary>
    internal enum Outcome
    {
        /// <summary>Typed at the caret.</summary>
        Typed,
        /// <summary>Not typed; it is on the clipboard.</summary>
        Copied,
        /// <summary>Neither typed nor copied.</summary>
        Lost,
    }

    /// <summary>
    /// The window in front now and its focused element; null when no window is in front. The
    /// window is read at once, the element in the background.
    /// </summary>
    public static Task<Target?> CaptureAsync()
    {
        var window = GetForegroundWindow();
        if (window == 0) return Task.FromResult<Target?>(null);
        return Task.Run<Target?>(() => new Target(window, FocusedElement()));
    }

    private static AutomationElement? FocusedElement()
    {
        try { return AutomationElement.FocusedElement; }
        catch (Exception ex) when (ex is ElementNotAvailableException or COMException or InvalidOperationException)
        {
            return null;
        }
    }

    /// <summary>
    /// The character just before the caret: Start at the beginning of the text, Unknown when the
    /// element offers no text to read.
    /// </summary>
    public static Task<CaretContext> CharacterBeforeCaretAsync(Target target) => Task.Run<CaretContext>(() =>
    {
        try
        {
            if (target.Element is not { } element || !element.TryGetCurrentPattern(TextPattern.Pattern, out var pattern))
                return new CaretContext.Unknown();
            var selection = ((TextPattern)pattern).GetSelection();
            if (selection.Length == 0) return new CaretContext.Unknown();
            var before = selection[0].Clone();
            // Collapsed onto the selection's start, then stretched one character back.
            before.MoveEndpointByRange(TextPatternRangeEndpoint.End, before, TextPatternRangeEndpoint.Start);
            if (before.MoveEndpointByUnit(TextPatternRangeEndpoint.Start, TextUnit.Character, -1) == 0)
                return new CaretContext.Start();
            return before.GetText(1) is { Length: 1 } text ? new CaretContext.After(text[0]) : new CaretContext.Unknown();
        }
        catch (Exception ex) when (ex is ElementNotAvailableException or COMException or InvalidOperationException)
        {
            return new CaretContext.Unknown();
        }
    });

    /// <summary>
    /// Types <paramref name="text"/> into the target window. Copied when the window cannot be
    /// brought back or the key strokes are refused (a program running as administrator refuses
    /// them).
    /// </summary>
    public static async Task<Outcome> InsertAsync(Target target, string text)
    {
        if (GetForegroundWindow() != target.Window)
        {
            SetForegroundWindow(target.Window);
            await Task.Delay(FocusPatience);
            if (GetForegroundWindow() != target.Window)
                return Copy(text, "the window it was meant for is not in front");
        }
        // A Ctrl or Alt still held from the shortcut would turn the letters into commands.
        await SelectionReader.WaitForModifiersReleasedAsync(TimeSpan.FromSeconds(2));

        var inputs = new List<Input>(text.Length * 2);
        foreach (var c in text)
        {
            if (c == '\r') continue;
            if (c == '\n')
            {
                inputs.Add(Key(VkReturn, '\0', up: false));
                inputs.Add(Key(VkReturn, '\0', up: true));
                continue;
            }
            inputs.Add(Key(0, c, up: false));
            inputs.Add(Key(0, c, up: true));
        }
        var sent = SendInput((uint)inputs.Count, inputs.ToArray(), Marshal.SizeOf<Input>());
        if (sent == inputs.Count) return Outcome.Typed;
        // When only part was taken, the whole text is copied so the rest is not lost.
        Diagnostics.Log($"[dictation] {sent} of {inputs.Count} key strokes were taken ({Marshal.GetLastWin32Error()})");
        return Copy(text, "the window did not take the key strokes");
    }

    /// <summary>Puts the text on the clipboard: Copied, or Lost when the clipboard refused it.</summary>
    public static Outcome Copy(string text, string reason)
    {
        try
        {
            Clipboard.SetText(text);
            Diagnostics.Log($"[dictation] the text was copied instead of typed: {reason}");
            return Outcome.Copied;
        }
        catch (Exception ex) when (ex is ExternalException or InvalidOperationException or ArgumentException)
        {
            Diagnostics.Log($"[dictation] the text could not be typed ({reason}) or copied: {ex.Message}");
            return Outcome.Lost;
        }
    }

    /// <summary>
    /// Presses the keys down in order and lets them go in reverse, as one input sequence; false
    /// when Windows did not take all of it.
    /// </summary>
    internal static bool Press(params ushort[] keys)
    {
        var inputs = keys.Select(k => Key(k, '\0', up: false)).Concat(keys.Reverse().Select(k => Key(k, '\0', up: true))).ToArray();
        return SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) == inputs.Length;
    }

    private const ushort VkReturn = 0x0D;
    private const uint InputKeyboard = 1;
    private const uint KeyEventKeyUp = 0x0002;
    private const uint KeyEventUnicode = 0x0004;

    private static Input Key(ushort key, char character, bool up) => new()
    {
        Type = InputKeyboard,
        Union = new InputUnion
        {
            Keyboard = new KeyboardInput
            {
                VirtualKey = key,
                ScanCode = character,
                Flags = (key == 0 ? KeyEventUnicode : 0) | (up ? KeyEventKeyUp : 0),
            },
        },
    };

    [StructLayout(LayoutKind.Sequential)]
    private struct Input
    {
        public uint Type;
        public InputUnion Union;
    }

    /// <summary>The INPUT union: as large as its mouse member, which sets the size Windows expects.</summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion
    {
        [FieldOffset(0)] public MouseInput Mouse;
        [FieldOffset(0)] public KeyboardInput Keyboard;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MouseInput
    {
        public int X;
        public int Y;
        public uint Data;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct KeyboardInput
    {
        public ushort VirtualKey;
        public ushort ScanCode;
        public uint Flags;
        public uint Time;
        public IntPtr ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint count, Input[] inputs, int size);

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetForegroundWindow(nint hwnd);
}
