/*
 * Draws a key combination as a horizontal row of keycaps with a "+" between neighbours, built from
 * a key list that can also come from a stored Hotkey or a text spelling through KrKeys.Of. The
 * constructor taking the list does all the work: it builds the spoken form once, adds the caps and
 * separators, and names the group. That one stored spoken string serves as the automation name, as
 * SpokenText and as the text the automation peer reports.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using LorvoLix.Core.Design;
using LorvoLix.Core.Settings;

namespace LorvoLix.App.UI.Kit;

/// <summary>
/// A keyboard shortcut combination such as "Ctrl+C" or "Alt+Shift+B", drawn as one keycap per key
/// joined by "+", always left to right. The spoken form and the drawn form come from the same list
/// of keys, so they always describe the same combination.
///
/// By default the caps are not lit; <paramref name="isLit" /> lights them.
/// </summary>
public class KrShortcut : StackPanel
{
    /// <summary>
    /// Computed once in the constructor and never changed afterwards, so every reader of the spoken
    /// form gets the same string.
    /// </summary>
    private readonly string _spoken;

    /// <summary>
    /// One stored hotkey setting, drawn the way <see cref="KrKeys" /> spells it.
    /// </summary>
    public KrShortcut(Hotkey hotkey, bool isLit = false) : this(KrKeys.Of(hotkey), isLit)
    {
    }

    /// <summary>
    /// One combination spelled as text ("Ctrl+Shift+C"), split into keycaps.
    /// </summary>
    public KrShortcut(string combination, bool isLit = false) : this(KrKeys.Of(combination), isLit)
    {
    }

    public KrShortcut(IReadOnlyList<string> keys, bool isLit = false)
    {
        // A null list throws here, before any child is added. An empty list adds no children at
        // all.
        ArgumentNullException.ThrowIfNull(keys);

        Keys = keys;
        _spoken = KrKeys.Spoken(keys);

        // The spoken string and the drawing stay in lockstep however a caller builds the list.
        Orientation = Orientation.Horizontal;
        // Forced left to right so a right-to-left owner does not reverse the order of the caps.
        FlowDirection = FlowDirection.LeftToRight;
        VerticalAlignment = VerticalAlignment.Center;

        for (var i = 0; i < keys.Count; i++)
        {
            // The separator goes before every cap except the first, so n keys give n - 1
            // separators. For example, Ctrl, Shift and C give five children: cap, "+", cap, "+",
            // cap.
            if (i > 0)
            {
                var glue = KrType.Text("+", KrTextStyle.Callout, KrColor.LabelTertiary, wrap: false);
                glue.VerticalAlignment = VerticalAlignment.Center;
                glue.Margin = KrLayout.Pad(4, 0);

                // In High Contrast the separator takes the system's window text color.
                if (KrTheme.IsHighContrast)
                {
                    glue.Foreground = System.Windows.SystemColors.WindowTextBrush;
                }

                Children.Add(glue);
            }

            // Every cap gets the same isLit value, so a combination is lit or unlit as a whole.
            Children.Add(new KrKeycap(keys[i], isLit));
        }

        // The caps render the glyphs, the group speaks the text: one name for the whole
        // combination, never one per cap, and that name is the spoken form.
        AutomationProperties.SetName(this, _spoken);
    }

    /// <summary>
    /// The combination in drawn order, one entry per keycap.
    /// </summary>
    public IReadOnlyList<string> Keys { get; }

    /// <summary>
    /// The combination the way a person says it: the automation name of the group, and what a test
    /// reads back.
    /// </summary>
    public string SpokenText => _spoken;

    /// <summary>
    /// Exposes the combination to automation as text, read from the spoken form.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new KrTextPeer(this, () => _spoken);
}
