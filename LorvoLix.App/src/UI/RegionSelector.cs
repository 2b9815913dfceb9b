/*
 * Lets the user draw the rectangle a region read or a translation reads. SelectAsync covers one
 * display with a dimmed, borderless, topmost window, placed by physical pixels once it exists, and
 * answers when the drag ends: the rectangle between the press and the release, taken through the
 * window's own screen mapping into physical pixels and then into that display's screen DIPs, the
 * space the capture and the highlight use. Escape, a right click, leaving the window for another,
 * a click without a drag or a second request all answer null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using LorvoLix.App.Platform;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Models;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace LorvoLix.App.UI;

/// <summary>The drag that picks a region of the screen.</summary>
public sealed class RegionSelector
{
    /// <summary>A drag shorter than this either way, in DIPs, is a click and picks nothing.</summary>
    private const double MinimumSide = 4;

    private Window? _window;
    private TaskCompletionSource<RectD?>? _pending;

    /// <summary>
    /// The rectangle the user drags on the display, in screen DIPs, or null when the choice was
    /// abandoned.
    /// </summary>
    public Task<RectD?> SelectAsync(int displayId)
    {
        // Only one selection is open at a time; a new request abandons the old one.
        Finish(null);

        var pending = new TaskCompletionSource<RectD?>();
        _pending = pending;
        var bounds = WindowsDisplayGeometry.DisplayBoundsDip(displayId);

        var canvas = new Canvas { Background = Brushes.Transparent };
        var band = new Rectangle
        {
            Stroke = SystemColors.HighlightBrush,
            StrokeThickness = 2,
            Fill = new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF)),
            Visibility = Visibility.Collapsed,
            IsHitTestVisible = false,
        };
        var hint = new TextBlock
        {
            Text = Loc.L("Drag over the text to read. Press Esc to cancel."),
            Foreground = Brushes.White,
            FontSize = 16,
            Margin = new Thickness(24),
            IsHitTestVisible = false,
        };
        canvas.Children.Add(band);
        canvas.Children.Add(hint);

        var window = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = new SolidColorBrush(Color.FromArgb(0x50, 0, 0, 0)),
            Topmost = true,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = bounds.X,
            Top = bounds.Y,
            Width = bounds.Width,
            Height = bounds.Height,
            FlowDirection = FlowDirection.LeftToRight,
            Cursor = Cursors.Cross,
            Content = canvas,
        };
        // The DIP bounds are restated in physical pixels once the window exists, so a display at
        // another scale is covered exactly.
        window.SourceInitialized += (_, _) =>
        {
            try { FloatingNative.PlaceAt(window, WindowsDisplayGeometry.PhysicalBounds(displayId)); }
            catch (Exception ex) { Diagnostics.Log($"[region] physical placement failed, DIP bounds kept: {ex.Message}"); }
        };

        Point? start = null;
        window.MouseLeftButtonDown += (_, e) =>
        {
            start = e.GetPosition(canvas);
            window.CaptureMouse();
            Place(band, start.Value, start.Value);
            band.Visibility = Visibility.Visible;
        };
        window.MouseMove += (_, e) =>
        {
            if (start is { } from) Place(band, from, e.GetPosition(canvas));
        };
        window.MouseLeftButtonUp += (_, e) =>
        {
            if (start is not { } from) return;
            window.ReleaseMouseCapture();
            var to = e.GetPosition(canvas);
            if (Math.Abs(to.X - from.X) < MinimumSide || Math.Abs(to.Y - from.Y) < MinimumSide)
            {
                Finish(null);
                return;
            }
            Finish(ToScreen(window, from, to, displayId));
        };
        window.MouseRightButtonDown += (_, _) => Finish(null);
        window.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Finish(null);
        };
        window.Deactivated += (_, _) => Finish(null);

        _window = window;
        window.Show();
        window.Activate();
        return pending.Task;
    }

    /// <summary>Closes the open selection, if any, and answers it.</summary>
    private void Finish(RectD? region)
    {
        var window = _window;
        var pending = _pending;
        _window = null;
        _pending = null;
        window?.Close();
        pending?.TrySetResult(region);
    }

    private static void Place(Rectangle band, Point from, Point to)
    {
        Canvas.SetLeft(band, Math.Min(from.X, to.X));
        Canvas.SetTop(band, Math.Min(from.Y, to.Y));
        band.Width = Math.Abs(to.X - from.X);
        band.Height = Math.Abs(to.Y - from.Y);
    }

    /// <summary>The dragged corners in physical pixels, then in the display's screen DIPs.</summary>
    private static RectD ToScreen(Window window, Point from, Point to, int displayId)
    {
        var a = window.PointToScreen(from);
        var b = window.PointToScreen(to);
        var physical = System.Drawing.Rectangle.FromLTRB(
            (int)Math.Floor(Math.Min(a.X, b.X)), (int)Math.Floor(Math.Min(a.Y, b.Y)),
            (int)Math.Ceiling(Math.Max(a.X, b.X)), (int)Math.Ceiling(Math.Max(a.Y, b.Y)));
        return WindowsDisplayGeometry.PhysicalToDip(physical, displayId);
    }
}
