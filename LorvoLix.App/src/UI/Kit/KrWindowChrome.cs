/*
 * Replaces a standard window's frame with a WindowChrome and a template that draws its own title
 * bar. Apply installs or updates the chrome and sets the template once, recording that in a
 * private applied flag. When the HWND is created, it re-runs SizeToContent so the window is
 * measured with the new template. Remove undoes the chrome, the template and the flag, and Apply
 * calls Remove under High Contrast. The template root, KrWindowFrame, follows the window state to
 * pad a maximized window. ExtendsContent chooses whether the content sits below the title bar or
 * behind it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Shell;
namespace LorvoLix.App.UI.Kit;

public static class KrWindowChrome
{
    /// <summary>
    /// Height of the title bar.
    /// </summary>
    public const double CaptionHeight = 32;

    /// <summary>Width of one caption button; close is the same width.</summary>
    public const double ButtonWidth = 46;

    /// <summary>
    /// Read only when the template is first applied; changing it later does not rebuild a window
    /// that already has the template.
    /// </summary>
    public static readonly DependencyProperty ExtendsContentProperty =
        DependencyProperty.RegisterAttached(
            "KrExtendsContent",
            typeof(bool),
            typeof(KrWindowChrome),
            new PropertyMetadata(false));

    /// <summary>
    /// Marks windows whose template was replaced, so Apply does not replace it twice and Remove
    /// knows there is something to undo.
    /// </summary>
    private static readonly DependencyProperty AppliedProperty =
        DependencyProperty.RegisterAttached(
            "KrChromeApplied",
            typeof(bool),
            typeof(KrWindowChrome),
            new PropertyMetadata(false));

    /// <summary>
    /// Puts the content behind the caption instead of under its own strip.
    /// Off by default.
    /// </summary>
    public static void SetExtendsContent(Window window, bool value)
    {
        window.SetValue(ExtendsContentProperty, value);
    }

    public static bool GetExtendsContent(Window window)
    {
        return (bool)window.GetValue(ExtendsContentProperty);
    }

    public static bool IsApplied(Window window)
    {
        return (bool)window.GetValue(AppliedProperty);
    }

    public static void Apply(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Transparent and borderless windows keep their own look.
        if (window.AllowsTransparency || window.WindowStyle == WindowStyle.None)
        {
            return;
        }
        // The chrome is hand-drawn. Under High Contrast withdraw it and let the
        // system paint its own title area.
        if (KrTheme.IsHighContrast)
        {
            Remove(window);
            return;
        }
        // Backdrop windows need the glass margin; the flat ones keep the minimal frame.
        Thickness glass = KrMaterials.HasBackdrop(window) ? new Thickness(-1) : new Thickness(1);
        WindowChrome? current = WindowChrome.GetWindowChrome(window);
        // The chrome object is rebuilt only when there is none or the glass choice changed, for
        // example when the backdrop state flips between calls. Otherwise the existing one is kept,
        // resize border included.
        if (current is null || current.GlassFrameThickness != glass)
        {
            WindowChrome chrome = new()
            {
                CaptionHeight = CaptionHeight,
                GlassFrameThickness = glass,
                // Only resizable windows get a resize border.
                ResizeBorderThickness = window.ResizeMode is ResizeMode.CanResize or ResizeMode.CanResizeWithGrip
                    ? SystemParameters.WindowResizeBorderThickness
                    : new Thickness(0),
                CornerRadius = new CornerRadius(0),
                UseAeroCaptionButtons = false,
                NonClientFrameEdges = NonClientFrameEdges.None,
            };
            WindowChrome.SetWindowChrome(window, chrome);
        }
        if (!IsApplied(window))
        {
            window.Template = Template(GetExtendsContent(window));
            window.SetValue(AppliedProperty, true);
            // Re-run the content sizing once the HWND exists, so a SizeToContent
            // window is measured with the new template.
            window.SourceInitialized += ResizeToContentWithoutFrame;
        }
    }

    private static void ResizeToContentWithoutFrame(object? sender, EventArgs e)
    {
        if (sender is not Window window)
        {
            return;
        }
        // Unsubscribes first, so the handler runs once per window.
        window.SourceInitialized -= ResizeToContentWithoutFrame;
        SizeToContent mode = window.SizeToContent;
        // If Remove ran before the HWND was created, the window is left unchanged here.
        if (mode == SizeToContent.Manual || !IsApplied(window))
        {
            return;
        }
        // Setting Manual and then the old mode again makes WPF size the window to its content
        // anew.
        window.SizeToContent = SizeToContent.Manual;
        window.SizeToContent = mode;
    }

    /// <summary>
    /// Restores the framed template.
    /// </summary>
    public static void Remove(Window window)
    {
        // Windows that never received the template are left untouched, including any WindowChrome
        // set on them.
        if (!IsApplied(window))
        {
            return;
        }
        window.ClearValue(WindowChrome.WindowChromeProperty);
        window.ClearValue(Control.TemplateProperty);
        window.ClearValue(AppliedProperty);
    }

    private static ControlTemplate Template(bool extends)
    {
        FrameworkElementFactory border = new(typeof(KrWindowFrame));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        // DockPanel stacks the caption above the content; Grid puts both in one cell, so the
        // content fills the window under the caption.
        FrameworkElementFactory panel = new(extends ? typeof(Grid) : typeof(DockPanel));
        FrameworkElementFactory caption = new(typeof(KrTitleBar));
        caption.SetValue(DockPanel.DockProperty, Dock.Top);
        caption.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Top);
        // Extending windows show no title.
        caption.SetValue(KrTitleBar.ShowsTitleProperty, !extends);
        // AdornerDecorator supplies an adorner layer above the content presenter.
        FrameworkElementFactory presenter = new(typeof(AdornerDecorator));
        presenter.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
        if (extends)
        {
            panel.AppendChild(presenter);
            // Appended after the presenter so the caption is drawn on top of the content.
            panel.AppendChild(caption);
        }
        else
        {
            panel.AppendChild(caption);
            // As the last child of the DockPanel, the presenter fills the space left below the
            // docked caption.
            panel.AppendChild(presenter);
        }
        border.AppendChild(panel);
        ControlTemplate template = new(typeof(Window));
        template.VisualTree = border;
        return template;
    }
}

/// <summary>
/// Root of the chrome template, as a `Border` so the window's <c>Background</c>
/// reaches the template as a <c>TemplateBindingExtension</c>. It tracks the
/// window state to pad a maximized window.
/// </summary>
internal sealed class KrWindowFrame : Border
{
    private Window? _window;

    public KrWindowFrame()
    {
        // Attached on Loaded and detached on Unloaded, so a frame that leaves the tree stops
        // listening to its window.
        Loaded += (_, _) => Attach();
        Unloaded += (_, _) => Detach();
    }

    private void Attach()
    {
        if (_window is not null)
        {
            return;
        }
        _window = Window.GetWindow(this);
        if (_window is null)
        {
            return;
        }
        _window.StateChanged += OnStateChanged;
        // Runs once right away, so a window that is already maximized gets its padding.
        OnStateChanged(null, EventArgs.Empty);
    }

    private void Detach()
    {
        if (_window is not null)
        {
            _window.StateChanged -= OnStateChanged;
        }
        _window = null;
    }

    private void OnStateChanged(object? sender, EventArgs e)
    {
        // A maximized window's HWND extends past the screen by the resize border;
        // reserve that ring so content is not clipped off the visible edges.
        Padding = _window?.WindowState == WindowState.Maximized
            ? SystemParameters.WindowResizeBorderThickness
            : new Thickness(0);
    }
}
