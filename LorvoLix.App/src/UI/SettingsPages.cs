/*
 * Builds each section of the settings window as a fresh WPF panel and wires every control straight
 * to SettingsStore.Mutate, so each change is saved as it is made. Build records which settings
 * object and which licence answers it read, and IsStale compares them with the current ones so the
 * host can rebuild a page that has gone out of date. Changes that alter what a page shows, such as
 * the voice or OCR engine, queue the host's rebuild callback on the dispatcher instead of editing
 * the page in place. Work outside the page itself (setup, tour, voice preview, plans, history
 * clearing, entitlement refresh) goes through the Actions callbacks. Dialogs get the Owner window
 * as parent only while that window is visible.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using LorvoLix.App.Platform;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Ai;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Ocr;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Telemetry;
using LorvoLix.Core.Tts;
using LorvoLix.Core.Tts.Cloud;
using LorvoLix.Core.Tts.Edge;
using Microsoft.Win32;

namespace LorvoLix.App.UI
{
    /// <summary>
    /// Renders one settings page at a time inside the themed window. The left-hand list
    /// shows the sections; each Build builds the page for the one chosen. Switching sections
    /// rebuilds only the page, and every change writes
    /// straight through SettingsStore and takes effect at once.
    /// </summary>
    public sealed class SettingsPages
    {
        /// <summary>
        /// Set only when the account page is built, and kept afterwards so ClearAccountStatus and
        /// RefreshAccountInBackground reach the pane last shown. It is null until the account page
        /// has been opened once.
        /// </summary>
        private AccountSettingsPane _accountPane;
        private readonly SettingsStore _store;
        private readonly IVoiceCatalog _voices;
        private readonly LorvoLix.Core.Licensing.ILicense _license;
        private readonly LorvoLix.Core.Cloud.CloudAccount _account;
        private readonly UpdateUi _updates;
        /// <summary>
        /// The settings instance the open page was read from. IsStale compares it by reference, so
        /// a later change counts only if _store.Settings then returns a different instance.
        /// </summary>
        private AppSettings _builtFrom;
        /// <summary>
        /// The Entitlement() bitmask taken when the page was built; IsStale compares it with a
        /// fresh one to catch a licence change.
        /// </summary>
        private int _builtEntitlement;
        /// <summary>
        /// The host's callback that rebuilds the open page. It starts as a no-op, so RebuildLater
        /// does nothing harmful before the first Build.
        /// </summary>
        private Action _rebuild = () => { };

        /// <summary>What the pages do. All of it is window chrome, kept out of this class.</summary>
        public SettingsActions Actions { get; set; } = new SettingsActions();

        /// <summary>The window confirmations belong to, for the page that is open when they ask.</summary>
        public Func<Window> Owner { get; set; } = () => null;

        /// <summary>
        /// store and voices are required. A missing licence becomes a FreeLicense. A null account
        /// hides the account section and page, and a null updates hides the updates group.
        /// </summary>
        public SettingsPages(
            SettingsStore store, IVoiceCatalog voices,
            LorvoLix.Core.Licensing.ILicense license = null,
            LorvoLix.Core.Cloud.CloudAccount account = null,
            UpdateUi updates = null)
        {
            _store = store ?? throw new ArgumentNullException(nameof(store));
            _voices = voices ?? throw new ArgumentNullException(nameof(voices));
            // The fallback means _license is never null, so every page can call IsPro and
            // IsEntitled without a check.
            _license = license ?? new LorvoLix.Core.Licensing.FreeLicense();
            _account = account;
            _updates = updates;
        }

        /// <summary>The sections to list; the account one only when there is an account.</summary>
        public IReadOnlyList<SettingsSection> Sections => SettingsSections.Available(_account is not null);

        /// <summary>Fires after a page is built.</summary>
        public event Action<SettingsSection> Built;

        /// <summary>Builds the page showing one section. Calling again replaces it.</summary>
        public FrameworkElement Build(SettingsSection section, Action rebuild)
        {
            // A null callback becomes a no-op, so RebuildLater can always invoke _rebuild.
            _rebuild = rebuild ?? (static () => { });
            // Both snapshots are taken before any builder runs. Any later store change that
            // replaces the settings instance makes IsStale true, including changes made on this
            // same page.
            _builtFrom = _store.Settings;
            _builtEntitlement = Entitlement();

            // The page is a single vertical stack. Each builder appends groups, rows and notices
            // to it in display order.
            var page = new StackPanel();
            switch (section)
            {
                case SettingsSection.General: BuildGeneral(page); break;
                case SettingsSection.Voices: BuildVoices(page); break;
                case SettingsSection.Reading: BuildReading(page); break;
                case SettingsSection.Dyslexia: BuildDyslexia(page); break;
                case SettingsSection.Highlight: BuildHighlight(page); break;
                case SettingsSection.TextRecognition: BuildTextRecognition(page); break;
                case SettingsSection.Shortcuts: BuildShortcuts(page); break;
                case SettingsSection.Account: BuildAccount(page); break;
                case SettingsSection.Feedback: BuildFeedback(page); break;
                // About, and any section not listed above, builds the About page.
                default: BuildAbout(page); break;
            }
            // Listeners hear about the page before the entitlement refresh below runs and before
            // the page is returned.
            Built?.Invoke(section);
            // Every entry to the account page can see a sign-out applied elsewhere meanwhile,
            // and a page that was never opened has to be waited out.
            if (section is SettingsSection.Account or SettingsSection.TextRecognition) Actions.RefreshEntitlement();
            // The caller places this panel in the window. A later Build makes a new panel, so
            // nothing from this one is reused.
            return page;
        }

        /// <summary>
        /// Whether the open page shows something that has since changed, so it can be rebuilt in
        /// place on the entry back instead of keeping what it read when it opened.
        /// </summary>
        public bool IsStale(SettingsSection section)
            => section is not (SettingsSection.Account or SettingsSection.Feedback)
               && (!ReferenceEquals(_builtFrom, _store.Settings)
                   || _builtEntitlement != Entitlement());

        /// <summary>
        /// Puts IsPro in the highest bit, then adds one bit per PremiumFeature value in enum order.
        /// With three features, Pro and only the second one entitled, the value goes 1, 10, 101,
        /// 1010, which is 10. Any change in those answers changes the number, and that is all
        /// IsStale needs.
        /// </summary>
        private int Entitlement()
        {
            var bits = _license.IsPro ? 1 : 0;
            foreach (var feature in Enum.GetValues<LorvoLix.Core.Licensing.PremiumFeature>())
                bits = (bits << 1) | (_license.IsEntitled(feature) ? 1 : 0);
            return bits;
        }

        /// <summary>
        /// Maps each section to the icon string shown beside it in the list. About and any unlisted
        /// section share the last entry.
        /// </summary>
        public static string Glyph(SettingsSection section) => section switch
        {
            SettingsSection.General => "\uE713",
            SettingsSection.Voices => "\uE767",
            SettingsSection.Reading => "\uE736",
            SettingsSection.Dyslexia => "\uE8D2",
            SettingsSection.Highlight => "\uE7E6",
            SettingsSection.TextRecognition => "\uE8FE",
            SettingsSection.Shortcuts => "\uE765",
            SettingsSection.Account => "\uE77B",
            SettingsSection.Feedback => "\uED15",
            _ => "\uE946",
        };

        /// <summary>
        /// Does nothing until the account page has been built at least once.
        /// </summary>
        public void ClearAccountStatus() => _accountPane?.ClearStatus();

        /// <summary>
        /// Without an account this returns at once. Otherwise it refreshes through the last account
        /// pane, or through a new pane with no plans callback if the page was never opened, and
        /// then asks the host to refresh entitlement.
        /// </summary>
        public void RefreshAccountInBackground()
        {
            if (_account is null) return;
            (_accountPane ?? new AccountSettingsPane(_account, () => _store.Settings, null)).RefreshInBackground();
            Actions.RefreshEntitlement();
        }

        // ---------------------------------------------------------------- Building blocks

        private static KrSettingsSection Group(Panel page, string title, string footer = null)
        {
            // The group is appended to the page as it is created, so groups appear in the order
            // the builders call Group. The bottom margin spaces them apart.
            var group = new KrSettingsSection(title, footer) { Margin = KrLayout.Below(24) };
            page.Children.Add(group);
            return group;
        }

        /// <summary>
        /// write receives the new state on every Toggled event. The starting state comes from isOn
        /// and not from the store, so callers pass the current setting.
        /// </summary>
        private static KrToggle Toggle(string title, bool isOn, string subtitle, Action<bool> write)
        {
            var toggle = new KrToggle(title, isOn, subtitle);
            toggle.Toggled += (_, on) => write(on);
            return toggle;
        }

        /// <summary>
        /// Options are added before Select so the selected value can be matched against them.
        /// Chosen is hooked only after Select, so the initial selection never reaches the chosen
        /// callback.
        /// </summary>
        private static KrDropdown Dropdown(string name,
            IEnumerable<(string Name, object Value)> options, object selected, Action<object> chosen)
        {
            var dropdown = new KrDropdown(name);
            foreach (var option in options) dropdown.Add(option.Name, option.Value);
            dropdown.Select(selected);
            dropdown.Chosen += (_, value) => chosen(value);
            return dropdown;
        }

        /// <summary>
        /// Greys a row out. Outside high contrast, rows other than toggles also fade, so
        /// nothing about them says they work.
        /// </summary>
        private static T Dimmed<T>(T row, bool enabled) where T : UIElement
        {
            // IsEnabled is set first, so the row stops taking input in every theme. The 0.4
            // opacity applies only outside high contrast and never to toggles, and re-enabling
            // puts it back to 1.
            row.IsEnabled = enabled;
            if (!KrTheme.IsHighContrast && row is not KrToggle) row.Opacity = enabled ? 1 : 0.4;
            return row;
        }

        /// <summary>
        /// Wraps loose content, such as a reading sample or a caption, so it is inset inside a
        /// group.
        /// </summary>
        private static Border Padded(UIElement content) => new()
        {
            Padding = KrLayout.Pad(16, 12),
            Child = content,
        };

        /// <summary>
        /// Notices go onto the page itself and not into a group, so they sit between groups with
        /// their own margins.
        /// </summary>
        private static KrStatusLine Notice(Panel page, KrStatusKind kind, string text)
        {
            var line = new KrStatusLine(kind, text);
            line.Margin = KrLayout.Edges(4, 0, 4, 24);
            page.Children.Add(line);
            return line;
        }

        /// <summary>Rebuilds the page on the next pass, clear of whatever click is in flight.</summary>
        private void RebuildLater()
            => System.Windows.Threading.Dispatcher.CurrentDispatcher.BeginInvoke(
                _rebuild, System.Windows.Threading.DispatcherPriority.Background);

        /// <summary>The window to ask a question in, or nothing when there is none or it is hidden.</summary>
        private Window OwnerWindow()
        {
            // A window that is missing or hidden yields null, so dialogs get no parent instead of
            // a window that cannot be seen.
            var owner = Owner();
            return owner is null || !owner.IsVisible ? null : owner;
        }

        // ---------------------------------------------------------------- Pages

        private void BuildGeneral(Panel page)
        {
            // Rows on this page open on this snapshot. The handlers write through the store and do
            // not update it.
            var current = _store.Settings;
            var language = Group(page, Loc.L("Language"),
                Loc.L("Changing it restarts LorvoLix. Your settings stay."));
            // Each language is listed by its native name. A pick goes to ChangeLanguage, which may
            // decline and rebuild the page so the dropdown shows the stored language again.
            language.Add(new KrSettingsRow(Loc.L("Interface language"), null,
                Dropdown(Loc.L("Interface language"),
                    AppLanguages.All.Select(l => (AppLanguages.NativeName(l), (object)l)),
                    current.UiLanguage, value => ChangeLanguage((AppLanguage)value))));

            // The updates group appears only when an UpdateUi was supplied and IsAvailable returns
            // true.
            if (_updates is { } updates && updates.IsAvailable()) BuildUpdates(page, updates);

            // The ‘Open with’ registration is offered only to installs that are not packaged.
            if (!PackageIdentity.IsPackaged)
            {
                // Offered only when PackageIdentity.IsPackaged is false.
                var documents = Group(page, Loc.L("Documents"));
                documents.Add(Toggle(Loc.L("Show LorvoLix in ‘Open with’"),
                    current.ShowInOpenWith, null, show =>
                    {
                        // The choice is saved first, and then OpenWithRegistration.Apply brings
                        // the registration in line with it.
                        _store.Mutate(s => s.ShowInOpenWith = show);
                        OpenWithRegistration.Apply(show);
                    }));
            }

            // The setup group is always the last group on the General page.
            BuildSetupGroup(page);
        }

        private void BuildUpdates(Panel page, UpdateUi updates)
        {
            // The note is built once and reused, so when the footer is refreshed after a check
            // only the last-checked text changes.
            var note = Loc.L("LorvoLix checks once a day and never installs anything without asking. " +
                           "When you accept one it installs and reopens on the new version, never during a " +
                           "reading. Your settings, your library and your subscription are kept.");
            var group = Group(page, Loc.L("Updates"), note + " " + LastChecked(updates));
            group.Add(Toggle(Loc.L("Check for updates automatically"),
                _store.Settings.AutomaticUpdateChecks, null,
                on => _store.Mutate(s => s.AutomaticUpdateChecks = on)));

            // Clicking runs a check in place. Any result of the check is handled by UpdateUi and
            // not by this page.
            var check = new KrButton(Loc.L("Check Now"), KrButtonKind.Secondary, KrButtonSize.Small);
            check.Click += async (_, _) =>
            {
                // The button is disabled for the whole check, so a second click cannot start
                // another one. The finally block re-enables it and refreshes the footer even when
                // CheckNow throws.
                check.IsEnabled = false;
                try { await updates.CheckNow(); }
                finally
                {
                    check.IsEnabled = true;
                    // The footer is rewritten only if the group has one. Here the group always has
                    // one, because it was given the note, and the pattern match covers the null
                    // case.
                    if (group.Footer is { } footer) footer.Text = note + " " + LastChecked(updates);
                }
            };
            group.Add(new KrSettingsRow(Loc.L("Check for updates now"), null, check));
        }

        private static string LastChecked(UpdateUi updates)
        {
            // LastCheck returns a nullable time. A value is shown in local time in the short 'g'
            // format after passing through InterfaceDirection.IsolateValue. No value shows the
            // 'never' text.
            var last = updates.LastCheck();
            return last is { } when
                ? Loc.L("Last checked: {0}", InterfaceDirection.IsolateValue(when.ToLocalTime().ToString("g")))
                : Loc.L("Last checked: never");
        }

        /// <summary>Asks before restarting, because it restarts. Every answer but Restart keeps the page.</summary>
        private void ChangeLanguage(AppLanguage language)
        {
            // Picking the language that is already stored does nothing, so no question is asked.
            if (language == _store.Settings.UiLanguage) return;

            // Asked in the language being moved to.
            var owner = OwnerWindow();
            // The title, text, buttons and dialog all use the target language. The choices are
            // numbered 0 Restart Now, 1 Later and 2 Cancel. Later is the default button, and
            // Cancel answers Escape.
            var choice = KrDialog.Ask(owner, Loc.L("Interface language", language),
                Loc.L("Interface language", language),
                Loc.L("The interface language changes when LorvoLix restarts. " +
                      "Nothing you have set is lost.\n\nRestart now?", language),
                [
                    new KrDialogChoice(Loc.L("Restart Now", language), KrButtonKind.Primary),
                    new KrDialogChoice(Loc.L("Later", language), KrButtonKind.Secondary) { IsDefault = true },
                    new KrDialogChoice(Loc.L("Cancel", language), KrButtonKind.Secondary) { IsCancel = true },
                ],
                language);
            // A closed dialog (null) or Cancel (2) leaves the setting as it was. The queued
            // rebuild runs after the dropdown's own event, so the dropdown goes back to the stored
            // language.
            if (choice is null or 2)
            {
                RebuildLater();
                return;
            }

            // Reached only for 0 or 1, so Restart Now and Later both save the language before
            // anything else.
            _store.Mutate(s => s.UiLanguage = language);

            // 'Later' saves the language for the next start without restarting now.
            if (choice != 0) return;

            // False means the relaunch did not happen. The saved language still applies at the
            // next start, so the person is only told to reopen the app by hand.
            if (!AppRelaunch.Restart())
                // The language is saved, and the next start uses it.
                KrDialog.Notify(owner, Loc.L("Interface language", language), null,
                    Loc.L("Quit and reopen LorvoLix to apply the new interface language.", language),
                    language);
        }

        /// <summary>
        /// Both buttons only call the host through Actions. Nothing in this group changes settings.
        /// </summary>
        private void BuildSetupGroup(Panel page)
        {
            var group = Group(page, Loc.L("Setup"));

            var setup = new KrButton(Loc.L("Open Setup…"), KrButtonKind.Secondary, KrButtonSize.Small);
            setup.Click += (_, _) => Actions.RunSetup();
            group.Add(new KrSettingsRow(Loc.L("Run setup again"),
                Loc.L("Go through the first setup again: voices, reading and shortcuts."), setup));

            var tour = new KrButton(Loc.L("Open the Tour…"), KrButtonKind.Secondary, KrButtonSize.Small);
            tour.Click += (_, _) => Actions.OpenTour();
            group.Add(new KrSettingsRow(Loc.L("Usage tour"),
                Loc.L("Try every action yourself, step by step. About ten minutes."), tour));
        }

        private void BuildHighlight(Panel page)
        {
            // The floating-player rows open on this snapshot.
            var settings = _store.Settings;
            // One sample is shared with the colour picker's handler and shown below it.
            var sample = Sample();

            // The picker is given the store. Its Changed event only repaints the sample from the
            // settings read after the change.
            var picker = new HighlightColorPicker(_store);
            picker.Changed += () => sample.Render(_store.Settings, _license);

            var highlight = Group(page, Loc.L("Highlight"));
            highlight.Add(new KrSettingsRow(Loc.L("Highlight color"), null, picker));
            highlight.Add(Padded(sample));

            BuildFloatingPlayer(page, settings);
        }

        private void BuildFloatingPlayer(Panel page, AppSettings settings)
        {
            // The footer explains dragging and Ctrl-scroll resizing. This page stores only the
            // mode and the scale.
            var player = Group(page, Loc.L("Floating player"),
                Loc.L("Drag the player anywhere. Hold Ctrl and scroll on it to resize."));

            // Declared before the dropdown's own handler, which dims it.
            KrToggle hide = null;

            (string, object)[] choices =
            [
                (Loc.L("While reading"), PlaybackControlsMode.WhileReading),
                (Loc.L("Always"), PlaybackControlsMode.Always),
                (Loc.L("Off"), PlaybackControlsMode.Off),
            ];
            // The dropdown offers three modes, while the stored PlaybackControls value also
            // carries the hide-after-read choice. PickerChoice maps the stored value to one of the
            // three, and FromPicker gets both the pick and the current stored value to combine.
            player.Add(new KrSettingsRow(Loc.L("Show the player"), null,
                Dropdown(Loc.L("Show the player"), choices,
                    PlaybackControlsModes.PickerChoice(settings.PlaybackControls),
                    value =>
                    {
                        // The new value is computed inside Mutate from the settings being changed.
                        _store.Mutate(s => s.PlaybackControls = PlaybackControlsModes.FromPicker(
                            (PlaybackControlsMode)value, s.PlaybackControls));
                        // Dims or restores the hide toggle from the value just saved. hide is
                        // assigned after this handler is created, which is why it is declared
                        // first; it has been set by the time anyone can pick a mode.
                        Dimmed(hide, PlaybackControlsModes.HideAfterReadApplies(_store.Settings.PlaybackControls));
                    })));

            // Only does anything in some player modes, so it greys out in the others.
            hide = player.Add(Dimmed(Toggle(Loc.L("Hide after each read"),
                    PlaybackControlsModes.HideAfterReadToggle(settings.PlaybackControls),
                    Loc.L("With Always, the player hides a few seconds after a read ends."),
                    on => _store.Mutate(s => s.PlaybackControls =
                        PlaybackControlsModes.WithHideAfterRead(s.PlaybackControls, on))),
                PlaybackControlsModes.HideAfterReadApplies(settings.PlaybackControls)));

            // The picker always opens on a size it shows, even when the stored value is not
            // one of the presets.
            var current = AppSettings.SizePresets
                .MinBy(p => Math.Abs(p.Multiplier - settings.PlaybackControlsScale)).Multiplier;
            // Opens on the preset nearest the stored scale. If the presets were 1.0 and 1.25, a
            // stored 1.1 would open on 1.0, at distance 0.1 against 0.15. MinBy keeps the earlier
            // preset on a tie. Picking writes that preset's value and replaces any value between
            // presets.
            player.Add(new KrSettingsRow(Loc.L("Player size"), null,
                Dropdown(Loc.L("Player size"),
                    AppSettings.SizePresets.Select(p => (Loc.L(p.Name), (object)p.Multiplier)),
                    current, value => _store.Mutate(
                        s => s.PlaybackControlsScale = (double)value))));
        }

        private void BuildReading(Panel page)
        {
            // The rows open on this snapshot, while the sample is always rendered from the store.
            var settings = _store.Settings;
            var sample = Sample();

            // Captured for the rows that only matter while the pane is shown.
            var paneOn = settings.ReadingPaneEnabled;

            // The pane toggle, the font row, the size row and the sample all sit in this group.
            var reading = Group(page, Loc.L("Reading pane"));

            // Captured so the show/hide toggle can dim them.
            KrSettingsRow fontRow = null, sizeRow = null;
            // Saves the choice, then dims or restores the font and size rows and repaints the
            // sample. fontRow and sizeRow are assigned below, before anyone can click.
            reading.Add(Toggle(Loc.L("Show a reading pane while reading"), paneOn,
                Loc.L("Large text that highlights each word. Click a word to read from there."),
                on =>
                {
                    _store.Mutate(s => s.ReadingPaneEnabled = on);
                    Dimmed(fontRow, on);
                    Dimmed(sizeRow, on);
                    sample.Render(_store.Settings, _license);
                }));

            // The font whose key is 'dyslexic' is listed only with the DyslexiaReading
            // entitlement. Every other font is always listed. Options are stored by key and shown
            // by their localized label.
            var fonts =
                from font in AppSettings.ReadingPaneFonts
                where font.Id != "dyslexic" || _license.IsEntitled(LorvoLix.Core.Licensing.PremiumFeature.DyslexiaPane)
                select (Loc.L(font.Name), (object)font.Id);
            // The starting dim state comes from paneOn, the state when the page was built. Later
            // toggles update it through the handler above.
            fontRow = reading.Add(Dimmed(new KrSettingsRow(Loc.L("Pane font"), null,
                Dropdown(Loc.L("Pane font"), fonts, settings.ReadingPaneFontName,
                    value => { _store.Mutate(s => s.ReadingPaneFontName = (string)value); sample.Render(_store.Settings, _license); })),
                paneOn));

            // Each label is the size cast to int and shown in points, so a size of 10.5 would read
            // '10 pt'. The value stored is the double itself.
            var sizes = AppSettings.PaneSizes.Select(size =>
                (InterfaceDirection.Isolate(Loc.L("{0} pt", (int)size)), (object)size));
            // Opens on NearestPaneSize of the stored size, not on the stored value itself. A pick
            // writes the chosen double and repaints the sample.
            sizeRow = reading.Add(Dimmed(new KrSettingsRow(Loc.L("Pane text size"), null,
                Dropdown(Loc.L("Pane text size"), sizes,
                    NearestPaneSize(settings.ReadingPaneFontSize),
                    value => { _store.Mutate(s => s.ReadingPaneFontSize = (double)value); sample.Render(_store.Settings, _license); })),
                paneOn));
            // The sample sits last in the group, under the controls that change it.
            reading.Add(Padded(sample));

            var translation = Group(page, Loc.L("Translation"),
                Loc.L("Translate sends the text to Google Translate."));
            // Languages are shown by their localized name and stored by code.
            var languages = AppSettings.TranslateLanguages.Select(t => (Loc.L(t.Name), (object)t.Code));
            translation.Add(new KrSettingsRow(Loc.L("Translate to"), null,
                Dropdown(Loc.L("Translate to"), languages, settings.TranslateTargetLanguage,
                    value => _store.Mutate(s => s.TranslateTargetLanguage = (string)value))));

            // Read once here. Without the entitlement, the locked message becomes the group's
            // footer, and continuous reading in the same group stays usable.
            var entitled = _license.IsEntitled(LorvoLix.Core.Licensing.PremiumFeature.Nikud);
            var documents = Group(page, Loc.L("Documents and Hebrew"),
                entitled ? null : LorvoLix.Core.Licensing.PremiumFeatureCopy.LockedMessage(LorvoLix.Core.Licensing.PremiumFeature.Nikud));
            documents.Add(Toggle(Loc.L("Read documents continuously"),
                settings.ContinuousReadingEnabled,
                Loc.L("Go on to the next section by itself."),
                on => _store.Mutate(s => s.ContinuousReadingEnabled = on)));
            // Shown as on only when the stored flag and the entitlement are both true, and
            // disabled without the entitlement. A stored true therefore shows as off but is not
            // rewritten.
            documents.Add(Dimmed(Toggle(Loc.L("Automatic nikud"), settings.NikudEnabled && entitled,
                Loc.L("Adds vowel points so Hebrew is pronounced right. The text is sent to " +
                      "Dicta (dicta.org.il), so it needs internet."),
                on => _store.Mutate(s => s.NikudEnabled = on)), entitled));
        }

        private void BuildDyslexia(Panel page)
        {
            // Without the entitlement the page holds only a card with the locked message and a
            // feature description. No settings rows are built.
            if (!_license.IsEntitled(LorvoLix.Core.Licensing.PremiumFeature.DyslexiaPane))
            {
                var locked = new StackPanel();
                locked.Children.Add(KrType.Text(LorvoLix.Core.Licensing.PremiumFeatureCopy.LockedMessage(LorvoLix.Core.Licensing.PremiumFeature.DyslexiaPane), KrTextStyle.Body, KrColor.TextPrimary, true));
                var detail = KrType.Text(Loc.L("Dyslexia fonts for Hebrew and Latin, adjustable spacing, bionic reading and a line-focus ruler."), KrTextStyle.CaptionText, KrColor.TextSecondary, true);
                detail.Margin = KrLayout.Above(8);
                locked.Children.Add(detail);
                page.Children.Add(new KrCard(locked) { Margin = KrLayout.Below(24) });
                return;
            }

            // Rows open on this snapshot. Every write goes through Change below.
            var settings = _store.Settings;
            var sample = Sample();

            // Every change repaints the sample too.
            void Change(Action<AppSettings> change)
            {
                // Mutate runs first, and then the sample renders from _store.Settings as it is
                // after the change, so it shows the new value.
                _store.Mutate(change);
                sample.Render(_store.Settings, _license);
            }

            var group = Group(page, Loc.L("Dyslexia reading"),
                Loc.L("Uses OpenDyslexic and Dyslex-Kriyah. Pick Dyslexic under Pane font for the font alone."));

            // Dyslexia mode is a single flag. Spacing, bionic reading and line focus below are
            // stored separately.
            group.Add(Toggle(Loc.L("Dyslexia mode"), settings.DyslexiaModeEnabled,
                Loc.L("Dyslexia fonts, spacing and focus in the pane."),
                on => Change(s => s.DyslexiaModeEnabled = on)));
            // A plain caption with no control, since this page has no letter-spacing setting.
            group.Add(Padded(KrType.Text(Loc.L("Letter spacing is not available on Windows."),
                KrTextStyle.CaptionText, KrColor.TextSecondary, true)));

            // Word spacing runs from 0 to 8, and the readout uses '{0:0.0} pt', so 2.5 reads '2.5
            // pt' before localization.
            group.Add(SpacingRow(Loc.L("Word spacing"), 0, 8, settings.DyslexiaWordSpacing,
                v => InterfaceDirection.Isolate(Loc.L("{0:0.0} pt", v)),
                v => Change(s => s.DyslexiaWordSpacing = v)));
            // Line spacing is a multiplier from 1 to 2.5. The readout uses two decimals and skips
            // Loc.L, so 1.5 reads '1.50×'.
            group.Add(SpacingRow(Loc.L("Line spacing"), 1, 2.5, settings.DyslexiaLineSpacing,
                v => InterfaceDirection.Isolate($"{v:0.00}×"),
                v => Change(s => s.DyslexiaLineSpacing = v)));

            // Bionic reading and line focus also go through Change, so the sample repaints after
            // each toggle.
            group.Add(Toggle(Loc.L("Bionic reading"), settings.BionicReadingEnabled,
                Loc.L("Bold word beginnings."),
                on => Change(s => s.BionicReadingEnabled = on)));
            group.Add(Toggle(Loc.L("Line focus"), settings.LineFocusEnabled,
                Loc.L("Dim every line but the one being read."),
                on => Change(s => s.LineFocusEnabled = on)));
            // The sample comes last in the group, under every control that changes it.
            group.Add(Padded(sample));
        }

        /// <summary>A spacing slider with its readout beside it.</summary>
        private static KrSettingsRow SpacingRow(string title, double min, double max,
            double value, Func<double, string> readout, Action<double> write)
        {
            // The stored value is clamped only for the slider's starting position. A stored word
            // spacing of 10 opens at 8, and the store keeps 10 until the slider moves and writes
            // the slider's own value.
            var slider = new KrSlider(title, min, max, Math.Clamp(value, min, max))
            {
                Width = 200,
                SpokenValue = readout,
                VerticalAlignment = VerticalAlignment.Center,
            };

            // The readout starts from slider.Value, the clamped number, so it matches the slider
            // and not an out-of-range stored value.
            var shown = KrType.Text(readout(slider.Value), KrTextStyle.Caption, KrColor.TextPrimary);
            // Tabular figures together with a 52-unit minimum width keep room for the readout as
            // its text changes.
            KrType.Tabular(shown);
            shown.MinWidth = 52;
            shown.VerticalAlignment = VerticalAlignment.Center;
            shown.Margin = KrLayout.Before(12);
            // The readout text is updated before the write. Each step of a drag is a separate
            // store write.
            slider.ValueChanged += (_, e) =>
            {
                shown.Text = readout(e.NewValue);
                write(e.NewValue);
            };

            // The slider and its readout share one row so they stay side by side.
            var group = new StackPanel { Orientation = Orientation.Horizontal };
            group.Children.Add(slider);
            group.Children.Add(shown);
            return new KrSettingsRow(title, null, group);
        }

        /// <summary>The sample the pane fonts are judged against, sized like one line of reading.</summary>
        private ReadingSample Sample()
        {
            // Rendered once with the current settings and licence when created. Each caller
            // repaints it after every change it makes.
            var sample = new ReadingSample { HorizontalAlignment = HorizontalAlignment.Stretch };
            sample.Render(_store.Settings, _license);
            return sample;
        }

        /// <summary>
        /// A stored size that is none of the offered ones still has to open on one of them, and showing
        /// the smallest would make picking it a change the person never asked for.
        /// </summary>
        private static double NearestPaneSize(double size)
        {
            // Starts from the first size and switches only to a strictly closer one, so a tie
            // keeps the earlier size. With sizes such as 14, 18 and 24, a stored 16 is 2 from both
            // 14 and 18 and opens on 14, and a stored 20 opens on 18. PaneSizes must not be empty,
            // since index 0 is read first.
            var best = AppSettings.PaneSizes[0];
            foreach (var option in AppSettings.PaneSizes)
                if (Math.Abs(option - size) < Math.Abs(best - size)) best = option;
            return best;
        }

        private void BuildTextRecognition(Panel page)
        {
            // premium is true for any engine other than OnDevice, whatever the entitlement.
            var settings = _store.Settings;
            var entitled = _license.IsEntitled(LorvoLix.Core.Licensing.PremiumFeature.CloudOcr);
            var premium = settings.OcrEngine != OcrEngineKind.OnDevice;

            // Without the subscription there is no way to reach the cloud engine, so the
            // locked message comes first.
            var intro = entitled && premium
                ? Loc.L("If a cloud read fails or your reading credit runs out, LorvoLix uses on-device OCR.")
                : entitled
                    ? PremiumOcrExplained()
                    : LorvoLix.Core.Licensing.PremiumFeatureCopy.LockedMessage(LorvoLix.Core.Licensing.PremiumFeature.CloudOcr) + " " + PremiumOcrExplained();

            // intro picks one of three texts. Entitled with a cloud engine gets the fallback note.
            // Entitled with on-device gets the premium explanation. Not entitled gets the locked
            // message followed by that explanation.
            var group = Group(page, Loc.L("OCR engine"), intro);
            // Both engines are always listed. The dropdown is disabled below without the
            // entitlement, so a stored engine still shows but cannot be changed here.
            var engine = Dropdown(Loc.L("OCR engine"),
                [(Loc.L("On device"), OcrEngineKind.OnDevice), (Loc.L("Premium OCR"), OcrEngineKind.Premium)],
                settings.OcrEngine, value =>
                {
                    // The choice is saved, and then the whole page is rebuilt on a later
                    // dispatcher pass.
                    _store.Mutate(s => s.OcrEngine = (OcrEngineKind)value);
                    // The captions and notices depend on the engine.
                    RebuildLater();
                });
            // Disabled without the CloudOcr entitlement, which is read once when the page is
            // built.
            engine.IsEnabled = entitled;

            // The premium caption needs both a cloud engine and the entitlement. Every other case,
            // including a stored premium engine after the entitlement lapses, shows the on-device
            // caption.
            var caption = premium && entitled
                ? Loc.L("Best Hebrew accuracy. Each page uses reading credit.")
                : Loc.L("Private, offline and unlimited.");
            group.Add(new KrSettingsRow(Loc.L("OCR engine"), caption, engine));

            // The warning needs both the entitlement and a cloud engine, while the on-device note
            // depends only on the engine. An unentitled page with a stored premium engine
            // therefore shows neither.
            if (entitled && premium)
                Notice(page, KrStatusKind.Warning,
                    Loc.L("Premium OCR sends our servers an image of the region you selected, or of the whole screen. It can include emails and passwords."));
            if (!premium)
                Notice(page, KrStatusKind.Secondary, OnDeviceOcrNote());
        }

        /// <summary>The note shown while on-device recognition is chosen.</summary>
        internal static string OnDeviceOcrNote() => Loc.L(
            "On-device recognition works well for almost everyone. " +
            "If you see mistakes, or you read pointed or biblical text, switch to premium OCR.");

        /// <summary>What premium OCR sends, and what it costs.</summary>
        internal static string PremiumOcrExplained() => Loc.L(
            "Premium OCR sends our servers an image of the region you selected, or of the whole screen. It can include emails and passwords.") +
            " " + Loc.L("Each page uses reading credit.");

        private void BuildShortcuts(Panel page)
        {
            // Every field opens on this snapshot. TryBind works on the store and updates the field
            // through field.Show.
            var settings = _store.Settings;

            // The footer tells how to capture keys. Binding and conflict handling live in
            // HotkeyBinding.
            var shortcuts = Group(page, Loc.L("Global shortcuts"),
                Loc.L("Click Change, then press the new keys, including Ctrl, Alt or Win. " +
                      "They work in every app, even when the tray icon is hidden."));

            // One row per action in HotkeyActions.All, each opening on that action's binding in
            // the snapshot.
            foreach (var action in HotkeyActions.All)
            {
                var field = new SettingsHotkeyField(HotkeyActions.Get(action, settings), HotkeyActions.Label(action));
                // The handler refers to field itself, which works because it runs only after field
                // is assigned. action is the foreach variable, so each handler keeps its own
                // action.
                field.Captured = hotkey => HotkeyBinding.TryBind(_store, action, field.Show, hotkey, OwnerWindow());

                // The label is used both as the field's name and as the row title. The subtitle
                // may be null.
                var row = new KrSettingsRow(HotkeyActions.Label(action), ShortcutSubtitle(action, settings), field);

                // Shown to every install, dimmed without a subscription.
                if (action == HotkeyAction.ReadSelection) Dimmed(row, _license.IsPro);
                // Rows are added in HotkeyActions.All order. The reminder toggle follows the last
                // one.
                shortcuts.Add(row);
            }

            // The key-helper toggle is saved like any other and does not rebuild the page.
            shortcuts.Add(Toggle(Loc.L("Key helper"), settings.ShortcutsReminderEnabled,
                Loc.L("A small question mark that shows these shortcuts when you click it."),
                on => _store.Mutate(s => s.ShortcutsReminderEnabled = on)));
        }

        /// <summary>The line under each shortcut that needs explaining, or nothing.</summary>
        private string ShortcutSubtitle(HotkeyAction action, AppSettings settings) => action switch
        {
            HotkeyAction.ToggleStop => Loc.L("Only while reading. It never starts one."),
            HotkeyAction.ReadSelection => ReadTextSubtitle(_license.IsPro),
            HotkeyAction.Summarize => Loc.L("Sends the selected text to an AI service online."),
            HotkeyAction.PushToTalk => Loc.L("Hold, speak, release: the text is typed where the cursor is."),
            HotkeyAction.ToggleTranslate => Loc.L("Translates into {0}.", TranslateTargetLabel(settings)),
            HotkeyAction.Proofread => Loc.L("Sends the selected text to an AI service online."),
            _ => null,
        };

        /// <summary>
        /// Chooses the text by IsPro alone, matching the dimming of the ReadSelection row.
        /// </summary>
        internal static string ReadTextSubtitle(bool isPro) => isPro
            ? Loc.L("Reads the text you selected with the mouse.")
            : Loc.L("Needs an active subscription.");

        /// <summary>
        /// Compares the stored code with each listed code, ignoring case, and returns the localized
        /// name of the match. A code not in the list is returned unchanged as its own label.
        /// </summary>
        private static string TranslateTargetLabel(AppSettings settings)
        {
            foreach (var (code, name) in AppSettings.TranslateLanguages)
                if (string.Equals(code, settings.TranslateTargetLanguage,
                    StringComparison.OrdinalIgnoreCase)) return Loc.L(name);
            return settings.TranslateTargetLanguage;
        }

        private void BuildVoices(Panel page)
        {
            var settings = _store.Settings;
            var engine = settings.TtsEngine;
            // cloud covers both cloud tiers. Every other engine takes the basic path.
            var cloud = engine is TtsEngineKind.CloudMedium or TtsEngineKind.CloudBest;

            // The caption is chosen per engine; changing the engine rebuilds the page.
            var engineCaption = cloud
                ? Loc.L("Cloud voices estimate the highlight, so a word can light up a little early or late.")
                : Loc.L("Basic voices are free natural voices, with no limit and no account. The recognized " +
                        "text is sent to our voice provider to generate speech, so they need an internet " +
                        "connection. Without one, English can still be read by the voice built into Windows, " +
                        "but Hebrew cannot, because Windows does not include a Hebrew voice.");

            // The caption is fixed for this build. A change of engine rebuilds the page instead of
            // updating it.
            var group = Group(page, Loc.L("Voice engine"), engineCaption);
            // Lists only TtsEngineChoices.Selectable. Saving queues a rebuild, because the
            // caption, notice, voice lists and speed slider all depend on the engine.
            var dropdown = Dropdown(Loc.L("Voice engine"),
                TtsEngineChoices.Selectable.Select(k => (EngineName(k), (object)k)),
                engine, value =>
                {
                    _store.Mutate(s => s.TtsEngine = (TtsEngineKind)value);
                    RebuildLater();
                });
            // The subtitle uses the engine in place at build time.
            group.Add(new KrSettingsRow(Loc.L("Engine"), EngineSubtitle(engine), dropdown));
            // The warning and the premium list both appear only for the two cloud engines.
            if (cloud) Notice(page, KrStatusKind.Warning,
                Loc.L("Cloud voices send the text on your screen, which can include emails and passwords, to our servers. Each read uses reading credit."));

            if (cloud)
                BuildPremiumVoiceList(page, settings);
            else
                BuildBasicVoiceLists(page, settings);

            // The slider opens on the rate stored for this engine, since each engine keeps its own
            // speed.
            BuildSpeed(page, engine, settings.SpeechRateFor(engine));
        }

        /// <summary>
        /// Three engines get names here. Any other kind uses TtsEngineChoices.DisplayName. The name
        /// also goes into the speed slider's accessible name.
        /// </summary>
        private static string EngineName(TtsEngineKind kind) => kind switch
        {
            TtsEngineKind.CloudMedium => Loc.L("Standard voice"),
            TtsEngineKind.CloudBest => Loc.L("Premium voice"),
            TtsEngineKind.EdgeOnline => Loc.L("Basic voice"),
            _ => TtsEngineChoices.DisplayName(kind),
        };

        /// <summary>
        /// Both cloud tiers have their own subtitle. Every other engine shares the free-voice
        /// subtitle.
        /// </summary>
        private static string EngineSubtitle(TtsEngineKind kind) => kind switch
        {
            TtsEngineKind.CloudMedium => Loc.L("Natural Hebrew voices in the cloud."),
            TtsEngineKind.CloudBest => Loc.L("Our most natural voices, best for Hebrew."),
            _ => Loc.L("Free natural voices over the internet."),
        };

        private void BuildBasicVoiceLists(Panel page, AppSettings settings)
        {
            // Each list opens on the stored voice only if that voice is still in its catalog, and
            // otherwise on the fixed default id given here. Choosing writes the id for that
            // language alone.
            VoiceList(page, Loc.L("Hebrew voice"), "settings-basic-hebrew",
                EdgeVoiceCatalog.Hebrew.Select(VoiceRows.ForEdge),
                Chosen(settings.EdgeHebrewVoiceId,
                    EdgeVoiceCatalog.Hebrew.Select(v => v.Id), "he-IL-AvriNeural"),
                id => _store.Mutate(s => s.EdgeHebrewVoiceId = id));

            VoiceList(page, Loc.L("English voice"), "settings-basic-english",
                EdgeVoiceCatalog.English.Select(VoiceRows.ForEdge),
                Chosen(settings.EdgeEnglishVoiceId,
                    EdgeVoiceCatalog.English.Select(v => v.Id), "en-US-AriaNeural"),
                id => _store.Mutate(s => s.EdgeEnglishVoiceId = id));
        }

        private void BuildPremiumVoiceList(Panel page, AppSettings settings)
        {
            // The engine decides the tier and which stored id is read and written. Resolve turns
            // the stored id into the tier's voice to show as chosen.
            var best = settings.TtsEngine == TtsEngineKind.CloudBest;
            var tier = best ? ProxyTtsTier.Best : ProxyTtsTier.Medium;
            var chosen = PremiumVoiceCatalog.Resolve(best ? settings.CloudBestVoiceId : settings.CloudMediumVoiceId, tier);
            // The radio group name differs by tier, so the two lists never share a selection.
            VoiceList(page, Loc.L("Voice"), best ? "settings-premium" : "settings-standard",
                PremiumVoiceCatalog.Voices(tier).Select(VoiceRows.ForPremium), chosen,
                id => _store.Mutate(s =>
                {
                    // best was fixed when the page was built. An engine change rebuilds the page,
                    // so best matches the engine on screen.
                    if (best) s.CloudBestVoiceId = id;
                    else s.CloudMediumVoiceId = id;
                }));
        }

        /// <summary>
        /// A null, empty or unknown id falls back, so an id no longer in the catalog opens on the
        /// fallback. The fallback itself is not checked against ids.
        /// </summary>
        private static string Chosen(string stored, IEnumerable<string> ids, string fallback)
            => !string.IsNullOrEmpty(stored) && ids.Contains(stored) ? stored : fallback;

        /// <summary>
        /// A titled group of voice rows, each with a preview. The group carries the title as
        /// its accessible name, because the groups otherwise look alike.
        /// </summary>
        private void VoiceList(Panel page, string title, string group,
            IEnumerable<VoiceRow> voices, string chosen, Action<string> choose)
        {
            // A visible label that doubles as a heading.
            var caption = KrType.Text(title, KrTextStyle.Caption, KrColor.TextPrimary, true);
            // Semibold text with a level-2 heading level makes the caption a heading for assistive
            // technology as well as on screen.
            caption.FontWeight = FontWeights.SemiBold;
            caption.Margin = KrLayout.Edges(4, 0, 4, 8);
            AutomationProperties.SetHeadingLevel(caption, AutomationHeadingLevel.Level2);
            page.Children.Add(caption);

            // The list is named after the title, so each voice group has its own accessible name.
            var list = new KrGroupPanel { Margin = KrLayout.Below(24) };
            AutomationProperties.SetName(list, title);
            // Rows keep the catalog's order. Only the row whose id equals chosen starts selected.
            foreach (var row in voices)
            {
                // The description sits under the name, because voice names carry no
                // meaning on their own.
                var voice = new KrVoiceRow(row.Title, group, row.Description, null, row.Id == chosen, true)
                { Margin = KrLayout.Below(8) };
                // Each row's handlers keep this row's id.
                var id = row.Id;
                // Selecting saves at once through choose. Previewing goes through the host and
                // saves nothing.
                voice.Selected += (_, _) => choose(id);
                voice.PreviewRequested += (_, _) => Actions.PreviewVoice(id);
                list.Children.Add(voice);
            }
            // The list goes onto the page after its caption, not into a settings group.
            page.Children.Add(list);
        }

        private void BuildSpeed(Panel page, TtsEngineKind engine, float rate)
        {
            // The footer states that each engine keeps its own speed.
            var group = Group(page, Loc.L("Speech rate"),
                Loc.L("Each engine keeps its own speed."));

            // The slider runs from 0 to 1 with the stored rate clamped in. ReadingSpeed.Displayed
            // turns the raw value into the text shown for this engine.
            var slider = new KrSpeedSlider(Loc.L("Speech rate, {0}", EngineName(engine)),
                raw => ReadingSpeed.Displayed(engine, (float)raw), 0, 1,
                Math.Clamp(rate, 0, 1)) { Width = 260 };
            // Snapping to steps of 0.05 gives 21 positions between 0 and 1.
            slider.Slider.TickFrequency = 0.05f;
            slider.Slider.IsSnapToTickEnabled = true;
            // Writes through SetSpeechRate, using the engine read from the settings at the moment
            // of the change.
            slider.Slider.ValueChanged += (_, e) =>
                _store.Mutate(s => s.SetSpeechRate((float)e.NewValue, s.TtsEngine));

            group.Add(new KrSettingsRow(Loc.L("Speed"), null, slider));
        }

        private void BuildAccount(Panel page)
        {
            // Without an account the page stays empty.
            if (_account is null) return;
            // A new pane is made on every visit and kept in _accountPane. The plans callback reads
            // Actions.OpenPlans when it is called, not when the pane is built.
            _accountPane = new AccountSettingsPane(_account, () => _store.Settings, () => Actions.OpenPlans);
            page.Children.Add(_accountPane.Build());
        }

        /// <summary>
        /// The feedback pane gets the account, which may be null, and a new pane is made on every
        /// visit.
        /// </summary>
        private void BuildFeedback(Panel page)
            => page.Children.Add(new FeedbackSettingsPane(_account, null).Build());

        private void BuildAbout(Panel page)
        {
            var settings = _store.Settings;
            // The identity card comes first, above every group.
            page.Children.Add(BuildIdentityCard());

            // This status starts as pending and updates itself once the probe finishes.
            Group(page, Loc.L("Text recognition")).Add(Padded(RecognitionStatus()));

            var privacy = Group(page, Loc.L("Privacy"));
            privacy.Add(new KrSettingsRow(Loc.L("What leaves this PC"),
                Loc.L("The free voice, the Windows voices and on-device text recognition run entirely on this PC. " +
                      "Some features send data off this PC, and only when you use them. The premium voices send " +
                      "the text being read, and premium OCR sends an image of the region you selected, or of the " +
                      "whole screen for a full-screen read. Both go through our servers to the speech and OCR " +
                      "providers. The free voice sends the text being read to our voice provider only while it " +
                      "cannot read on this PC: before its engine is installed, or on a PC too slow for it. " +
                      "Automatic nikud sends the Hebrew text to Dicta (dicta.org.il), and Translate sends the " +
                      "text to Google Translate. Summarize and Proofread send the selected text through our " +
                      "servers to Claude, Anthropic's AI service, which writes the summary or the correction. " +
                      "Your sign-in is stored in Windows Credential Manager, never in settings files."),
                null));
            // The consent toggle uses AiConsent's own label and subtitle and saves the choice
            // immediately.
            privacy.Add(Toggle(AiConsent.ToggleLabel, settings.AiConsentGiven, AiConsent.ToggleSubtitle,
                on => _store.Mutate(s => s.AiConsentGiven = on)));

            // policyStatus stays collapsed until PolicyLinks reports a failure, which
            // AnnouncingStatus.Set places in it as a Failure.
            var policyStatus = KrType.Text(string.Empty, KrTextStyle.CaptionText, KrColor.TextPrimary, true);
            policyStatus.Visibility = Visibility.Collapsed;
            var links = new StackPanel();
            links.Children.Add(WebLink.PolicyLinks("settings",
                message => AnnouncingStatus.Set(policyStatus, message, StatusKind.Failure)));
            links.Children.Add(policyStatus);
            privacy.Add(Padded(links));

            // The heading, footer and toggle label all come from TelemetryDisclosure. Only the
            // flag is saved here.
            Group(page, TelemetryDisclosure.Heading, TelemetryDisclosure.Body)
                .Add(Toggle(TelemetryDisclosure.ToggleLabel, settings.TelemetryEnabled, null,
                    on => _store.Mutate(s => s.TelemetryEnabled = on)));

            // Reading history sits between telemetry and acknowledgements.
            BuildReadingHistory(page, settings);

            var acknowledgements = Group(page, Loc.L("Acknowledgements"));
            // The accessible name is the full row title, not the button's short text.
            var view = new KrButton(Loc.L("View…"), KrButtonKind.Secondary, KrButtonSize.Small);
            AutomationProperties.SetName(view, Loc.L("Open-source software and licences"));
            // The notices window gets the owner only while that window is visible.
            view.Click += (_, _) => ThirdPartyNoticesWindow.Show(OwnerWindow());
            acknowledgements.Add(new KrSettingsRow(Loc.L("Open-source software and licences"),
                Loc.L("LorvoLix is built with open-source software and data. Their copyright notices and licences."),
                view));

            // The toggle only saves RecordLastRead. What is recorded, and where, is decided
            // elsewhere.
            Group(page, Loc.L("Troubleshooting"))
                .Add(Toggle(Loc.L("Keep the last reading on this PC, for troubleshooting"), settings.RecordLastRead,
                    Loc.L("Saves the picture the reader used and the words it found, into the LorvoLix folder " +
                          "under Local AppData. Only the most recent one is kept, and nothing is ever sent anywhere."),
                    on => _store.Mutate(s => s.RecordLastRead = on)));
        }

        private static FrameworkElement BuildIdentityCard()
        {
            // The name and a version line with a badge are stacked in this column, which fills the
            // space beside the mark.
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(KrType.Text("LorvoLix", KrTextStyle.Title, KrColor.TextPrimary, true));

            var line = new WrapPanel { Margin = KrLayout.Above(4) };
            // The version text is not wrapped. Version and badge sit in a WrapPanel, so the badge
            // moves to a new line when space runs short.
            var version = KrType.Text(Loc.L("Version {0}", InterfaceDirection.Isolate(AppVersion())),
                KrTextStyle.Footnote, KrColor.TextSecondary, false);
            version.VerticalAlignment = VerticalAlignment.Center;
            version.Margin = KrLayout.After(8);
            line.Children.Add(version);
            line.Children.Add(new KrBadge(Loc.L("Pro edition"), KrBadgeTone.Accent, null));
            text.Children.Add(line);

            var card = new DockPanel();
            var mark = new KrBrandMark(56, null) { Margin = KrLayout.After(16) };
            // The mark is docked left first, so the text added after it fills the rest of the
            // card.
            DockPanel.SetDock(mark, Dock.Left);
            card.Children.Add(mark);
            card.Children.Add(text);
            return new KrCard(card, 16) { Margin = KrLayout.Below(24) };
        }

        /// <summary>Starts as "checking" and shows the result once the recognizer has been probed.</summary>
        private static KrStatusLine RecognitionStatus()
        {
            // The status line is returned at once, and the probe runs on the thread pool.
            var status = new KrStatusLine(KrStatusKind.Pending, Loc.L("Checking text-recognition support…"));
            Task.Run(async () =>
            {
                bool available;
                // Any exception from the probe counts as unavailable, so the line always moves on
                // from pending.
                try { available = await OcrFactory.HebrewAvailableAsync(null).ConfigureAwait(false); }
                catch { available = false; }

                // The result is sent back through the application dispatcher, since the status
                // line belongs to the UI thread. If there is no Application.Current, the line
                // stays pending.
                Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
                    status.Set(available ? KrStatusKind.Success : KrStatusKind.Warning,
                        available
                            ? Loc.L("Hebrew and English are recognized on this PC, with Tesseract.")
                            : Loc.L("Tesseract Hebrew data was NOT found. Hebrew is not recognized. Reinstall LorvoLix, " +
                                    "or install Tesseract with the Hebrew language data and add it to PATH."))));
            });
            return status;
        }

        private static string AppVersion()
        {
            // Reads the version of the assembly that holds this class.
            var assembly = typeof(SettingsPages).Assembly;
            var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            // Prefers the informational version without anything after the first '+', so
            // '2.3.1+abc123' shows as '2.3.1'.
            if (!string.IsNullOrEmpty(informational)) return informational.Split('+')[0];
            return assembly.GetName().Version?.ToString(3) ?? "dev";
        }

        private void BuildReadingHistory(Panel page, AppSettings settings)
        {
            // The footer explains what is still kept while history is off.
            var group = Group(page, Loc.L("Reading history"),
                Loc.L("Off keeps only daily totals for This week: time, words and pages. No text and no app names."));
            // Saving this flag does not clear existing history. Only the button below does that.
            group.Add(Toggle(Loc.L("Save reading history"), settings.ReadingHistoryEnabled,
                Loc.L("Home lists what you read, when, and in which app. It stays on this PC and is never sent anywhere."),
                on => _store.Mutate(s => s.ReadingHistoryEnabled = on)));

            // The accessible name drops the ellipsis shown on the button.
            var clear = new KrButton(Loc.L("Clear…"), KrButtonKind.Secondary, KrButtonSize.Small);
            AutomationProperties.SetName(clear, Loc.L("Clear history"));
            clear.Click += (_, _) =>
            {
                // ClearHistoryConfirmation.Ask must return true before the host is told to clear.
                // Any other answer leaves the history as it is.
                if (ClearHistoryConfirmation.Ask(OwnerWindow())) Actions.ClearHistory();
            };
            group.Add(new KrSettingsRow(Loc.L("Clear history"), null, clear));
        }
    }
}
