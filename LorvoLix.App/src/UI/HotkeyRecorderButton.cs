/*
 * Records a keyboard shortcut on a settings button and turns the key press into a Hotkey. Clicking
 * arms the button and focuses it. While it is armed, OnPreviewKeyDown marks every key handled and
 * asks HotkeyCapture.Read whether the press cancels, completes or still waits for a combination. A
 * capture updates the face, fires OnCapture and disarms. Escape, losing focus or
 * StopRecordingIfArmed disarm and restore the last committed combination.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using LorvoLix.Core.Settings;

namespace LorvoLix.App.UI;

/// <summary>
/// A settings button that records one combination: Enter or Space activate it, the next key
/// is the new hotkey, Escape cancels. While recording it swallows every key so the combination
/// never reaches the rest of the window.
/// </summary>
internal sealed class HotkeyRecorderButton : Button
{
    /// <summary>
    /// The last committed combination; cancelling restores its face.
    /// </summary>
    private Hotkey _hotkey;
    private bool _recording;

    public Action<Hotkey>? OnCapture { get; set; }

    /// <summary>
    /// Supplies the button's content for a combination, or for the recording prompt when given
    /// null; without it the combination's own text shows.
    /// </summary>
    public Func<Hotkey?, object?>? Face { get; set; }

    public bool IsRecording => _recording;

    /// <summary>
    /// The first face is always the combination's text, because Face cannot have been assigned yet.
    /// </summary>
    public HotkeyRecorderButton(Hotkey hotkey)
    {
        _hotkey = hotkey;
        Padding = new Thickness(12, 3, 12, 3);
        MinWidth = 140;
        HorizontalAlignment = HorizontalAlignment.Left;
        Content = hotkey.DisplayString;
        Click += (_, _) => StartRecording();
        // Leaving the button mid-recording cancels it, so an unfocused button never stays armed.
        LostKeyboardFocus += (_, _) =>
        {
            if (_recording)
            {
                StopRecording(restore: true);
            }
        };
    }

    public void SetHotkey(Hotkey hotkey)
    {
        _hotkey = hotkey;
        Content = Face?.Invoke(hotkey) ?? hotkey.DisplayString;
        // The help text is the combination's text even when Face supplies other content.
        AutomationProperties.SetHelpText(this, hotkey.DisplayString);
    }

    public void StopRecordingIfArmed()
    {
        if (_recording)
        {
            StopRecording(restore: true);
        }
    }

    private void StartRecording()
    {
        _recording = true;
        Content = Face?.Invoke(null) ?? Core.Localization.Loc.L("Press shortcut… (Esc to cancel)");
        // Focus makes the following key presses reach this button's OnPreviewKeyDown.
        _ = Focus();
    }

    private void StopRecording(bool restore)
    {
        _recording = false;
        if (restore)
        {
            Content = Face?.Invoke(_hotkey) ?? _hotkey.DisplayString;
        }
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        if (!_recording)
        {
            // When not armed, keys reach the base Button, which is how Enter or Space raise Click
            // and arm recording.
            base.OnPreviewKeyDown(e);
            return;
        }

        // Handle everything while recording.
        e.Handled = true;

        switch (HotkeyCapture.Read(e, out var hotkey))
        {
            case HotkeyCapture.Outcome.Cancelled:
                StopRecording(restore: true);
                break;
            case HotkeyCapture.Outcome.Captured:
                // Order matters: SetHotkey first, then OnCapture may replace the face, e.g. with
                // the old combination after a refusal, and StopRecording without restore keeps
                // whatever face the callback left.
                SetHotkey(hotkey);
                OnCapture?.Invoke(hotkey);
                StopRecording(restore: false);
                break;
            case HotkeyCapture.Outcome.Waiting:
                break; // modifier alone or unmapped key — keep recording
        }
    }
}

/// <summary>
/// Interprets one key press while a hotkey recorder is armed. The system key rescue
/// is the point: while Windows owns the keyboard — the exact moment a hotkey gets remapped —
/// Alt and F10 arrive as <see cref="Key.System"/> with the real key on
/// <see cref="KeyEventArgs.SystemKey"/>, and reading <c>Key</c> alone cannot tell them apart.
/// </summary>
internal static class HotkeyCapture
{
    public enum Outcome
    {
        /// <summary>A modifier alone, or a key the engine cannot arm — keep recording.</summary>
        Waiting,

        /// <summary>Escape — cancel without changing anything.</summary>
        Cancelled,

        /// <summary>A valid combination in <c>hotkey</c>.</summary>
        Captured,
    }

    public static Outcome Read(KeyEventArgs e, out Hotkey hotkey)
    {
        hotkey = default;
        // Under Alt or F10 the key arrives as Key.System with the real key on SystemKey, e.g.
        // Alt+K is read as K.
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (key == Key.Escape)
        {
            return Outcome.Cancelled;
        }

        // Only Ctrl, Alt, Shift or Windows keeps waiting for the key that completes the
        // combination.
        if (IsModifier(key))
        {
            return Outcome.Waiting;
        }

        // Modifiers come from the live keyboard state, not the event; e.g. Ctrl+Shift+R becomes
        // Control|Shift with R's virtual-key code.
        var captured = new Hotkey(MapModifiers(Keyboard.Modifiers), (uint)KeyInterop.VirtualKeyFromKey(key));
        if (!captured.IsRecordable)
        {
            return Outcome.Waiting; // unmapped key: keep recording, never arm a combination the engine refuses
        }

        hotkey = captured;
        return Outcome.Captured;
    }

    private static bool IsModifier(Key key) =>
        key is Key.LeftAlt or Key.RightAlt
            or Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin
            or Key.System;

    /// <summary>
    /// Each WPF modifier flag maps to its own HotkeyModifiers flag; with none held the result is
    /// None.
    /// </summary>
    private static HotkeyModifiers MapModifiers(ModifierKeys mods)
    {
        var result = HotkeyModifiers.None;
        if (mods.HasFlag(ModifierKeys.Control))
        {
            result |= HotkeyModifiers.Control;
        }

        if (mods.HasFlag(ModifierKeys.Alt))
        {
            result |= HotkeyModifiers.Alt;
        }

        if (mods.HasFlag(ModifierKeys.Shift))
        {
            result |= HotkeyModifiers.Shift;
        }

        if (mods.HasFlag(ModifierKeys.Windows))
        {
            result |= HotkeyModifiers.Win;
        }

        return result;
    }
}
