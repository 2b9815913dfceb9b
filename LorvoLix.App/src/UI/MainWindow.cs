/*
 * Runs the app's main window as a three-column grid: a fixed sidebar, a one-pixel divider and a
 * pane that holds one page at a time. Sidebar clicks, Navigate and Present all end in ShowPage.
 * ShowPage builds the current section's page from the _pages table and falls back to the default
 * build if that page throws. SyncSidebar copies the current section into the sidebar under a guard
 * flag, so the sidebar's own handler does not navigate a second time. The constructor restores
 * size, place and section from the settings store, and closing saves them together in one edit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LorvoLix.Core.Design;
using LorvoLix.Core.Home;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;
using LorvoLix.App.UI.Kit;

namespace LorvoLix.App.UI;

// The main window: a quiet sidebar of sections beside one main pane, in light-mica
// chrome. A change of section swaps only the pane beside the sidebar; the window keeps
// its size, its restored place and its title, and goes nowhere on its own.
public sealed class MainWindow : Window
{
    // The sidebar's width holds its section names at body size without wrapping; the
    // text size is the control's, not ours to shorten for it.
    public const double SidebarWidth = 220;

    private readonly SettingsStore _store;
    private readonly MainWindowActions _actions;
    private readonly IReadOnlyList<MainSection> _sections;
    /// <summary>
    /// One build per section, plus whether its result is wrapped in a scroller. SetPage replaces an
    /// entry, and ShowPage reads the current section's entry each time it shows a page.
    /// </summary>
    private readonly Dictionary<MainSection, (Func<UIElement> Build, bool Scrolls)> _pages = new();
    private KrSidebar _sidebar = null!;
    /// <summary>
    /// Both are set by Build, which the constructor calls and which is also handed to
    /// KrMaterials.Follow as a callback. Every call to Build replaces both.
    /// </summary>
    private Border _pageHost = null!;
    private MainSection _section;
    /// <summary>
    /// True only while SyncSidebar sets the selection in code, so the SelectionChanged handler
    /// ignores that change instead of treating it as a click.
    /// </summary>
    private bool _syncingSidebar;
    /// <summary>
    /// The last state that was not minimized, kept by OnStateChanged. It starts as Normal, the enum
    /// default. Present un-minimizes to it, and IsMaximizedOrWas reads it.
    /// </summary>
    private WindowState _stateBeforeMinimized;

    public MainWindow(SettingsStore store, MainWindowActions actions, bool hasAccount)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _actions = actions ?? throw new ArgumentNullException(nameof(actions));
        _sections = MainSections.Available(hasAccount);
        _section = MainSections.Restore(store.Settings.MainWindowSection, hasAccount);
        Title = "LorvoLix";
        ShowInTaskbar = true;
        MinWidth = 780;
        MinHeight = 520;
        AutomationProperties.SetName(this, "LorvoLix");
        // Every section has a build from the first frame, so the resting page is never
        // an empty pane.
        foreach (var section in _sections)
            _pages[section] = (() => MainPages.Build(section, this, _actions), true);
        KrWindowChrome.SetExtendsContent(this, true);
        KrMaterials.Follow(this, KrBackdrop.Mica, Build);
        Build();
        // Runs after Build, so the saved bounds are applied to a window whose content already
        // exists.
        RestorePlacement();
    }

    public MainSection Section => _section;

    // The pane's scrolling page, whatever it is: built pages are scrollers around their
    // content, host-supplied pages may be either a scroller or the content itself.
    public FrameworkElement? PageContent =>
        _pageHost?.Child is ScrollViewer { Content: FrameworkElement content } ? content : _pageHost?.Child as FrameworkElement;

    public IReadOnlyList<MainSection> Sections => _sections;

    // The host's veto over entering a section the way the person asked for one: a
    // forward navigation asks through here before anything moves, so a section whose
    // precondition no longer holds keeps the pane it had and the sidebar's own state.
    public Func<MainSection, bool>? CanEnter { get; set; }

    public event Action<MainSection>? SectionShown;

    /// <summary>
    /// Only the section on screen is rebuilt at once, from scratch. Other sections use the new
    /// build when they are next shown.
    /// </summary>
    public void SetPage(MainSection section, Func<UIElement> build, bool scrolls = true)
    {
        ArgumentNullException.ThrowIfNull(build);
        _pages[section] = (build, scrolls);
        if (section == _section && _pageHost != null)
            ShowPage();
    }

    // The shown section is built again — an account state refreshed under the pane, not
    // a move to another section.
    public void RefreshPage()
    {
        if (_pageHost != null)
            ShowPage(keepScroll: true);
    }

    public bool Navigate(MainSection section)
    {
        // A section missing from _sections, or one that CanEnter refuses, returns false.
        // SyncSidebar still runs, so a refused sidebar click snaps back to the section still
        // shown.
        if (!_sections.Contains(section) || !(CanEnter?.Invoke(section) ?? true))
        {
            SyncSidebar();
            return false;
        }
        // The section is set before the sync and the build, and SectionShown fires last, so its
        // handlers see the new page. Navigating to the section already shown still rebuilds it
        // from the top and fires SectionShown again.
        _section = section;
        SyncSidebar();
        ShowPage();
        SectionShown?.Invoke(section);
        return true;
    }

    // Bring the window forward: show it if it was hidden, take it out of minimized, raise
    // it. A given section is shown first; with none, the current section is re-read —
    // the first opening and every path that raised the window share this one move.
    public void Present(MainSection? section = null)
    {
        // When Navigate refuses the section, the window is still raised on its current page.
        if (section is { } s)
            Navigate(s);
        else
            RefreshPage();
        if (!IsVisible)
            Show();
        // A window minimized from maximized comes back maximized, because _stateBeforeMinimized
        // holds the earlier state.
        if (WindowState == WindowState.Minimized)
            WindowState = _stateBeforeMinimized;
        Activate();
        // Toggling Topmost lifts the window above the others without pinning it there.
        Topmost = true;
        Topmost = false;
        Focus();
    }

    /// <summary>
    /// A hidden window stays hidden rather than being minimized.
    /// </summary>
    public void StepAside()
    {
        if (IsVisible)
            WindowState = WindowState.Minimized;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The last place becomes the next open's; closing only hides the window.
        SavePlacement();
        // Cancelling makes every close a hide, so the window object lives on for the next Present.
        // Closing handlers raised by the base call see Cancel already set.
        e.Cancel = true;
        Hide();
        base.OnClosing(e);
    }

    /// <summary>
    /// Content is replaced whole on each call. The page is then rebuilt without keepScroll, so the
    /// pane returns to the top of its page.
    /// </summary>
    private void Build()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(SidebarWidth) });
        // The Auto column takes the divider's one-pixel width, and the star column gives the pane
        // all the remaining width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var sidebar = BuildSidebar();
        Grid.SetColumn(sidebar, 0);
        grid.Children.Add(sidebar);

        var divider = new Border
        {
            Width = 1,
            Background = KrColors.Brush(KrColor.Separator)
        };
        Grid.SetColumn(divider, 1);
        grid.Children.Add(divider);

        _pageHost = new Border { Background = KrColors.Brush(KrColor.Canvas) };
        // The page lives beside the sidebar (no caption height to dodge here) but must
        // stay clear of a framed window's caption controls at the top corners.
        if (KrWindowChrome.IsApplied(this))
            _pageHost.Padding = new Thickness(0, KrWindowChrome.CaptionHeight, 0, 0);
        Grid.SetColumn(_pageHost, 2);
        grid.Children.Add(_pageHost);

        Content = grid;
        SyncSidebar();
        ShowPage();
    }

    private FrameworkElement BuildSidebar()
    {
        var panel = new DockPanel
        {
            Background = KrMaterials.CanvasBrushFor(this),
            LastChildFill = true
        };

        // The mark and the product name take the column's top, clear of its own rounded
        // selection pills below.
        var top = new StackPanel { Orientation = Orientation.Horizontal, Margin = KrLayout.Edges(16, 24, 16, 16) };
        top.Children.Add(new KrBrandMark(32) { Margin = KrLayout.After(8) });
        var productName = KrType.Text("LorvoLix", KrTextStyle.Subtitle, KrColor.TextPrimary);
        productName.VerticalAlignment = VerticalAlignment.Center;
        // The pane's section title follows the chosen section; this heading names the
        // window once at its own level, which the sidebar's colour and place do not.
        AutomationProperties.SetHeadingLevel(productName, AutomationHeadingLevel.Level1);
        top.Children.Add(productName);
        DockPanel.SetDock(top, Dock.Top);
        panel.Children.Add(top);

        _sidebar = new KrSidebar(Loc.L("Navigation"));
        foreach (var section in _sections)
            _sidebar.Add(MainPages.Title(section), MainPages.Glyph(section), section,
                section == MainSection.About);
        _sidebar.SelectionChanged += (_, _) =>
        {
            // Ignores changes made in code, items whose Tag is not a MainSection, and a reselect
            // of the section already shown.
            if (_syncingSidebar || _sidebar.SelectedItem is not KrSidebarItem { Tag: MainSection picked })
                return;
            if (picked != _section)
                Navigate(picked);
        };
        panel.Children.Add(_sidebar);

        return panel;
    }

    private void SyncSidebar()
    {
        if (_sidebar == null)
            return;
        _syncingSidebar = true;
        try
        {
            // When the current section has no item, FirstOrDefault yields null and the selection
            // is cleared.
            _sidebar.SelectedItem = _sidebar.Items.OfType<KrSidebarItem>()
                .FirstOrDefault(i => i.Tag is MainSection s && s == _section);
        }
        finally
        {
            _syncingSidebar = false;
        }
    }

    // A failing page build is a bug in that page, not in the window: the pane then
    // falls back to the section's own default page.
    private void ShowPage(bool keepScroll = false)
    {
        // A section with no entry in _pages builds its default page inside a scroller.
        var (build, scrolls) = _pages.TryGetValue(_section, out var page)
            ? page
            : (() => MainPages.Build(_section, this, _actions), true);
        UIElement built;
        try
        {
            built = build();
        }
        catch (Exception ex)
        {
            Diagnostics.Log($"[main] page {_section} failed to build: {ex}");
            // The fallback build has no catch of its own, so an exception it throws reaches the
            // caller.
            built = MainPages.Build(_section, this, _actions);
        }

        // A page that does not scroll goes into the pane unwrapped. A refresh reuses the
        // existing scroller, so only the scroll position and the focused control are
        // carried across the rebuild.
        if (!scrolls)
        {
            _pageHost.Child = built;
            return;
        }
        // Reuse happens only when the pane already holds a ScrollViewer. Otherwise a new scroller
        // is made and the page opens at the top.
        if (keepScroll
            && _pageHost.Child is ScrollViewer existing)
        {
            var scroll = existing.VerticalOffset;
            var focused = FocusedNameIn(existing);
            existing.Content = built;
            // Loaded priority runs after the new content's layout pass, so the old offset and the
            // named controls exist by the time they are applied.
            existing.Dispatcher.BeginInvoke(new Action(() =>
            {
                existing.ScrollToVerticalOffset(scroll);
                // Focus comes back only if the rebuilt page has a focusable element with the same
                // automation name.
                if (focused is { } name && FindNamed(existing, name) is { } again)
                    again.Focus();
            }), System.Windows.Threading.DispatcherPriority.Loaded);
            return;
        }
        _pageHost.Child = new ScrollViewer
        {
            Content = built,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false
        };
    }

    // The focused control is carried across a same-section refresh by its name — the
    // only stable handle a rebuilt page offers, since identity does not survive it.
    private static string? FocusedNameIn(DependencyObject root)
    {
        // Returns null when focus lies outside the scroller, when the focused element is not a
        // FrameworkElement, or when it has no automation name.
        if (Keyboard.FocusedElement is not FrameworkElement focused || !focused.IsDescendantOf(root))
            return null;
        var name = AutomationProperties.GetName(focused);
        return string.IsNullOrEmpty(name) ? null : name;
    }

    /// <summary>
    /// Searches the visual tree depth-first and parent before children. With duplicate names, the
    /// first match in tree order wins, so focus may land on a different control than before.
    /// </summary>
    private static UIElement? FindNamed(DependencyObject root, string name)
    {
        int count = VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is UIElement element && element.Focusable
                && AutomationProperties.GetName(element) == name)
                return element;
            if (FindNamed(child, name) is { } found)
                return found;
        }
        return null;
    }

    /// <summary>
    /// A window minimized from maximized still counts as maximized, so it reopens maximized.
    /// </summary>
    private bool IsMaximizedOrWas =>
        WindowState == WindowState.Maximized
        || (WindowState == WindowState.Minimized && _stateBeforeMinimized == WindowState.Maximized);

    protected override void OnStateChanged(EventArgs e)
    {
        // Only states other than minimized are recorded, so leaving minimized goes back to normal
        // or maximized.
        if (WindowState != WindowState.Minimized)
            _stateBeforeMinimized = WindowState;
        base.OnStateChanged(e);
    }

    private void RestorePlacement()
    {
        var workArea = new ScreenArea(SystemParameters.WorkArea.Left, SystemParameters.WorkArea.Top,
            SystemParameters.WorkArea.Width, SystemParameters.WorkArea.Height);
        var virtualScreen = new ScreenArea(SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
            SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight);
        // With no saved placement, the window is centred in the primary work area. A saved one is
        // fitted against the work area and the whole virtual screen, with the work area as the
        // fallback.
        var restored = _store.Settings.MainWindowPlacement?.FitTo(new[] { workArea, virtualScreen }, workArea) ?? MainWindowPlacement.Centered(workArea);

        // The saved place is fitted to the screens there are now, so a display that has
        // since gone leaves the window on a visible one.
        WindowStartupLocation = WindowStartupLocation.Manual;
        Left = restored.Left;
        Top = restored.Top;
        Width = restored.Width;
        Height = restored.Height;
        if (restored.Maximized)
            SourceInitialized += (_, _) => WindowState = WindowState.Maximized;
    }

    // The bounds of the normal (restored) state are the ones kept: a maximized window
    // remembers its restore bounds, so closing maximized returns to a sane window size.
    public void SavePlacement()
    {
        if (!IsLoaded)
            return;
        // When the window is maximized or minimized, RestoreBounds gives the bounds of its normal
        // state.
        Rect bounds = WindowState == WindowState.Normal
            ? new Rect(Left, Top, Width, Height)
            : RestoreBounds;
        // Empty, infinite or non-positive bounds are skipped, so the last good placement stays
        // saved.
        if (bounds.IsEmpty || !double.IsFinite(bounds.Width) || bounds.Width <= 0)
            return;

        var placement = new MainWindowPlacement(bounds.Left, bounds.Top, bounds.Width, bounds.Height,
            IsMaximizedOrWas);
        var section = _section;
        // When both place and section already match the stored values, nothing is written.
        if (Equals(_store.Settings.MainWindowPlacement, placement)
            && _store.Settings.MainWindowSection == section)
            return;
        try
        {
            // One edit keeps the place and the section together.
            _store.Mutate(s =>
            {
                s.MainWindowPlacement = placement;
                s.MainWindowSection = section;
            });
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            Diagnostics.Log("[main] could not remember the window's place: " + ex.Message);
        }
    }
}
