/*
 * One shortcut row's control on the Shortcuts page: the keys the action is bound to, drawn as
 * keycaps, and a Change button that records the next combination pressed. What is recorded goes to
 * Captured, which binds it; a binding that is refused puts the old keys back through Show.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;

namespace LorvoLix.App.UI;

/// <summary>The keys of one action and the way to change them.</summary>
internal sealed class SettingsHotkeyField : StackPanel
{
    private readonly ContentControl _keys = new() { Focusable = false, VerticalAlignment = VerticalAlignment.Center };
    private readonly HotkeyRecorderButton _change;
    private readonly string _name;

    /// <param name="hotkey">The keys bound now.</param>
    /// <param name="name">The action's name, for the button's accessible name.</param>
    public SettingsHotkeyField(Hotkey hotkey, string name)
    {
        _name = name;
        Orientation = Orientation.Horizontal;
        _change = new HotkeyRecorderButton(hotkey)
        {
            MinWidth = 0,
            Margin = KrLayout.Before(12),
            Face = keys => keys is null ? Loc.L("Press the new keys…") : Loc.L("Change"),
            OnCapture = keys =>
            {
                Draw(keys);
                Captured?.Invoke(keys);
            },
        };
        Children.Add(_keys);
        Children.Add(_change);
        Show(hotkey);
    }

    /// <summary>Called with each combination recorded; the field already shows it.</summary>
    public Action<Hotkey>? Captured { get; set; }

    /// <summary>Shows <paramref name="hotkey"/> as the bound keys.</summary>
    public void Show(Hotkey hotkey)
    {
        _change.SetHotkey(hotkey);
        Draw(hotkey);
    }

    private void Draw(Hotkey hotkey)
    {
        var caps = new KrShortcut(hotkey);
        _keys.Content = caps;
        AutomationProperties.SetName(_change, Loc.L("Change the keys for {0}, now {1}", _name, caps.SpokenText));
    }
}
