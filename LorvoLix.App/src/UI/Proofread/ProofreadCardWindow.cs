/*
 * Hosts a proofreading card or its progress card in a floating window and keeps it centred at the
 * top of one display. The display is chosen once, at construction, from the mouse position. The
 * window is placed again on every show, every size change and every DPI change, so a growing card
 * or a change of scale keeps it in position.
 */
using System.Windows;
using System.Windows.Forms;
using LorvoLix.App.Platform;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Localization;

namespace LorvoLix.App.UI.Proofread;

/// <summary>
/// The floating window that holds a proofreading card or its progress card.
/// It does not take the focus away from the window being read.
/// </summary>
public sealed class ProofreadCardWindow
{
    readonly Window _window;
    readonly Screen _screen;

    /// <summary>
    /// Exactly one of Card and Progress is set, depending on which constructor ran.
    /// </summary>
    public ProofreadCardWindow(ProofreadCard card) : this((FrameworkElement)card) => Card = card;
    public ProofreadCardWindow(ProofreadProgressCard progress) : this((FrameworkElement)progress) => Progress = progress;

    ProofreadCardWindow(FrameworkElement card)
    {
        // The display under the mouse pointer.
        _screen = Screen.FromPoint(System.Windows.Forms.Cursor.Position);
        _window = new Window
        {
            Title = Loc.L("Proofreading"),
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -32000, // keep the first frame off-screen until the card is placed
            Top = -32000,
            Content = KrFloatingSurface.Wrap(card, 18, KrLayout.All(24)),
        };
        KrFloatingSurface.ConfigureWindow(_window);
        FloatingNative.MakeNonActivating(_window);
        // Place the window again whenever its size changes.
        _window.SizeChanged += (_, _) => Place();
        // And when it moves to a display with another DPI.
        _window.DpiChanged += (_, _) => Place();
    }

    public ProofreadCard? Card { get; }
    public ProofreadProgressCard? Progress { get; }
    public Window Window => _window;
    public bool IsShown => _window.IsVisible;

    public void Show()
    {
        _window.Show();
        // Layout is forced first so that ActualWidth is measured before Place divides by it.
        _window.UpdateLayout();
        Place();
    }

    public void Close() => _window.Close();

    /// <summary>
    /// Centres the window horizontally at the top of the work area, a gap below its edge,
    /// allowing for the shadow margin at the window's current scale.
    /// </summary>
    void Place()
    {
        // Without bounds, the window is left where it is.
        if (FloatingNative.Bounds(_window) is not { } window) return;
        var work = _screen.WorkingArea;
        // The scale is the bounds width per layout unit. For example, a bounds width of 900
        // against an ActualWidth of 600 gives 1.5, so the 24-unit gap becomes 36. The Max keeps
        // the division away from zero before layout.
        var scale = window.Width / Math.Max(1.0, _window.ActualWidth);
        var edge = (int)Math.Round(KrFloatingSurface.ShadowMargin * scale);
        var gap = (int)Math.Round(24 * scale);
        // The shadow margin is subtracted so that the card itself, not the edge of the window,
        // sits the gap below the top of the work area.
        FloatingNative.MoveTo(_window, work.Left + (work.Width - window.Width) / 2, work.Top + gap - edge);
    }
}
