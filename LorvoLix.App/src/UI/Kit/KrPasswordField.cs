/*
 * Holds one secret in two stacked boxes, a masked PasswordBox and a plain TextBox, and shows only
 * one of them at a time. Toggle, reached from the eye button, from Alt+F8 and from Clear, copies
 * the text into the box about to be shown. While it copies, the _syncing flag is set, so the
 * change handlers do not raise PasswordChanged for the copy. The eye button sits over the trailing
 * edge of the boxes, and ApplyDirection widens their padding on that side so the text never runs
 * under it. A change of FlowDirection calls ApplyDirection again to swap the padding sides.
 */
using System.Reflection;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI.Kit;

/// <summary>
/// A password box whose text can be shown and hidden again.
///
/// Two boxes share the cell and only one is visible at a time: a PasswordBox for the masked text
/// and a TextBox for the shown text. An eye button at the trailing edge switches between them, and
/// so does Alt+F8 in either box. The text moves across on every switch, so both always hold the
/// same secret.
///
/// While the text is shown, a line is drawn across the eye glyph. The shown box blocks Copy and
/// Cut and has no context menu, so the secret does not leave the field.
///
/// With <c>kitLook</c> both boxes take the kit's text field style, so the two read as one control.
/// </summary>
public sealed class KrPasswordField : Grid
{
    /// <summary>
    /// Room kept free at the trailing edge of either box for the eye button.
    /// </summary>
    private const double EyeWidth = 32;

    internal const string EyeGlyph = "\uE890";

    private readonly PasswordBox _hidden;
    private readonly TextBox _shown;
    private readonly Button _eye;
    private readonly KrGlyph _glyph;
    private readonly Line _strike;
    /// <summary>
    /// The padding as the style left it, captured once. ApplyDirection always starts from this
    /// value, so repeated direction changes add EyeWidth only once.
    /// </summary>
    private readonly Thickness _boxPadding;
    /// <summary>
    /// True only while Toggle copies the text across.
    /// </summary>
    private bool _syncing;

    public KrPasswordField(string accessibleName, bool kitLook)
    {
        _hidden = new PasswordBox();
        // The shown box starts collapsed, so a new field is masked. With undo off, the box keeps
        // no undo history of earlier text.
        _shown = new TextBox { Visibility = Visibility.Collapsed, IsUndoEnabled = false, AcceptsReturn = false, AcceptsTab = false };

        _eye = new Button();
        _glyph = new KrGlyph(EyeGlyph, 14, null);
        // A diagonal from (2,2) to (14,14) across the 16 by 16 face. It ignores hit tests, so a
        // click on it reaches the button.
        _strike = new Line
        {
            X1 = 2,
            Y1 = 2,
            X2 = 14,
            Y2 = 14,
            StrokeThickness = 1.25,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
        };

        // An accessible name is required: both boxes and the field announce it.
        ArgumentException.ThrowIfNullOrWhiteSpace(accessibleName);
        AutomationProperties.SetName(this, accessibleName);
        AutomationProperties.SetName(_hidden, accessibleName);
        AutomationProperties.SetName(_shown, accessibleName);

        if (kitLook)
        {
            KrTextField.Style(_hidden, accessibleName);
            KrTextField.Style(_shown, accessibleName);
        }
        else
        {
            // A box styled by another screen: the shown box only follows the hidden one's
            // vertical alignment.
            _shown.VerticalContentAlignment = _hidden.VerticalContentAlignment;
        }

        // Read after styling, so with kitLook it already includes the kit style's padding.
        _boxPadding = _hidden.Padding;
        ApplyDirection();

        // No input method, no Copy or Cut and no context menu on the shown box: a secret on screen
        // must not leave the field.
        InputMethod.SetIsInputMethodEnabled(_shown, false);
        // The two handlers work together. The CanExecute handler reports Copy and Cut as
        // unavailable to menus and key gestures, and the Executed handler swallows them if they
        // run anyway.
        CommandManager.AddPreviewExecutedHandler(
            _shown,
            (_, e) =>
            {
                if (e.Command == ApplicationCommands.Copy || e.Command == ApplicationCommands.Cut)
                {
                    e.Handled = true;
                }
            });
        CommandManager.AddPreviewCanExecuteHandler(
            _shown,
            (_, e) =>
            {
                if (e.Command == ApplicationCommands.Copy || e.Command == ApplicationCommands.Cut)
                {
                    e.CanExecute = false;
                    e.Handled = true;
                }
            });
        _shown.ContextMenu = null;

        // Both boxes raise; copying the text across on a switch does not.
        _hidden.PasswordChanged += (_, _) =>
        {
            // The owner hears a change from whichever box the user is typing in.
            if (!_syncing)
            {
                PasswordChanged?.Invoke(this, EventArgs.Empty);
            }
        };
        _shown.TextChanged += (_, _) =>
        {
            if (!_syncing)
            {
                PasswordChanged?.Invoke(this, EventArgs.Empty);
            }
        };

        // The eye and its strike take the field's own Foreground.
        _glyph.SetBinding(
            TextBlock.ForegroundProperty,
            new Binding("Foreground") { Source = _hidden });
        _strike.SetBinding(
            Shape.StrokeProperty,
            new Binding("Foreground") { Source = _hidden });

        // The face is pinned left to right so the strike keeps its slant in a right-to-left field.
        // Its opacity is chosen once, at construction: 0.7 normally and 1 in High Contrast.
        var face = new Grid
        {
            Width = 16,
            Height = 16,
            FlowDirection = FlowDirection.LeftToRight,
            Opacity = KrTheme.IsHighContrast ? 1 : 0.7,
            IsHitTestVisible = false,
        };
        face.Children.Add(_glyph);
        face.Children.Add(_strike);

        _eye.Content = face;
        _eye.Template = EyeTemplate();
        _eye.Width = 28;
        // Width 28 plus a trailing margin of 2 takes 30 of the 32 that EyeWidth reserves in the
        // box padding.
        _eye.Margin = new Thickness(0, 3, 2, 3);
        // In a right-to-left field the grid mirrors this alignment, so the button moves to the
        // left edge, where ApplyDirection puts the reserved room.
        _eye.HorizontalAlignment = HorizontalAlignment.Right;
        _eye.VerticalAlignment = VerticalAlignment.Stretch;
        // Because the button takes no focus, clicking it leaves the keyboard focus in the box
        // being typed into.
        _eye.Focusable = false;
        _eye.Cursor = Cursors.Arrow;
        _eye.Click += (_, _) => Toggle();
        // PaintEye reads IsMouseOver, so entering and leaving repaint the hover fill.
        _eye.MouseEnter += (_, _) => PaintEye();
        _eye.MouseLeave += (_, _) => PaintEye();

        // The shortcut goes to whichever box holds the focus, since the eye itself takes no focus.
        foreach (var box in new Control[] { _hidden, _shown })
        {
            box.PreviewKeyDown += OnPreviewKeyDown;
        }

        Children.Add(_hidden);
        Children.Add(_shown);
        Children.Add(_eye);
        // Sets the initial "Show password" name and tooltip and hides the strike before the field
        // is first shown.
        PaintEye();
    }

    /// <summary>
    /// The box currently on screen.
    /// </summary>
    internal Control ActiveBox => IsRevealed ? (Control)_shown : _hidden;

    /// <summary>
    /// The eye button, so a test can reach it.
    /// </summary>
    internal Button EyeButton => _eye;

    /// <summary>
    /// Raised from either box: the owner reads <see cref="Password" /> rather than caring which one
    /// was on screen when it changed.
    /// </summary>
    public event EventHandler? PasswordChanged;

    /// <summary>
    /// The text in whichever box is on screen.
    /// </summary>
    public string Password
    {
        // Reads and writes only the visible box. A value set while revealed reaches the masked box
        // on the next Toggle, which copies the shown text across.
        get => IsRevealed ? _shown.Text : _hidden.Password;
        set
        {
            if (IsRevealed)
            {
                _shown.Text = value;
            }
            else
            {
                _hidden.Password = value;
            }
        }
    }

    /// <summary>
    /// Whether the text is currently shown.
    /// </summary>
    public bool IsRevealed { get; private set; }

    /// <summary>
    /// Hides the text again and empties both boxes, so no copy of the old secret is left behind.
    /// </summary>
    public void Clear()
    {
        // Hiding first moves any shown text into the masked box. The two Clear calls then empty
        // both boxes. Passing focus: false keeps Clear from pulling focus into the field.
        if (IsRevealed)
        {
            Toggle(focus: false);
        }

        _hidden.Clear();
        _shown.Clear();
    }

    /// <summary>
    /// Focuses the box that is on screen.
    /// </summary>
    public bool FocusInput() => ActiveBox.Focus();

    /// <summary>
    /// The public switch always puts the focus on the box now on screen.
    /// </summary>
    public void Toggle() => Toggle(focus: true);

    private void Toggle(bool focus)
    {
        // Captured before the switch, because collapsing the focused box can move the focus away.
        var hadFocus = IsKeyboardFocusWithin;

        _syncing = true;
        try
        {
            if (IsRevealed)
            {
                // When hiding, the shown box is emptied after its text moves across. When
                // revealing, the masked box keeps its copy.
                _hidden.Password = _shown.Text;
                _shown.Clear();
                _shown.Visibility = Visibility.Collapsed;
                _hidden.Visibility = Visibility.Visible;
            }
            else
            {
                _shown.Text = _hidden.Password;
                _hidden.Visibility = Visibility.Collapsed;
                _shown.Visibility = Visibility.Visible;
            }
        }
        finally
        {
            _syncing = false;
        }

        // Flipped only after both boxes are set, so ActiveBox and PaintEye below see the new
        // state.
        IsRevealed = !IsRevealed;
        PaintEye();

        // Switching boxes can drop the focus: put it back on the box now on screen, caret at the end.
        if (focus || hadFocus)
        {
            ActiveBox.Focus();
            CaretToEnd();
        }
    }

    private void CaretToEnd()
    {
        if (IsRevealed)
        {
            _shown.CaretIndex = _shown.Text.Length;
        }
        else
        {
            // PasswordBox exposes no caret; its non-public Select is the only handle.
            try
            {
                // Select(start, length) with start at the text length and length 0 puts the caret
                // at the end. If the method is not found, the null-conditional call skips the
                // Invoke.
                typeof(PasswordBox)
                    .GetMethod("Select", BindingFlags.Instance | BindingFlags.NonPublic)
                    ?.Invoke(_hidden, [_hidden.Password.Length, 0]);
            }
            catch (TargetInvocationException)
            {
                // The caret stays where it was; the focus is already on the box.
            }
        }
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // With Alt held, WPF reports Key.System and puts the real key in SystemKey. Requiring the
        // modifiers to be exactly Alt means Ctrl+Alt+F8 does not toggle. Marking the event handled
        // keeps the box from acting on the keystroke.
        if (e.Key == Key.System && e.SystemKey == Key.F8 && Keyboard.Modifiers == ModifierKeys.Alt)
        {
            Toggle();
            e.Handled = true;
        }
    }

    private void PaintEye()
    {
        var name = IsRevealed ? Loc.L("Hide password") : Loc.L("Show password");

        // The name, tooltip and strike all follow IsRevealed, so sight and speech agree on what a
        // press will do.
        AutomationProperties.SetName(_eye, name);
        AutomationProperties.SetHelpText(_eye, "Alt+F8");
        _eye.ToolTip = name;
        _strike.Visibility = IsRevealed ? Visibility.Visible : Visibility.Collapsed;

        // A faint fill on hover, none in High Contrast.
        _eye.Background = _eye.IsMouseOver && !KrTheme.IsHighContrast
            ? KrColors.Brush(KrColor.FillQuaternary)
            : Brushes.Transparent;
    }

    protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
    {
        base.OnPropertyChanged(e);

        // The field mirrors the direction its owner reads in.
        if (e.Property == FlowDirectionProperty)
        {
            ApplyDirection();
        }
    }

    private void ApplyDirection()
    {
        // The masked box inherits the field's direction, so its right padding lands beside the eye
        // on either side. For example, a style padding of 6 becomes 38 on the right.
        _hidden.Padding = new Thickness(
            _boxPadding.Left,
            _boxPadding.Top,
            _boxPadding.Right + EyeWidth,
            _boxPadding.Bottom);

        // The shown box stays left to right, so it is not mirrored, and the padding is swapped by
        // hand instead. With padding 6 all round, that gives 38 on the left, 6 on the right and
        // right-aligned text.
        if (FlowDirection == FlowDirection.RightToLeft)
        {
            _shown.FlowDirection = FlowDirection.LeftToRight;
            _shown.TextAlignment = TextAlignment.Right;
            _shown.Padding = new Thickness(_boxPadding.Right + EyeWidth, _boxPadding.Top, _boxPadding.Left, _boxPadding.Bottom);
        }
        else
        {
            _shown.FlowDirection = FlowDirection.LeftToRight;
            _shown.TextAlignment = TextAlignment.Left;
            _shown.Padding = _hidden.Padding;
        }
    }

    /// <summary>
    /// The eye as a bare rounded face: a border painted with the button's Background around the
    /// centered content.
    /// </summary>
    private static ControlTemplate EyeTemplate()
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, KrLayout.Round(7));
        border.SetValue(
            Border.BackgroundProperty,
            new TemplateBindingExtension(Control.BackgroundProperty));

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
        content.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(content);

        var template = new ControlTemplate(typeof(Button))
        {
            VisualTree = border,
        };
        // Sealing makes the template read-only. A new template is built for each field.
        template.Seal();
        return template;
    }
}
