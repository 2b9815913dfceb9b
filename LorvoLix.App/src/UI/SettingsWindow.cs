/*
 * The settings window: a sidebar of the sections SettingsPages offers beside one page at a time.
 * Picking a section, ShowPane and the first opening all end in ShowSection, which builds the page
 * fresh from the store and raises SectionShown. Reload rebuilds the page in place after a change
 * made elsewhere, and ReloadIfStale does so only when the page read settings or a licence that
 * have since changed. The window opens on the section it was last left on, and closing only hides
 * it, remembering that section.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Design;
using LorvoLix.Core.Licensing;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;

namespace LorvoLix.App.UI;

/// <summary>The settings dialog, built once and shown again on every request.</summary>
public sealed class SettingsWindow : Window
{
    private const double SidebarWidth = 220;

    private readonly SettingsStore _store;
    private readonly SettingsPages _pages;
    private KrSidebar _sidebar = null!;
    private Border _pageHost = null!;
    private SettingsSection _section;
    /// <summary>True while the sidebar's selection is set in code, so it does not navigate again.</summary>
    private bool _syncingSidebar;

    /// <param name="account">Null hides the account section.</param>
    /// <param name="updates">Null hides the updates group.</param>
    public SettingsWindow(SettingsStore store, IVoiceCatalog voices, ILicense license,
        CloudAccount? account, UpdateUi? updates)
    {
        _store = store ?? throw new ArgumentNullException(nameof(store));
        _pages = new SettingsPages(store, voices, license, account, updates) { Owner = () => this };
        _section = SettingsSections.Restore(store.Settings.SettingsWindowSection, account is not null);
        Title = Loc.L("LorvoLix Settings");
        AutomationProperties.SetName(this, Title);
        Width = 880;
        Height = 680;
        MinWidth = 720;
        MinHeight = 480;
        ShowInTaskbar = true;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        KrWindowChrome.SetExtendsContent(this, true);
        KrMaterials.Follow(this, KrBackdrop.Mica, Build);
        Build();
    }

    /// <summary>The pages shown here, for the host to follow what they build.</summary>
    public SettingsPages Pages => _pages;

    /// <summary>What the pages ask of the app.</summary>
    public SettingsActions Actions
    {
        get => _pages.Actions;
        set => _pages.Actions = value;
    }

    /// <summary>The section on screen.</summary>
    public SettingsSection Section => _section;

    /// <summary>Raised after a section's page is shown.</summary>
    public event Action<SettingsSection>? SectionShown;

    /// <summary>Shows the window in front, on the page it holds, read afresh.</summary>
    public void Present()
    {
        ShowSection(_section);
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>Switches to the page that holds <paramref name="pane"/>.</summary>
    public void ShowPane(SettingsPane pane) => ShowSection(pane.Section());

    /// <summary>Switches to the account page, where signing in happens.</summary>
    public void ShowAccountPane() => ShowPane(SettingsPane.Account);

    /// <summary>Rebuilds the page on screen, so a change made elsewhere shows in it.</summary>
    public void Reload()
    {
        if (IsVisible) ShowPage();
    }

    /// <summary>Rebuilds the page only when what it shows has changed since it was built.</summary>
    public void ReloadIfStale()
    {
        if (_pages.IsStale(_section)) Reload();
    }

    /// <summary>Remembers the section on screen for the next opening.</summary>
    public void SaveSection()
    {
        if (_store.Settings.SettingsWindowSection == _section) return;
        try { _store.Mutate(s => s.SettingsWindowSection = _section); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Diagnostics.Log("[settings] could not remember the open section: " + e.Message);
        }
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing only hides, so the same window comes back on the next request.
        SaveSection();
        e.Cancel = true;
        Hide();
        base.OnClosing(e);
    }

    private void ShowSection(SettingsSection section)
    {
        _section = _pages.Sections.Contains(section) ? section : SettingsSection.General;
        SyncSidebar();
        ShowPage();
        SectionShown?.Invoke(_section);
    }

    private void Build()
    {
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(SidebarWidth) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        _sidebar = new KrSidebar(Loc.L("Settings"))
        {
            Background = KrMaterials.CanvasBrushFor(this),
            Padding = KrLayout.Edges(8, 40, 8, 8),
        };
        foreach (var section in _pages.Sections)
            _sidebar.Add(SettingsSections.Title(section), SettingsPages.Glyph(section), section,
                section == SettingsSection.Account);
        _sidebar.SelectionChanged += (_, _) =>
        {
            if (_syncingSidebar || _sidebar.SelectedItem is not KrSidebarItem { Tag: SettingsSection picked })
                return;
            if (picked != _section) ShowSection(picked);
        };
        Grid.SetColumn(_sidebar, 0);
        grid.Children.Add(_sidebar);

        var divider = new Border { Width = 1, Background = KrColors.Brush(KrColor.Separator) };
        Grid.SetColumn(divider, 1);
        grid.Children.Add(divider);

        _pageHost = new Border { Background = KrColors.Brush(KrColor.Canvas) };
        if (KrWindowChrome.IsApplied(this))
            _pageHost.Padding = new Thickness(0, KrWindowChrome.CaptionHeight, 0, 0);
        Grid.SetColumn(_pageHost, 2);
        grid.Children.Add(_pageHost);

        Content = grid;
        SyncSidebar();
        ShowPage();
    }

    private void SyncSidebar()
    {
        _syncingSidebar = true;
        try
        {
            _sidebar.SelectedItem = _sidebar.Items.OfType<KrSidebarItem>()
                .FirstOrDefault(i => i.Tag is SettingsSection s && s == _section);
        }
        finally
        {
            _syncingSidebar = false;
        }
    }

    private void ShowPage()
    {
        var page = new StackPanel();
        page.Children.Add(MainPages.PageTitle(SettingsSections.Title(_section)));
        page.Children.Add(_pages.Build(_section, ShowPage));
        _pageHost.Child = new ScrollViewer
        {
            Content = MainPages.Column(page),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Focusable = false,
        };
    }
}
