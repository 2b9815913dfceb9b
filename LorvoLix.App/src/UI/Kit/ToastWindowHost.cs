/*
 * One floating window that shows a toast, centred near the top of a work area. The window is made
 * once, in the constructor, borderless and non-activating, and parked off screen until shown.
 * Present swaps the content in and fades the window in when it is not already showing; Replace
 * swaps the content alone, as a theme rebuild does. FadeOut fades and then hides it, and a Present
 * that arrives during the fade keeps the window up. The work area is the one the area callback
 * supplies, or that of the display under the mouse when the toast was presented; the position is
 * taken in physical pixels again whenever the window's size or DPI changes.
 */
using System.Drawing;
using System.Windows;
using System.Windows.Automation;
using LorvoLix.App.Platform;
using LorvoLix.Core.Design;
using WinFormsScreen = System.Windows.Forms.Screen;

namespace LorvoLix.App.UI.Kit;

/// <summary>The window a toast floats in.</summary>
public sealed class ToastWindowHost
{
    private const double OffScreen = -32000;

    private readonly double _margin;
    private readonly Func<Rectangle?>? _area;
    /// <summary>The work area taken at the last Present, in physical pixels.</summary>
    private Rectangle _work;
    private bool _everShown;
    /// <summary>Moves on with every Present and FadeOut, so a fade that ends after a newer Present
    /// leaves the window up.</summary>
    private int _generation;

    /// <param name="title">The window's title and its name for screen readers.</param>
    /// <param name="topmost">Whether the toast stays above other apps' windows.</param>
    /// <param name="margin">The gap, in DIPs, between the top of the work area and the toast.</param>
    /// <param name="area">The work area to centre in, in physical pixels; null, or a null answer,
    /// takes the display under the mouse.</param>
    public ToastWindowHost(string title, bool topmost, double margin, Func<Rectangle?>? area = null)
    {
        _margin = margin;
        _area = area;
        Window = new Window { Title = title };
        KrFloatingSurface.ConfigureWindow(Window);
        Window.Topmost = topmost;
        Window.WindowStartupLocation = WindowStartupLocation.Manual;
        Window.Left = OffScreen;
        Window.Top = OffScreen;
        AutomationProperties.SetName(Window, title);
        FloatingNative.MakeNonActivating(Window);
        // The size is known only after layout, and a move to another display changes the scale.
        Window.SizeChanged += (_, _) => Place();
        Window.DpiChanged += (_, _) => Place();
    }

    public Window Window { get; }

    /// <summary>True from Present until FadeOut starts.</summary>
    public bool IsShown { get; private set; }

    /// <summary>Shows the content, fading the window in unless it is already up.</summary>
    public void Present(UIElement content)
    {
        _generation++;
        _work = _area?.Invoke() ?? WinFormsScreen.FromPoint(System.Windows.Forms.Cursor.Position).WorkingArea;
        Window.Content = content;
        if (!IsShown)
        {
            IsShown = true;
            if (!Window.IsVisible)
            {
                // With animations off there is no fade, so the window appears at full opacity.
                Window.Opacity = KrMotion.AnimationsEnabled ? 0 : 1;
                if (_everShown)
                {
                    UnfocusedShow.MakeVisible(Window);
                }
                else
                {
                    UnfocusedShow.Show(Window);
                    _everShown = true;
                }
            }
            KrMotion.Animate(Window, UIElement.OpacityProperty, 1, KrMotionCurve.Enter);
        }
        Place();
    }

    /// <summary>Swaps the content in place, without a fade.</summary>
    public void Replace(UIElement content)
    {
        Window.Content = content;
        Place();
    }

    /// <summary>Fades the window out and hides it, then runs <paramref name="completed"/>.</summary>
    public void FadeOut(Action? completed = null)
    {
        if (!IsShown)
        {
            completed?.Invoke();
            return;
        }
        IsShown = false;
        var generation = ++_generation;
        KrMotion.Animate(Window, UIElement.OpacityProperty, 0, KrMotionCurve.Enter, () =>
        {
            if (generation == _generation)
            {
                Window.Hide();
            }
            completed?.Invoke();
        });
    }

    private void Place()
    {
        if (!Window.IsVisible || Window.ActualWidth <= 0 || FloatingNative.Bounds(Window) is not { Width: > 0 } bounds)
        {
            return;
        }
        // Pixels per DIP, from the window itself: 600 px over an ActualWidth of 400 gives 1.5.
        var scale = bounds.Width / Window.ActualWidth;
        var shadow = KrTheme.IsHighContrast ? 0 : KrFloatingSurface.ShadowMargin;
        // The plate, not the window's shadow edge, sits the margin below the top of the work area.
        FloatingNative.MoveTo(Window,
            _work.Left + (_work.Width - bounds.Width) / 2,
            _work.Top + (int)Math.Round((_margin - shadow) * scale));
    }
}
