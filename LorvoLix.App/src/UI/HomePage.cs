/*
 * Draws the main window's Home page from one HomeSnapshot: a greeting, the quick reads with their
 * shortcuts, the documents to continue, this week's figures, and the reading history grouped by
 * day. Every control only calls one of the HomeActions, so the host decides what reading,
 * opening, re-reading, deleting and clearing do; a new snapshot draws the page afresh.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.History;
using LorvoLix.Core.Home;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;

namespace LorvoLix.App.UI;

/// <summary>The Home page. It keeps nothing between draws but the host's actions.</summary>
public sealed class HomePage
{
    private readonly HomeActions _actions;

    /// <summary>
    /// Rejects a null actions object when the page is made, so a missing host fails here and not at
    /// the first click.
    /// </summary>
    public HomePage(HomeActions actions) => _actions = actions ?? throw new ArgumentNullException(nameof(actions));

    /// <summary>The page for <paramref name="snapshot"/>.</summary>
    public FrameworkElement Build(HomeSnapshot snapshot)
    {
        // The sections are stacked in a fixed order, and the same snapshot always gives the same
        // page.
        var page = new StackPanel();
        page.Children.Add(MainPages.PageTitle(HomeFormat.Greeting(snapshot.Now.Hour)));
        page.Children.Add(QuickReads(snapshot));
        // The welcome section appears only when the history list is empty and the week is empty
        // too. Either one alone is enough to hide it.
        if (snapshot.History.Count == 0 && snapshot.Week.IsEmpty) page.Children.Add(TryIt());
        // The section is left out entirely when there is no book to continue. There is no empty
        // heading.
        if (snapshot.ContinueBooks.Count > 0) page.Children.Add(ContinueListening(snapshot));
        page.Children.Add(Week(snapshot));
        page.Children.Add(History(snapshot));
        return MainPages.Column(page);
    }

    private UIElement QuickReads(HomeSnapshot snapshot)
    {
        var row = new WrapPanel { Margin = KrLayout.Below(24) };
        // The snapshot's OffersSelection flag is passed to HomeContent.QuickActions, which picks
        // the actions drawn as cards.
        foreach (var action in HomeContent.QuickActions(snapshot.OffersSelection))
        {
            var content = new StackPanel { Margin = KrLayout.Pad(16, 12), MinWidth = 150 };
            content.Children.Add(new KrGlyph(Glyph(action), 20, KrColors.Brush(KrColor.Accent)) { HorizontalAlignment = HorizontalAlignment.Left });
            var title = KrType.Text(Title(action), KrTextStyle.BodyStrong, KrColor.TextPrimary, true);
            title.Margin = KrLayout.Above(8);
            content.Children.Add(title);
            // The card's accessible name starts as the visible title. For example "Read a Region"
            // becomes "Read a Region, " plus the shortcut's spoken text when there is a hotkey.
            var name = Title(action);
            // An action with no hotkey gets no shortcut line, and its name stays the title alone.
            if (action.Hotkey() is { } hotkey)
            {
                // The key is read from the snapshot's settings, so it shows the binding as of this
                // draw.
                var keys = new KrShortcut(hotkey.Get(snapshot.Settings)) { Margin = KrLayout.Above(8), HorizontalAlignment = HorizontalAlignment.Left };
                content.Children.Add(keys);
                name += ", " + keys.SpokenText;
            }
            var card = new HomeCardButton(content, name) { Margin = KrLayout.Edges(0, 0, 12, 12) };
            // Each card's handler captures that iteration's action, so each card performs its own
            // action.
            card.Click += (_, _) => _actions.Perform(action);
            row.Children.Add(card);
        }
        return row;
    }

    private UIElement TryIt()
    {
        var group = new KrSettingsSection(Loc.L("New here?")) { Margin = KrLayout.Below(24) };
        var listen = new KrButton(Loc.L("Try It"), KrButtonKind.Primary, KrButtonSize.Small);
        listen.Click += (_, _) => _actions.TryIt();
        group.Add(new KrSettingsRow(Loc.L("Hear LorvoLix read"),
            Loc.L("Select text in any app, or press a key, and LorvoLix reads it to you."), listen));
        return group;
    }

    private UIElement ContinueListening(HomeSnapshot snapshot)
    {
        var group = new KrSettingsSection(Loc.L("Continue listening")) { Margin = KrLayout.Below(24) };
        foreach (var book in snapshot.ContinueBooks)
        {
            var row = new KrSettingsLinkRow(book.Title, null, "\uE8F1");
            // The handler captures just the id in a local, not the book.
            var id = book.Id;
            row.Click += (_, _) => _actions.OpenBook(id);
            group.Add(row);
        }
        // The Library link is always added last, after any books.
        var library = new KrSettingsLinkRow(Loc.L("Show Library"), null, "\uE8F1");
        library.Click += (_, _) => _actions.ShowLibrary();
        group.Add(library);
        return group;
    }

    private static UIElement Week(HomeSnapshot snapshot)
    {
        var week = snapshot.Week;
        var group = new KrSettingsSection(Loc.L("This week")) { Margin = KrLayout.Below(24) };
        var figures = new WrapPanel { Margin = KrLayout.Pad(16, 12) };
        figures.Children.Add(Figure(HomeFormat.Duration(week.Seconds), Loc.L("Listening"), HomeFormat.SpokenDuration(week.Seconds)));
        figures.Children.Add(Figure(HomeFormat.Count(week.Words), Loc.L("Words")));
        figures.Children.Add(Figure(HomeFormat.Count(week.Pages), Loc.L("Pages")));
        figures.Children.Add(Figure(HomeFormat.Count(week.Readings), Loc.L("Readings")));
        group.Add(figures);

        // One bar a day, its height the day's share of the busiest day.
        var most = week.Days.Count == 0 ? 0 : week.Days.Max(d => d.Seconds);
        var bars = new StackPanel { Orientation = Orientation.Horizontal, Margin = KrLayout.Pad(16, 12) };
        foreach (var day in week.Days)
        {
            var column = new StackPanel { Width = 40 };
            // Each bar's height is scaled so the busiest day is 48 high. For example, with most =
            // 600 a day of 300 gives 48 * 300 / 600 = 24. Math.Max keeps at least 2, so an idle
            // day still shows a sliver. When most is 0, every bar is 2.
            var bar = new Border
            {
                Height = Math.Max(2, most > 0 ? 48 * day.Seconds / most : 0),
                Width = 16,
                CornerRadius = KrLayout.Round(3),
                VerticalAlignment = VerticalAlignment.Bottom,
                Background = KrColors.Brush(day.Seconds > 0 ? KrColor.Accent : KrColor.Separator),
            };
            // The holder is a fixed 48 high, and the bar is bottom-aligned inside it, so bars of
            // different heights share one baseline.
            var holder = new Border { Height = 48, Child = bar };
            column.Children.Add(holder);
            var initial = KrType.Text(HomeFormat.WeekdayInitial(day.Date), KrTextStyle.Caption, KrColor.TextSecondary, false);
            initial.HorizontalAlignment = HorizontalAlignment.Center;
            column.Children.Add(initial);
            // The visible label is only a weekday initial. The column's automation name gives the
            // full weekday and the spoken duration instead.
            AutomationProperties.SetName(column,
                HomeFormat.WeekdayName(day.Date) + ", " + HomeFormat.SpokenDuration(day.Seconds));
            bars.Children.Add(column);
        }
        group.Add(bars);
        return group;
    }

    /// <summary>
    /// When spoken is null, the automation name falls back to the visible value.
    /// </summary>
    private static UIElement Figure(string value, string label, string? spoken = null)
    {
        var stack = new StackPanel { Margin = KrLayout.After(32) };
        stack.Children.Add(KrType.Text(value, KrTextStyle.Title, KrColor.TextPrimary, false, tabular: true));
        stack.Children.Add(KrType.Text(label, KrTextStyle.Caption, KrColor.TextSecondary, false));
        // For example, "Words: " followed by the formatted count. Listening passes a spoken
        // duration so the time is read aloud in words.
        AutomationProperties.SetName(stack, label + ": " + (spoken ?? value));
        return stack;
    }

    private UIElement History(HomeSnapshot snapshot)
    {
        var page = new StackPanel();
        var enabled = snapshot.Settings.ReadingHistoryEnabled;
        var settings = new KrSettingsSection(Loc.L("Reading history"),
            Loc.L("It stays on this PC and is never sent anywhere.")) { Margin = KrLayout.Below(24) };
        var toggle = new KrToggle(Loc.L("Save reading history"), enabled,
            Loc.L("Home lists what you read, when, and in which app."));
        // The handler only reports the new value to the host. Nothing on this page changes in
        // response.
        toggle.Toggled += (_, on) => _actions.SetHistoryEnabled(on);
        settings.Add(toggle);
        // The Clear row is offered only when there is history to clear.
        if (snapshot.History.Count > 0)
        {
            var clear = new KrButton(Loc.L("Clear…"), KrButtonKind.Secondary, KrButtonSize.Small);
            // The visible label is the short "Clear…", so the button gets the full phrase as its
            // automation name.
            AutomationProperties.SetName(clear, Loc.L("Clear history"));
            clear.Click += (_, _) =>
            {
                // The confirmation is owned by the window holding the button. ClearHistory is
                // called only when Ask returns true.
                if (ClearHistoryConfirmation.Ask(Window.GetWindow(clear))) _actions.ClearHistory();
            };
            settings.Add(new KrSettingsRow(Loc.L("Clear history"), null, clear));
        }
        page.Children.Add(settings);

        // HomeContent.GroupByDay receives the history, HomeContent.HistoryPageSize and the
        // snapshot's time zone. One section is drawn per group it returns.
        foreach (var day in HomeContent.GroupByDay(snapshot.History, HomeContent.HistoryPageSize, snapshot.Zone))
        {
            // Each heading is formatted against snapshot.Today, the same reference day for every
            // group.
            var group = new KrSettingsSection(HomeFormat.Day(day.Day, snapshot.Today)) { Margin = KrLayout.Below(16) };
            foreach (var entry in day.Entries) group.Add(Entry(entry, snapshot.Zone));
            page.Children.Add(group);
        }
        return page;
    }

    private UIElement Entry(ReadingHistoryEntry entry, TimeZoneInfo zone)
    {
        // The time uses the same zone as the day grouping, so an entry's time agrees with the
        // heading above it.
        var when = HomeFormat.Time(entry.StartedAt, zone);
        var detail = HomeContent.SourceName(entry) + " · " + when;
        // The duration is appended only when HomeContent.ShowsDuration allows it for this entry.
        if (HomeContent.ShowsDuration(entry)) detail += " · " + HomeFormat.Duration(entry.DurationSeconds);
        // A null, empty or whitespace snippet falls back to the source name, so the row never
        // shows blank text.
        var text = string.IsNullOrWhiteSpace(entry.Snippet) ? HomeContent.SourceName(entry) : entry.Snippet;

        var row = new DockPanel();
        var delete = KrButton.Icon("\uE74D", Loc.L("Delete from history"), KrButtonKind.Plain);
        delete.VerticalAlignment = VerticalAlignment.Center;
        var id = entry.Id;
        delete.Click += (_, _) => _actions.DeleteEntry(id);
        // The delete button is docked right and added first. The re-read row, as the DockPanel's
        // last child, then fills the remaining width.
        DockPanel.SetDock(delete, Dock.Right);
        row.Children.Add(delete);

        var reread = new KrSettingsLinkRow(text, detail, "\uE768") { ToolTip = Loc.L("Read it again") };
        // Re-reading gets the whole entry, while deleting needs only its id.
        reread.Click += (_, _) => _actions.Reread(entry);
        row.Children.Add(reread);
        return row;
    }

    /// <summary>
    /// Any action other than the three named ones falls through to the document title.
    /// </summary>
    private static string Title(HomeQuickAction action) => action switch
    {
        HomeQuickAction.FullScreen => Loc.L("Read the Screen"),
        HomeQuickAction.Region => Loc.L("Read a Region"),
        HomeQuickAction.Selection => Loc.L("Read Selected Text"),
        _ => Loc.L("Open a Document…"),
    };

    /// <summary>
    /// The same fallback as Title applies, so an unnamed action gets the document glyph with the
    /// document title.
    /// </summary>
    private static string Glyph(HomeQuickAction action) => action switch
    {
        HomeQuickAction.FullScreen => "\uE7F4",
        HomeQuickAction.Region => "\uF407",
        HomeQuickAction.Selection => "\uE8B3",
        _ => "\uE8E5",
    };
}
