/*
 * Builds the reminder's two visuals as new WPF elements on every call: the circle through
 * BubbleFace, and the card through Card. Card stacks a header, the reading rows, a hairline and
 * the writing rows inside a floating surface of fixed width. Row builds each line from one content
 * entry plus two optional inputs. The lights decide what is highlighted. The previously lit set
 * decides whether a row's wash fades in or out once the row is loaded. High contrast is checked
 * separately for each element, and accent brushes are swapped for system colours when it is on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;
using LorvoLix.Core.ShortcutsReminder;
using KrColors = LorvoLix.App.UI.Kit.KrColors;

namespace LorvoLix.App.UI.ShortcutsReminder;

/// <summary>
/// The two pieces the Shortcuts reminder puts on screen: the small <b>keyboard
/// helper circle</b> and the card it opens.
/// </summary>
public static class ShortcutsReminderViews
{
    /// <summary>The circle's diameter, in DIPs.</summary>
    public const double Diameter = 42;

    /// <summary>The gap the circle keeps around itself.</summary>
    public const double BubbleMargin = 6;

    /// <summary>The card's width, in DIPs.</summary>
    public const double CardWidth = 320;

    /// <summary>The circle itself.</summary>
    /// <param name="isOpen">Outlined rather than filled, so a sighted user can tell the panel
    /// is up without trusting the mouse is still over it.</param>
    public static BubbleFace Bubble(bool isOpen, bool isMoving, Action? press = null) =>
        new BubbleFace(isOpen, isMoving, press);

    /// <summary>
    /// The reminder card for one layout: two labelled sections of physical shortcuts, a fold
    /// chevron at the top and a <b>hide</b> button for putting the circle away.
    /// </summary>
    /// <param name="lights">What is held and what is lit.</param>
    /// <param name="onFold">Fold the card back into the circle.</param>
    /// <param name="onHide">Put the helper away for good (until it is asked for again).</param>
    /// <param name="wasLit">What was lit before; a row whose state changed eases into the new one.</param>
    public static Border Card(ShortcutsReminderContent content,
        ShortcutsReminderLights? lights = null,
        Action? onFold = null, Action? onHide = null,
        IReadOnlySet<HotkeyAction>? wasLit = null)
    {
        // Only content is required; with lights and wasLit both null no row is lit and no wash
        // animates.
        ArgumentNullException.ThrowIfNull(content);
        var stack = new StackPanel();
        stack.Children.Add(Header(onFold, onHide));
        // Reading rows always come before the divider and writing rows after it, each in the order
        // the content lists them.
        foreach (var row in content.Reading) stack.Children.Add(Row(row, lights, wasLit));
        // A hairline between the reading and the writing shortcuts.
        var divider = KrLayout.Hairline();
        divider.Margin = KrLayout.Pad(0, 4);
        stack.Children.Add(divider);
        foreach (var row in content.Writing) stack.Children.Add(Row(row, lights, wasLit));

        // The surface returned here is the card itself, sized to the fixed CardWidth so rows trim
        // their names rather than widen the card.
        var card = KrFloatingSurface.Surface(stack, radius: 18,
            padding: KrLayout.Edges(12, 10, 12, 12));
        card.Width = CardWidth;
        // The card's automation name matches the header title, so the container and its heading
        // announce the same words.
        AutomationProperties.SetName(card, Loc.L("Key shortcuts"));
        return card;
    }

    private static UIElement Header(Action? onFold, Action? onHide)
    {
        // The leading glyph uses the same string as Symbol's fallback case.
        var more = new KrGlyph("\uE765", KrType.Size(KrTextStyle.Small), KrColors.Brush(KrColor.AccentText))
        {
            VerticalAlignment = VerticalAlignment.Center,
            Width = 20,
            Margin = KrLayout.After(8)
        };
        var title = KrType.Text(Loc.L("Key shortcuts"), KrTextStyle.Small,
            KrColor.TextSecondary);
        title.VerticalAlignment = VerticalAlignment.Center;
        // In high contrast the secondary text colour gives way to the system window text brush.
        if (KrTheme.IsHighContrast)
            title.Foreground = SystemColors.WindowTextBrush;
        // The card's one heading, so a screen reader's heading navigation finds it.
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);

        // DockPanel places children in the order they are added. Hide goes in first, so it sits
        // furthest right, with fold to its left. The glyph docks left. The title is added last, so
        // LastChildFill gives it the remaining width.
        var row = new DockPanel { Margin = KrLayout.Below(4), LastChildFill = true };
        // Each header button appears only when its callback is given; with both null the header is
        // just the glyph and the title.
        if (onHide is not null)
        {
            var hide = HeaderButton("\uE711", Loc.L("Hide the circle"), onHide);
            // This is the one place a hidden circle's way back is told.
            hide.ToolTip = Loc.L("Turn it back on from the LorvoLix icon in the "
                                 + "notification area.");
            DockPanel.SetDock(hide, Dock.Right);
            row.Children.Add(hide);
        }
        if (onFold is not null)
        {
            var fold = HeaderButton("\uE70D", Loc.L("Fold into the circle"), onFold);
            DockPanel.SetDock(fold, Dock.Right);
            row.Children.Add(fold);
        }
        DockPanel.SetDock(more, Dock.Left);
        row.Children.Add(more);
        row.Children.Add(title);
        return row;
    }

    /// <summary>
    /// Focusable is turned off so Tab never stops on these buttons; a click simply forwards to the
    /// given action.
    /// </summary>
    private static KrButton HeaderButton(string glyph, string name, Action click)
    {
        var button = KrButton.Icon(glyph, name, KrButtonKind.Plain, KrButtonSize.Small);
        button.Focusable = false;
        button.VerticalAlignment = VerticalAlignment.Center;
        button.Click += (_, _) => click();
        return button;
    }

    private static UIElement Row(ShortcutsReminderRow row, ShortcutsReminderLights? lights,
        IReadOnlySet<HotkeyAction>? wasLit)
    {
        // A row is lit only when lights reports its action lit; without lights nothing is lit.
        bool lit = lights?.IsLit(row.Action) ?? false;
        bool hc = KrTheme.IsHighContrast;

        // There are four columns. The glyph column is a fixed 18 DIPs. The name takes the
        // remaining width and is trimmed with an ellipsis. The keypad pill and the key caps size
        // to their content, so a long chord squeezes the name instead of being clipped.
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var glyph = new KrGlyph(Symbol(row.Action), KrType.Size(KrTextStyle.Body),
            KrColors.Brush(lit ? KrColor.AccentText : KrColor.TextTertiary))
        {
            VerticalAlignment = VerticalAlignment.Center,
        };
        if (hc)
            glyph.Foreground = SystemColors.WindowTextBrush;
        grid.Children.Add(glyph);

        var name = KrType.Text(row.Name, KrTextStyle.Label,
            lit ? KrColor.AccentText : KrColor.TextSecondary);
        name.TextTrimming = TextTrimming.CharacterEllipsis;
        name.VerticalAlignment = VerticalAlignment.Center;
        name.Margin = KrLayout.Edges(8, 0, 8, 0);
        if (lit) name.FontWeight = FontWeights.SemiBold;
        if (hc)
            name.Foreground = SystemColors.WindowTextBrush;
        Grid.SetColumn(name, 1);
        grid.Children.Add(name);

        // The pill appears only for rows with a keypad number. The number is formatted with the
        // invariant culture, and its automation name fills the number into the localized phrase.
        if (row.KeypadButton is { } number)
        {
            var keypadText = KrType.Text(number.ToString(CultureInfo.InvariantCulture),
                KrTextStyle.Caption, KrColor.AccentText);
            keypadText.FontWeight = FontWeights.SemiBold;
            var pill = new Border
            {
                Background = hc ? SystemColors.WindowBrush
                             : KrColors.Opaque(KrColor.AccentSubtle),
                BorderBrush = hc ? SystemColors.WindowTextBrush : null,
                BorderThickness = new Thickness(hc ? 1 : 0),
                CornerRadius = KrLayout.Round(4),
                Padding = KrLayout.Pad(5, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = KrLayout.After(8),
                Child = keypadText
            };
            if (hc)
                keypadText.Foreground = SystemColors.WindowTextBrush;
            AutomationProperties.SetName(pill,
                Loc.L("keypad button {0}", number));
            Grid.SetColumn(pill, 2);
            grid.Children.Add(pill);
        }

        var chord = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            // The caps run left to right, whatever the language's direction.
            FlowDirection = FlowDirection.LeftToRight
        };
        // A cap lights when the whole row is lit, or when its own key is in HeldKeys. For example,
        // holding one key of a two-key chord lights just that one cap. Every cap after the first
        // gets a 3 DIP gap.
        for (int i = 0; i < row.Keys.Count; i++)
        {
            var cap = new KrKeycap(row.Keys[i], lit || lights?.HeldKeys.Contains(row.Keys[i]) == true);
            if (i > 0) cap.Margin = KrLayout.Before(3);
            chord.Children.Add(cap);
        }
        chord.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(chord, 3);
        grid.Children.Add(chord);

        // The wash starts from the old state and eases to the new one. A row that is lit now but
        // was not in wasLit starts at opacity 0 and fades to 1; the reverse fades from 1 to 0.
        // When wasLit is null the start equals the current state, so nothing animates.
        bool wasLitInitially = wasLit?.Contains(row.Action) ?? lit;
        var washColor = hc ? SystemColors.HighlightBrush : KrColors.Opaque(KrColor.AccentSubtle);
        var wash = new Border
        {
            CornerRadius = KrLayout.Round(6),
            Margin = KrLayout.Edges(-4, 0, -4, 0),
            Background = washColor,
            Opacity = wasLitInitially ? 1 : 0,
            IsHitTestVisible = false,
        };
        var litChanges = wasLitInitially != lit;
        // The fade is started from Loaded, so it plays once the row is actually in the tree.
        if (litChanges)
            wash.Loaded += (_, _) => KrMotion.Animate(wash, UIElement.OpacityProperty,
                lit ? 1 : 0, KrMotionCurve.Bezier);

        var inner = new Border
        {
            Child = grid,
            Padding = KrLayout.Pad(4, 1),
            // Wider than the row, so the lit pill reads as a plate rather than
            // hugging the padding.
            Margin = KrLayout.Edges(-4, 0, -4, 0),
        };
        // A lit row in high contrast sits on the highlight-brush wash. Name and glyph therefore
        // switch to the highlight text brush, overriding the window text brush set earlier.
        if (lit && hc)
        {
            name.Foreground = SystemColors.HighlightTextBrush;
            glyph.Foreground = SystemColors.HighlightTextBrush;
        }

        // The wash is added before the content, so it draws beneath it in the shared cell; because
        // it is not hit-testable, input passes through to the row.
        var stack = new Grid();
        stack.Children.Add(wash);
        stack.Children.Add(inner);
        // One automation element per row, so a screen reader says the panel's name
        // and its keys as one line, with nothing left to announce separately.
        var element = new Border
        {
            Child = stack,
            Padding = KrLayout.Pad(0, 1),
        };
        // The spoken name joins the row's label and its keys, for example the label, a comma, then
        // whatever KrKeys.Spoken returns for the chord.
        AutomationProperties.SetName(element, row.Name + ", " + KrKeys.Spoken(row.Keys));
        return element;
    }

    /// <summary>
    /// The one glyph each action row leads with.
    /// </summary>
    internal static string Symbol(HotkeyAction action) => action switch
    {
        HotkeyAction.ReprintShareLink => "\uE740",
        HotkeyAction.ReplayAudioClip => "\uE8B3",
        HotkeyAction.ScreenQuestion => "\uE8C1",
        HotkeyAction.BrowserTabList => "\uE8AC",
        HotkeyAction.ReadAudio => "\uE769",
        HotkeyAction.ReviewQueue => "\uE73E",
        HotkeyAction.AnalysisHelper => "\uE8FD",
        HotkeyAction.Dictation => "\uE720",
        _ => "\uE765",
    };
}
