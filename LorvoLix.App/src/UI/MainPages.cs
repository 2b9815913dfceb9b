/*
 * Builds the main window's content pages from a section value, and runs the Settings page with its
 * pushed panes and search. `Title` and `Glyph` name a section, and `Build` picks either a
 * hand-over card that opens an outside settings pane or the Help list. `Column` then wraps every
 * page in a padded grid of capped width. `MainSettingsPages` registers page factories with the
 * window, and its one state, `_pushed`, decides whether the Settings factory yields the index or a
 * pane. `Show` sets that state before navigating and restores it if navigation is refused, while
 * `Back` and leaving Settings clear it. The search text outlives rebuilds of the index, and each
 * window activation queues a check that reloads the pane on screen when its settings are stale.
 */
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Home;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;

namespace LorvoLix.App.UI;

/// <summary>
/// The content area's pages. The Settings entry is built by
/// <see cref="MainSettingsPages"/>, which owns the pushed pane and the search.
/// </summary>
public static class MainPages
{
    /// <summary>Matches the Settings dialog's column.</summary>
    public const double ColumnMaxWidth = 744d;

    /// <summary>
    /// Every section without its own arm falls to the default, Help included, so a newly added
    /// section would read "Help" until it gets an arm here; Glyph and Build fall through the same
    /// way.
    /// </summary>
    public static string Title(MainSection section) => section switch
    {
        MainSection.Home => Loc.L("Home"),
        MainSection.Library => Loc.L("Library"),
        MainSection.Voices => Loc.L("Voices"),
        MainSection.Shortcuts => Loc.L("Shortcuts"),
        MainSection.Settings => Loc.L("Settings"),
        MainSection.Account => Loc.L("Account"),
        _ => Loc.L("Help"),
    };

    /// <summary>A section's mark, one shape so every page is recognised the same way.</summary>
    public static string Glyph(MainSection section) => section switch
    {
        MainSection.Home => "\uE80F",
        MainSection.Library => "\uE8F1",
        MainSection.Voices => "\uE767",
        MainSection.Shortcuts => "\uE765",
        MainSection.Settings => "\uE713",
        MainSection.Account => "\uE77B",
        _ => "\uE897",
    };

    /// <summary>
    /// The content of <paramref name="section"/>.
    /// </summary>
    /// <remarks>
    /// A section that is not built yet carries its means of opening today's
    /// window and says what is there: the list never dead-ends.
    /// </remarks>
    public static UIElement Build(MainSection section, MainWindow window, MainWindowActions actions) => section switch
    {
        MainSection.Library => HandOver(section,
            Loc.L("Your starred documents and audiobooks, in one place."),
            Loc.L("Show Library"), actions.OpenLibrary),

        MainSection.Voices => HandOver(section,
            Loc.L("Choose the voice that reads to you, and try it."),
            Loc.L("Open in Settings"), () => actions.OpenSettings(SettingsPane.Voice)),

        MainSection.Shortcuts => HandOver(section,
            Loc.L("See and change the keys that read for you."),
            Loc.L("Open in Settings"), () => actions.OpenSettings(SettingsPane.Shortcuts)),

        MainSection.Settings => SettingsHandOver(actions),

        MainSection.Account => HandOver(section,
            Loc.L("Your plan, your reading credit and signing in."),
            Loc.L("Open in Settings"), () => actions.OpenSettings(SettingsPane.Account)),

        MainSection.Help => Help(window, actions),

        _ => HandOver(section,
            Loc.L("Reading, voice and shortcuts"),
            Loc.L("Open in Settings"), () => actions.OpenSettings(SettingsPane.Basics)),
    };

    /// <summary>A page's content, padded and held to the reading column's width.</summary>
    public static FrameworkElement Column(UIElement content, double maxWidth = ColumnMaxWidth)
    {
        var grid = new Grid();
        // The single star column fills the window up to maxWidth and stops there, so on a wide
        // window the spare width stays empty instead of stretching lines of text.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1d, GridUnitType.Star), MaxWidth = maxWidth });
        grid.Children.Add(new Border { Padding = KrLayout.Edges(32d, 24d, 32d, 32d), Child = content });
        return grid;
    }

    /// <summary>A page's heading, announced as the first level.</summary>
    public static TextBlock PageTitle(string text)
    {
        var title = KrType.Text(text, KrTextStyle.Title, KrColor.Label);
        // A level-one heading lets a screen reader user jump straight to the page's start with
        // heading navigation.
        AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
        title.Margin = KrLayout.Below(16);
        return title;
    }

    /// <summary>
    /// A page that is not built yet carries its means of opening today's
    /// window: the list never dead-ends, and says what is there.
    /// </summary>
    private static FrameworkElement HandOver(MainSection section, string message, string action, System.Action open)
    {
        var empty = new KrEmptyState(Glyph(section), Title(section), message, action);
        empty.ActionButton.Click += (_, _) => open();
        // The help text repeats the card's message, so a screen reader landing directly on the
        // button still hears what it leads to.
        AutomationProperties.SetHelpText(empty.ActionButton, message);
        return Column(new KrCard(empty, 16d));
    }

    /// <summary>
    /// Settings' own hand-over earns the ribbon's relaunch: the wizard is not a
    /// setting, but it is where a listener who has changed their mind goes back
    /// to.
    /// </summary>
    private static FrameworkElement SettingsHandOver(MainWindowActions actions)
    {
        // The card is built here rather than through HandOver because a second button has to join
        // the empty state's children before the card wraps it.
        var empty = new KrEmptyState("\uE713", Loc.L("Settings"),
            Loc.L("Reading, voice and shortcuts"), Loc.L("Open in Settings"));
        empty.ActionButton.Click += (_, _) => actions.OpenSettings(SettingsPane.Basics);
        var rerun = new KrButton(Loc.L("Run Setup Again…"), KrButtonKind.Plain,
            glyph: "\uE72C") { HorizontalAlignment = HorizontalAlignment.Center, Margin = KrLayout.Above(8) };
        rerun.Click += (_, _) => actions.RunSetup();
        empty.Children.Add(rerun);
        return Column(new KrCard(empty, 16d));
    }

    /// <summary>
    /// This PC's way of asking for help, in-app: the tour, Report a problem,
    /// shortcuts, the wizard again, privacy, and the website.
    /// </summary>
    private static FrameworkElement Help(MainWindow window, MainWindowActions actions)
    {
        var page = new StackPanel { Children = { PageTitle(Loc.L("Help")) } };
        // The section's own title is hidden because the page title above already says Help, so it
        // is not announced twice.
        var list = new KrSettingsSection(Loc.L("Help")) { Title = { Visibility = Visibility.Collapsed } };
        // Opens the section inside the main window's Settings page when the window offers
        // ShowSettingsSection. Otherwise it falls back to opening the given pane through
        // OpenSettings.
        void Pane(SettingsSection section, SettingsPane fallback)
        {
            if (actions.ShowSettingsSection is { } show) show(section);
            else actions.OpenSettings(fallback);
        }
        Link(list, "\uE8F0", Loc.L("Usage tour"),
            Loc.L("Try every action yourself, step by step. About ten minutes."), actions.OpenTour);
        Link(list, "\uED15", Loc.L("Report a problem or suggest an idea"),
            Loc.L("Write to us from here. We read every message."), () => Pane(SettingsSection.Report, SettingsPane.Feedback));
        Link(list, "\uE765", Loc.L("Keyboard shortcuts"),
            Loc.L("See and change the keys that read for you."), () => window.Navigate(MainSection.Shortcuts));
        Link(list, "\uE72C", Loc.L("Run setup again"),
            Loc.L("At the end of Settings ▸ General."), () =>
            {
                // The setup entry has no pane to fall back to, so without ShowSettingsSection it
                // only navigates to the Settings section.
                if (actions.ShowSettingsSection is { } show) show(SettingsSection.Setup);
                else window.Navigate(MainSection.Settings);
            });
        Link(list, "\uEA18", Loc.L("Privacy"),
            Loc.L("What stays on this PC and what is sent."), () => Pane(SettingsSection.Privacy, SettingsPane.About));
        Link(list, "\uE774", Loc.L("Visit the website"), InterfaceDirection.Isolate(actions.WebsiteHost), actions.OpenWebsite);
        page.Children.Add(list);
        return Column(page);
    }

    /// <summary>
    /// Rows are added in call order, so the order of the Link calls in Help is the order on screen.
    /// </summary>
    private static void Link(KrSettingsSection list, string glyph, string title, string subtitle, System.Action open)
    {
        var row = new KrSettingsLinkRow(title, subtitle, glyph);
        row.Click += (_, _) => open();
        list.Add(row);
    }
}

/// <summary>
/// The Settings page: the index of
/// <see cref="SettingsSections.MainWindowIndex"/>, the panes it pushes, and
/// the one filter over them. The pushed pane lives here, not on the window,
/// because nothing outside Settings has any business with it.
/// </summary>
public sealed class MainSettingsPages
{
    private readonly MainWindow _window;
    private readonly SettingsPages _pages;
    /// <summary>
    /// Null means the Settings page shows the index, and a section means it shows that pane with a
    /// back control. It is only read when the Settings factory builds.
    /// </summary>
    private SettingsSection? _pushed;
    /// <summary>
    /// Kept on the instance so the index, rebuilt after a refresh or on return from a pane, comes
    /// back with the same filter and matches.
    /// </summary>
    private string _query = "";

    public MainSettingsPages(MainWindow window, SettingsPages pages)
    {
        _window = window ?? throw new System.ArgumentNullException(nameof(window));
        _pages = pages ?? throw new System.ArgumentNullException(nameof(pages));
        _window.SectionShown += section =>
        {
            // Leaving Settings for any other section forgets the pushed pane, so the next visit to
            // Settings starts at the index.
            if (section is not MainSection.Settings) _pushed = null;
        };
        // BeginInvoke queues the check instead of running it inside the Activated handler, so it
        // only runs once the activation event has finished.
        _window.Activated += (_, _) => _window.Dispatcher.BeginInvoke(new System.Action(ReloadIfStale), DispatcherPriority.Normal);
    }

    public SettingsPages Pages => _pages;

    /// <summary>The pane on screen: the sections that moved, the pushed pane, else the index.</summary>
    public SettingsSection? Visible => _window.Section switch
    {
        MainSection.Voices => SettingsSection.Voice,
        MainSection.Shortcuts => SettingsSection.Keyboard,
        MainSection.Account => SettingsSection.Account,
        MainSection.Settings => _pushed,
        _ => null,
    };

    /// <summary>The pages this table serves.</summary>
    public void Register()
    {
        _window.SetPage(MainSection.Voices, () => Page(SettingsSection.Voice, false), true);
        _window.SetPage(MainSection.Shortcuts, () => Page(SettingsSection.Keyboard, false), true);
        // The Account page is served from here only when this machine's settings include an
        // Account section.
        if (_pages.Sections.Contains(SettingsSection.Account))
            _window.SetPage(MainSection.Account, () => Page(SettingsSection.Account, false), true);
        // The factory reads _pushed each time it builds. The same Settings section therefore
        // yields a pane or the index, depending on the state at build time.
        _window.SetPage(MainSection.Settings, () =>
            _pushed is { } section ? Page(section, true) : Index(), true);
    }

    /// <summary>
    /// A pane's own way in. Voice, Shortcuts and Account are their rows; the
    /// rest share the Settings page, so they push.
    /// </summary>
    public bool Show(SettingsSection section)
    {
        // These three sections are their own entries in the window, so they navigate directly and
        // report the window's answer.
        switch (section)
        {
            case SettingsSection.Voice: return _window.Navigate(MainSection.Voices);
            case SettingsSection.Keyboard: return _window.Navigate(MainSection.Shortcuts);
            case SettingsSection.Account: return _window.Navigate(MainSection.Account);
        }
        var previous = _pushed;
        // _pushed must be set before Navigate, because navigating builds the Settings page and the
        // factory reads it then.
        _pushed = section;
        if (_window.Navigate(MainSection.Settings)) return true;
        // If the window refuses the navigation, the old value returns. For example, with the index
        // on screen and _pushed null, a refused Show(Privacy) leaves _pushed null, so a later
        // rebuild still shows the index.
        _pushed = previous;
        return false;
    }

    /// <summary>A saved change reads back in the pane it was made in.</summary>
    public void Reload()
    {
        // Visible is null on Home, on Help and on the Settings index (_pushed null), so only a
        // settings pane on screen is ever refreshed.
        if (_window.IsVisible && Visible is not null) _window.RefreshPage();
    }

    /// <summary>
    /// Reads the settings again when the window is activated, if the pane on
    /// screen is stale. It is deferred past the activation that raised it.
    /// </summary>
    internal void ReloadIfStale()
    {
        // Nothing happens when no settings pane is on screen, or when the one that is has not gone
        // stale.
        if (Visible is not { } visible || !_pages.IsStale(visible)) return;
        Reload();
    }

    private UIElement Page(SettingsSection section, bool back)
    {
        var page = new StackPanel();
        // Only panes pushed from the Settings index get a back control; Voices, Shortcuts and
        // Account are top-level sections with nowhere to go back to.
        if (back)
        {
            // A chevron and the word. Alt+Left backs up, as in File Explorer.
            var escape = new KrButton(Loc.L("Settings"), KrButtonKind.Plain, size: KrButtonSize.Small,
                                      glyph: ChevronBack)
            { Margin = KrLayout.Below(8) };
            AutomationProperties.SetName(escape, Loc.L("Back to Settings"));
            escape.ToolTip = Loc.L("Back to Settings");
            escape.Click += (_, _) => Back();
            page.Children.Add(escape);
            // PreviewKeyDown tunnels down from the page before any child sees the key, so Alt+Left
            // works even while focus sits in a text box on the pane.
            page.PreviewKeyDown += (_, e) =>
            {
                // While Alt is held, WPF reports Key.System and puts the real key in SystemKey.
                // The exact modifier test lets Alt+Shift+Left or Ctrl+Alt+Left pass through
                // untouched.
                if (e.Key != Key.System || e.SystemKey != Key.Left || Keyboard.Modifiers != ModifierKeys.Alt)
                    return;
                e.Handled = true;
                Back();
            };
        }
        page.Children.Add(MainPages.PageTitle(SettingsSections.Title(section)));
        // The window's RefreshPage goes to the section's builder, so the built pane can ask for
        // the whole page to be rebuilt.
        page.Children.Add(_pages.Build(section, _window.RefreshPage));
        return MainPages.Column(page);
    }

    private void Back()
    {
        // Clearing the pushed pane first makes the Settings factory build the index during the
        // navigation that follows.
        _pushed = null;
        _window.Navigate(MainSection.Settings);
    }

    /// <summary>
    /// The page's index: a search and every section available on this machine.
    /// </summary>
    private UIElement Index()
    {
        var page = new StackPanel { Children = { MainPages.PageTitle(Loc.L("Settings")) } };
        // The text box starts from the saved query, so a rebuilt index shows the same filter the
        // user last typed.
        var search = KrTextField.Style(new TextBox { Text = _query, MaxWidth = 320d, HorizontalAlignment = HorizontalAlignment.Left },
                         Loc.L("Search settings"), Loc.L("Search"));
        search.Margin = KrLayout.Below(16);
        page.Children.Add(search);
        // The holder is not focusable, so Tab moves from the search box straight to the first row.
        var list = new ContentControl { Focusable = false };
        page.Children.Add(list);

        void ShowMatches()
        {
            var sections = SettingsSections.Filter(SettingsSections.MainWindowIndex, _query);
            // With no matches, the whole list is replaced by a single caption rather than left as
            // an empty group.
            if (sections.Count == 0)
            {
                // Announced once, in a region that holds nothing else.
                var none = KrType.Text(Loc.L("No matches"), KrTextStyle.Caption, KrColor.SecondaryLabel);
                AutomationProperties.SetLiveSetting(none, AutomationLiveSetting.Polite);
                list.Content = none;
                AnnounceLater(none);
                return;
            }
            // One row per section, never a page's own inner groups.
            var groups = new KrSettingsSection(Loc.L("Settings")) { Title = { Visibility = Visibility.Collapsed } };
            foreach (var section in sections)
            {
                var row = new KrSettingsLinkRow(SettingsSections.Title(section),
                    SettingsSections.Summary(section), SettingsPages.Glyph(section));
                // Each foreach iteration has its own variable, so each row's handler opens its own
                // section, not the last one in the loop.
                row.Click += (_, _) => Show(section);
                groups.Add(row);
            }
            list.Content = groups;
        }

        // The field is updated before ShowMatches because ShowMatches filters on _query, not on
        // the box.
        search.TextChanged += (_, _) => { _query = search.Text; ShowMatches(); };
        // Enter opens the first match.
        search.KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            // The filter runs again with the same query, so Enter opens the section shown first in
            // the list.
            var sections = SettingsSections.Filter(SettingsSections.MainWindowIndex, _query);
            // When nothing matches, Enter is still marked handled but opens nothing.
            if (sections.Count > 0) Show(sections[0]);
        };
        // Fills the list once at build time, before any typing, using the saved query.
        ShowMatches();
        return MainPages.Column(page);
    }

    /// <summary>
    /// Queued at Loaded priority, the live-region event is raised only after the caption has been
    /// put in the list and laid out, rather than while it is still being added.
    /// </summary>
    private static void AnnounceLater(UIElement element) =>
        element.Dispatcher.BeginInvoke(new System.Action(() => KrAnnounce.LiveRegionChanged(element)), DispatcherPriority.Loaded);

    // The pane's back control points back the way the window came: right, in a
    // right-to-left culture.
    private static string ChevronBack => InterfaceDirection.IsRightToLeft ? "\uE76C" : "\uE76B";
}
