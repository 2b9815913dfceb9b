/*
 * Builds the WPF content for each step of the guided tour from one shared TourModel. Build picks a
 * page by step, and SlideIn animates its arrival. Practice, Audiobook and Finish place a left text
 * column beside a picture or control area, while Welcome centres everything. Practice and Finish
 * pages hand back a Refresh callback that the caller runs again whenever the model changes.
 * Practice's Refresh rebuilds its card only when the observed phase differs, and Finish's Refresh
 * reloads shortcut recorders that are not busy capturing. Motion is added only when
 * TourMotion.Allowed(model) is true; otherwise elements are built at their final scale and
 * opacity, or stay hidden.
 */
using LorvoLix.App.UI.Kit;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using LorvoLix.Core.Design;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Tour;

namespace LorvoLix.App.UI.Tour
{
    /// <summary>
    /// Builds each step's page from the shared <see cref="TourModel"/>.
    /// </summary>
    internal static class TourPages
    {
        /// <summary>
        /// Welcome, Audiobook and Finish have their own builders, and every other step falls
        /// through to the discard arm and becomes a practice page. A new step value therefore gets
        /// the practice layout unless it is added here. Only Finish needs the owner window, which
        /// it passes on to the shortcut recorders.
        /// </summary>
        public static TourPage Build(TourModel model, Window owner) => model.Step switch
        {
            TourStep.Welcome => Welcome(model),
            TourStep.Audiobook => Audiobook(model),
            TourStep.Finish => Finish(model, owner),
            _ => Practice(model),
        };

        /// <summary>
        /// The page slides in from the side it goes forward toward, so moving through the
        /// course reads as moving between steps rather than just swapping one picture for
        /// another.
        /// </summary>
        public static void SlideIn(FrameworkElement root, TourModel model)
        {
            // With motion off, this returns before any transform or opacity is touched, so the
            // page appears at once with whatever it already had.
            if (!TourMotion.Allowed(model)) return;
            // Going forward the page starts 56 px to the right (+56) and slides left to 0; going
            // back it starts at −56, so the direction of travel matches the direction of
            // navigation.
            var travel = new TranslateTransform(model.MovingForward ? 56 : -56, 0);
            root.RenderTransform = travel;
            // The page is hidden only after motion is known to be allowed, so it cannot be left
            // invisible when no animation will bring it back.
            root.Opacity = 0;

            // Both animations use the same curve so the slide and the fade finish together.
            KrMotion.Animate(travel, TranslateTransform.XProperty, 0, KrMotionCurve.CardSlide);
            KrMotion.Animate(root, UIElement.OpacityProperty, 1, KrMotionCurve.CardSlide);
        }

        /// <summary>
        /// Adds the note about the plan for this step, when there is one.
        /// </summary>
        internal static void AddPlanNote(TourModel model, Panel column)
        {
            // PlanNote returns null for steps with nothing to say, and then nothing is added, not
            // even spacing.
            var note = TourCopy.PlanNote(model.Step, model.Host.MentionsTries);
            if (note is null) return;
            FrameworkElement line = TourLayout.Note("\uE945", note);
            line.Margin = KrLayout.Above(16);
            column.Children.Add(line);
        }

        // ── Practice ───────────────────────────────────────────────────────

        private static TourPage Practice(TourModel model)
        {
            // The fixed 400 px width keeps the text column steady while the picture beside it
            // takes whatever space is left.
            var page = new StackPanel {Width = 400, VerticalAlignment = VerticalAlignment.Top};
            // HeadingBlock adds its elements to page itself and returns the title so TourPage can
            // expose it as Heading.
            TextBlock heading = HeadingBlock(model, page);

            // Filled by Refresh with the card for the current phase.
            var card = new ContentControl {Focusable = false, Margin = KrLayout.Above(16)};
            // The card slot sits right under the heading, so the notes added after it always stay
            // below whichever card is showing.
            page.Children.Add(card);

            // Only the dictation and proofreading practice steps show the no-credits note; the
            // other practice steps skip it.
            if (model.Step is TourStep.Dictation or TourStep.Proofread)
            {
                FrameworkElement free = TourLayout.Note("\uE8C7",
                    Loc.L("Practicing on this text costs no credits."));
                free.Margin = KrLayout.Above(16);
                page.Children.Add(free);
            }
            AddPlanNote(model, page);

            // One TourMotion per page is shared by the stage and by the Waiting pulse, which
            // reaches it through result.Motion.
            var motion = new TourMotion();
            StageParts stage = TourStage.Build(model, motion);

            // Three columns: the text column takes its own width, a fixed 32 px gap follows, and
            // the stage takes the remaining star width.
            var grid = new Grid {Margin = KrLayout.Pad(32, 24)};
            grid.ColumnDefinitions.Add(new ColumnDefinition {Width = GridLength.Auto});
            grid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(32)});
            grid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});
            // Only the stage gets a column; page keeps the default column 0.
            Grid.SetColumn(stage.Root, 2);
            grid.Children.Add(page);
            grid.Children.Add(stage.Root);

            // The stage's boxes and screen card are passed through TourPage so code outside this
            // page can reach them without walking the visual tree.
            var result = new TourPage(grid, motion) {
                Heading = heading,
                DictationBox = stage.DictationBox,
                ProofreadBox = stage.ProofreadBox,
                ScreenCard = stage.ScreenCard,
            };

            // The card changes only when a different question is being asked, never for
            // each key press, so it is remembered and only swapped then; swapping it on
            // every keystroke tears down the permission button while it is being clicked.
            Phase asked = default;

            // Refresh runs once below to fill the card, and again each time the caller sees the
            // model change.
            result.Refresh = () =>
            {
                // Progress, the taken flag and the shortcut belong to the snapshot because the
                // Instructions card shows them; Phase's record equality compares all five fields
                // together.
                var observed = new Phase(model.Phase, model.Missing, model.Progress,
                    model.ShortcutIsTaken, model.Shortcut);
                // On the first call the Content is null, so a card is always built even when
                // observed equals the default phase.
                if (card.Content is null || observed != asked)
                {
                    // The snapshot is stored before the card is built, so a Refresh raised while
                    // building sees an equal phase and does not rebuild again.
                    asked = observed;
                    // Needs only shows the permission card when Missing actually holds a value;
                    // with no permission named, it falls through to the instructions.
                    card.Content = model.Phase switch
                    {
                        TourModel.Stage.Needs when model.Missing is { } needed =>
                            PermissionCard(model, needed),
                        TourModel.Stage.Succeeded => SuccessCard(model, result),
                        _ => Instructions(model, result),
                    };
                }
                // The stage refreshes on every call, even when the card is kept, so the picture
                // can follow each keystroke while the card stays put.
                stage.Refresh();
            };
            // Celebrate is left to the caller to run; it plays the stage's burst for this model.
            result.Celebrate = () => stage.Burst(model);
            // Refresh is called here, after Celebrate is set, so the page is complete before it is
            // returned.
            result.Refresh();
            return result;
        }

        /// <summary>
        /// The step that decides one observation of the page, compared together so the
        /// card is rebuilt exactly when the question changes and never otherwise.
        /// </summary>
        private readonly record struct Phase(
            TourModel.Stage Stage, TourPermission? Missing, TourProgress Progress,
            bool Taken, Hotkey? Shortcut);

        /// <summary>
        /// Shared by the practice, audiobook and finish pages: an optional position caption, the
        /// title, then one lead paragraph per copy line.
        /// </summary>
        private static TextBlock HeadingBlock(TourModel model, Panel into)
        {
            // The caption appears only when the step has both a position and a chapter; if either
            // is null, only the title and lines are added.
            if (model.Position is { } numbered && TourSteps.Chapter(model.Step) is { } chapter)
            {
                // Example: Number 2, Total 5 and chapter title T give "Step 2 of 5 · T", with the
                // separator added outside the localized string.
                TextBlock position = KrType.Text(
                    Loc.L("Step {0} of {1}", numbered.Number, numbered.Total) + " · " +
                        TourChapters.Title(chapter), KrTextStyle.Caption, KrColor.Info);
                position.FontWeight = FontWeights.SemiBold;
                position.Margin = KrLayout.Below(8);
                into.Children.Add(position);
            }

            var heading = TourLayout.Title(model.Copy.Title);
            // Polite live setting lets a screen reader announce the new title when the page
            // changes, without cutting off speech already in progress.
            AutomationProperties.SetLiveSetting(heading, AutomationLiveSetting.Polite);
            into.Children.Add(heading);
            foreach (string line in model.Copy.Lines)
            {
                TextBlock body = TourLayout.Lead(line);
                body.Margin = KrLayout.Above(8);
                // Line height is 1.35 times the scaled 18 px size, so it grows with the same
                // scaling as the text.
                body.LineHeight = TourLayout.Scaled(18) * 1.35;
                into.Children.Add(body);
            }
            return heading;
        }

        /// <summary>
        /// The steps to follow, plus an honest account of any shortcut that is in the way.
        ///
        /// Before the shortcut has done anything, this line carries the whole weight of the
        /// step. When another app holds the shortcut, it says so, so that nobody keeps
        /// pressing keys that cannot work here.
        /// </summary>
        private static UIElement Instructions(TourModel model, TourPage page)
        {
            var body = new StackPanel();
            int number = 1;
            foreach (TourInstruction instruction in model.Instructions)
            {
                // A live shortcut badge is attached only when the instruction asks for one and a
                // shortcut is set; otherwise the numbered line has no badge.
                UIElement? badge = instruction.ShowsShortcut && model.Shortcut is { } hotkey
                    ? new TourLiveShortcut(hotkey, TourSteps.Hotkey(model.Step)!)
                    : null;
                // number++ passes the current value and then increments, so the lines are numbered
                // 1, 2, 3 in order.
                var step = TourLayout.NumberedLine(number++, instruction.Text, badge);
                step.Margin = KrLayout.Below(12);
                body.Children.Add(step);
            }

            // Only one status line is shown, in priority order: a taken shortcut comes first, then
            // a pause during the Read step, then the waiting pulse.
            if (model.ShortcutIsTaken)
                body.Children.Add(new KrStatusLine(KrStatusKind.Notice,
                    Loc.L("Another app is using this shortcut, so it does nothing here. " +
                          "Change it in Settings, under Shortcuts.")));
            else if (model.Step == TourStep.Read && model.Progress.SawPause)
                // The honest state once someone has paused: without this, the next line of
                // Waiting would be the reader's presence, and a card that says nothing has
                // happened is a card that forgot something it should remember.
                body.Children.Add(new KrStatusLine(KrStatusKind.Warning,
                    Loc.L("Paused. Press the same keys again to carry on.")));
            else
                body.Children.Add(Waiting(model, page));
            return TourLayout.Group(body);
        }

        /// <summary>
        /// Only reached from Instructions, which only Practice calls, so page.Motion is always the
        /// TourMotion created there and never the null passed by Welcome or Finish.
        /// </summary>
        private static UIElement Waiting(TourModel model, TourPage page)
        {
            // The 8 px dot with a pill radius of 8 draws a full circle.
            var dot = new Border {
                Width = 8, Height = 8, CornerRadius = KrLayout.Pill(8),
                Background = KrColors.Brush(KrColor.Accent), VerticalAlignment = VerticalAlignment.Center,
                Margin = KrLayout.After(8),
            };
            // A held pulse, not a flash: the reader is being watched for, and something
            // that blinks reads as an error rather than as attention.
            if (TourMotion.Allowed(model))
                page.Motion.Repeat(dot, UIElement.OpacityProperty, 0.3, 1.0, 0.9);

            // The dot and the caption sit side by side in a horizontal panel, so the pulse stays
            // next to the words it belongs to.
            TextBlock note = KrType.Text(Loc.L("Waiting for you to try…"),
                KrTextStyle.Caption, KrColor.TextSecondary);
            return new StackPanel {
                Orientation = Orientation.Horizontal, Children = { dot, note },
            };
        }

        /// <summary>
        /// A card that slots into the step the moment a permission turns out to be missing.
        ///
        /// <para>
        /// More useful here than a label that says what went wrong: it ships the one-click
        /// path to the setting together with the reason it is needed.
        /// </para>
        /// </summary>
        private static UIElement PermissionCard(TourModel model, TourPermission permission)
        {
            // The layout is heading with badge, then reason, then the fixed instruction line, then
            // the button, then the note that the step continues by itself.
            var body = new StackPanel();

            // Heading and reason both come from TourCopy for the given permission; the fixed line
            // below does not change with it.
            var heading = TourLayout.Instruction(
                TourCopy.PermissionHeading(permission));
            heading.VerticalAlignment = VerticalAlignment.Center;
            var badge = TourLayout.Disc("\uE72E", 34, 16, KrColor.Surface, KrColor.Info);
            badge.Margin = KrLayout.After(12);
            var top = new DockPanel {Margin = KrLayout.Below(12)};
            // The badge is docked left and added first, so the heading fills the rest of the row.
            DockPanel.SetDock(badge, System.Windows.Controls.Dock.Left);
            top.Children.Add(badge);
            top.Children.Add(heading);
            body.Children.Add(top);

            var why = KrType.Text(TourCopy.PermissionReason(permission),
                KrTextStyle.Body, KrColor.TextSecondary);
            why.Margin = KrLayout.Below(8);
            body.Children.Add(why);

            var microphoneHint = KrType.Text(
                Loc.L("Dictation needs the microphone. Allow LorvoLix in Settings ▸ " +
                      "Privacy & security ▸ Microphone."),
                KrTextStyle.Caption, KrColor.TextSecondary);
            microphoneHint.Margin = KrLayout.Below(12);
            body.Children.Add(microphoneHint);

            // Not the default here: the tour window is not Activated during the practice
            // steps, so Enter would fire it.
            var open = new KrButton(Loc.L("Open Windows Settings…"),
                KrButtonKind.Primary) {Margin = KrLayout.Below(12)};
            // The lambda captures this permission, so the button asks for the permission the card
            // was built for even if the model changes later; the card is replaced when Missing
            // changes.
            open.Click += (_, _) => model.RequestPermission(permission);
            body.Children.Add(open);

            body.Children.Add(KrType.Text(
                Loc.L("This step carries on by itself once it's allowed."),
                KrTextStyle.Caption, KrColor.TextSecondary));
            return TourLayout.Group(body);
        }

        /// <summary>
        /// The card that replaces the instructions once the step has worked.
        /// </summary>
        private static UIElement SuccessCard(TourModel model, TourPage page)
        {
            // The disc is built with TextOnAccent, then may be repainted below depending on
            // contrast mode.
            var tick = TourLayout.Disc("\uE73E", 42, 20, KrColor.Success, KrColor.TextOnAccent);
            // Colour alone is not how this says "done"; a reader who cannot tell the two
            // apart still has to be able to read that it worked. Outside high contrast the
            // tick is repainted white on the green disc.
            if (!KrTheme.IsHighContrast && tick.Child is KrGlyph glyph)
                glyph.Foreground = Brushes.White;
            tick.VerticalAlignment = VerticalAlignment.Center;
            tick.Margin = KrLayout.After(12);

            // With motion off, the tick keeps its built scale and full opacity, because the
            // transform and zero opacity are set only inside this block.
            if (TourMotion.Allowed(model))
            {
                // Small and overshooting: "you did it", not a confirmation dialog.
                var scale = new ScaleTransform(0.3, 0.3);
                // Scaling about the centre (0.5, 0.5) makes the disc grow in place rather than
                // from its top-left corner.
                tick.RenderTransformOrigin = new Point(0.5, 0.5);
                tick.RenderTransform = scale;
                tick.Opacity = 0;

                KrMotion.Animate(scale, ScaleTransform.ScaleXProperty, 1, KrMotionCurve.Pop);
                KrMotion.Animate(scale, ScaleTransform.ScaleYProperty, 1, KrMotionCurve.Pop);
                // Opacity uses a different curve from the scale, so the fade does not follow the
                // overshoot of Pop.
                KrMotion.Animate(tick, UIElement.OpacityProperty, 1, KrMotionCurve.TabSwitch);
            }

            var words = new StackPanel {VerticalAlignment = VerticalAlignment.Center};
            words.Children.Add(TourLayout.Text(
                Loc.L("It worked!"), 19, FontWeights.Bold, KrColor.TextPrimary));
            TextBlock result = TourLayout.Text(model.Copy.Success, 16, null, KrColor.TextSecondary);
            result.Margin = KrLayout.Above(2);
            // Assertive makes a screen reader announce this line at once; its Name combines the
            // fixed "It worked!" with the step's own success text so both are spoken together.
            AutomationProperties.SetLiveSetting(result, AutomationLiveSetting.Assertive);
            AutomationProperties.SetName(result, Loc.L("It worked!") + " " + model.Copy.Success);
            // SuccessLine is set on the page only when this card is built, so it points at the
            // current card's line.
            page.SuccessLine = result;
            words.Children.Add(result);

            var row = new DockPanel();
            DockPanel.SetDock(tick, System.Windows.Controls.Dock.Left);
            row.Children.Add(tick);
            row.Children.Add(words);

            // High contrast swaps the tinted green fill and border (12% and 40% Success) for
            // system window colours and a 2 px border.
            bool high = KrTheme.IsHighContrast;
            return new Border {
                Padding = KrLayout.All(16),
                CornerRadius = KrLayout.Round(11),
                Background = high ? SystemColors.WindowBrush : KrColors.Tint(KrColor.Success, 0.12),
                BorderBrush = high ? SystemColors.WindowTextBrush : KrColors.Tint(KrColor.Success, 0.40),
                BorderThickness = new Thickness(high ? 2 : 1),
                Child = row,
            };
        }

        // ── Welcome ────────────────────────────────────────────────────────

        private static TourPage Welcome(TourModel model)
        {
            // Everything is centred on both axes, so the welcome page has no side column or stage.
            var stack = new StackPanel {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };

            var mark = new KrBrandMark(84) {
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = KrLayout.Below(24),
            };
            stack.Children.Add(mark);

            TextBlock title = TourLayout.Text(
                model.Copy.Title, 34, FontWeights.Bold, KrColor.TextPrimary);
            title.TextAlignment = TextAlignment.Center;
            // Marked as a level 1 heading for assistive tools, which the practice page titles are
            // not.
            AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
            AutomationProperties.SetLiveSetting(title, AutomationLiveSetting.Polite);
            stack.Children.Add(title);

            foreach (string line in model.Copy.Lines)
            {
                TextBlock body = TourLayout.Lead(line);
                body.TextAlignment = TextAlignment.Center;
                body.Margin = KrLayout.Above(8);
                stack.Children.Add(body);
            }

            var row = new StackPanel {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = KrLayout.Pad(0, 24),
            };
            // Staggered, so the page reads as laying itself out rather than swapping.
            int stagger = 0;
            foreach (TourChapter chapter in TourChapters.All)
            {
                var card = ChapterCard(chapter);
                // Only cards after the first get the 12 px leading gap, so the row has no stray
                // space at its start.
                if (stagger > 0) card.Margin = KrLayout.Before(12);
                row.Children.Add(card);

                if (TourMotion.Allowed(model))
                {
                    // Each card starts 24 px low and invisible, then rises and fades in when its
                    // timer fires.
                    var rise = new TranslateTransform(0, 24);
                    card.RenderTransform = rise;
                    card.Opacity = 0;

                    // Delays are 0.25 s plus 0.08 s per card: 0.25, 0.33, 0.41 and 0.49 s for four
                    // chapters.
                    var delay = TimeSpan.FromSeconds(0.25 + stagger * 0.08);
                    var timer = new DispatcherTimer {Interval = delay};
                    timer.Tick += (_, _) => {
                        // The timer stops itself on its first tick, so each card animates once.
                        timer.Stop();
                        KrMotion.Animate(rise, TranslateTransform.YProperty, 0, KrMotionCurve.Pop);
                        KrMotion.Animate(card, UIElement.OpacityProperty, 1, KrMotionCurve.CardSlide);
                    };
                    timer.Start();
                }
                stagger++;
            }
            stack.Children.Add(row);

            FrameworkElement help = TourLayout.Note("\uE767",
                Loc.L("The tour reads itself aloud. Turn it off at the bottom of the window."));
            help.HorizontalAlignment = HorizontalAlignment.Center;
            stack.Children.Add(help);

            if (TourMotion.Allowed(model))
            {
                // The mark starts at 60% size and pops to full size about its centre; unlike the
                // cards it is never hidden.
                var squash = new ScaleTransform(0.6, 0.6);
                mark.RenderTransformOrigin = new Point(0.5, 0.5);
                mark.RenderTransform = squash;
                KrMotion.Animate(squash, ScaleTransform.ScaleXProperty, 1, KrMotionCurve.Pop);
                KrMotion.Animate(squash, ScaleTransform.ScaleYProperty, 1, KrMotionCurve.Pop);
            }

            var grid = new Grid {Margin = KrLayout.All(32), Children = { stack }};
            // Welcome owns no repeating motion, so its TourPage gets a null motion and no Refresh.
            return new TourPage(grid, motion: null) {Heading = title};
        }

        /// <summary>
        /// One chapter in the map of the course, with its symbol and its title.
        /// </summary>
        private static Border ChapterCard(TourChapter chapter)
        {
            var stack = new StackPanel {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };

            // The disc gets its symbol from Symbol, with sizes 48 and 22 and the same Surface and
            // Info colours as the permission badge.
            var icon = TourLayout.Disc(Symbol(chapter), 48, 22,
                KrColor.Surface, KrColor.Info);
            icon.Margin = KrLayout.Below(8);
            stack.Children.Add(icon);

            TextBlock title = TourLayout.Text(
                TourChapters.Title(chapter), 15, FontWeights.SemiBold, KrColor.TextPrimary);
            title.TextAlignment = TextAlignment.Center;
            stack.Children.Add(title);

            // Fixed 140 by 120 sizing keeps every chapter card the same size whatever the length
            // of its title.
            Border card = TourLayout.Group(stack, 12);
            card.Width = 140;
            card.Height = 120;
            return card;
        }

        /// <summary>
        /// Any chapter not named here falls through to the discard arm's symbol.
        /// </summary>
        private static string Symbol(TourChapter chapter) => chapter switch
        {
            TourChapter.Practice => "\uE8AC",
            TourChapter.Proofreading => "\uE8B3",
            TourChapter.Reading => "\uE70F",
            _ => "\uE8A5",
        };

        // ── Audiobook ──────────────────────────────────────────────────────

        private static TourPage Audiobook(TourModel model)
        {
            var column = new StackPanel {Width = 400, VerticalAlignment = VerticalAlignment.Top};
            TextBlock heading = HeadingBlock(model, column);

            var steps = new StackPanel();
            int number = 1;
            // The audiobook steps come from model.Copy.Instructions, while Instructions on the
            // practice page reads model.Instructions.
            foreach (TourInstruction instruction in model.Copy.Instructions)
            {
                var line = TourLayout.NumberedLine(number++, instruction.Text);
                // number has already been incremented, so it is 2 after the first line, which
                // therefore gets no top margin; every later line is spaced 12 px from the one
                // above.
                if (number > 2) line.Margin = KrLayout.Above(12);
                steps.Children.Add(line);
            }

            Border card = TourLayout.Group(steps);
            card.Margin = KrLayout.Above(16);
            column.Children.Add(card);

            // The cost note and the plan note follow the card in that order, as on the practice
            // pages.
            FrameworkElement cost = TourLayout.Note("\uE8C7", TourCopy.AudiobookCost());
            cost.Margin = KrLayout.Above(16);
            column.Children.Add(cost);
            AddPlanNote(model, column);

            // In a small stage rather than a wall of text or a slab of black.
            var motion = new TourMotion();
            UIElement picture = AudiobookPicture(model, motion);

            var grid = new Grid {Margin = KrLayout.Pad(32, 24)};
            grid.ColumnDefinitions.Add(new ColumnDefinition {Width = GridLength.Auto});
            grid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(32)});
            grid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});
            Grid.SetColumn(picture, 2);
            grid.Children.Add(column);
            grid.Children.Add(picture);

            return new TourPage(grid, motion) {Heading = heading};
        }

        /// <summary>
        /// The hands-free book in miniature: two symbols either side of an arrow, with
        /// rings spreading from the second one.
        /// </summary>
        private static UIElement AudiobookPicture(TourModel model, TourMotion motion)
        {
            // The local function gives both end symbols the same 96 px disc on SurfaceAlt,
            // differing only in glyph and tint.
            Border Icon(string glyph, KrColor tint) =>
                TourLayout.Disc(glyph, 96, 44, KrColor.SurfaceAlt, tint);

            // The arrow's glyph is chosen by text direction, so it points from the first symbol
            // toward the second in both reading directions.
            var caption = new KrGlyph(
                InterfaceDirection.IsRightToLeft ? "\uE72B" : "\uE72A",
                28, KrColors.Brush(KrColor.Accent))
                    {FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center,
                     Margin = KrLayout.Pad(24, 0)};

            // The rings share the 96 px grid with the second icon, which is added last so it draws
            // on top of them.
            var ripples = new Grid {Width = 96, Height = 96};
            bool moving = TourMotion.Allowed(model);
            for (int i = 0; i < 3; i++)
            {
                var ring = new Ellipse {
                    Width = 96, Height = 96,
                    Stroke = KrColors.Tint(KrColor.Accent, 0.35),
                    StrokeThickness = 2,
                    RenderTransformOrigin = new Point(0.5, 0.5),
                    Opacity = moving ? 0.8 : 0,
                    IsHitTestVisible = false,
                };
                if (moving)
                {
                    var grow = new ScaleTransform(1, 1);
                    ring.RenderTransform = grow;
                    // Each ring spreads a little further than the one before it.
                    double peak = 1 + 0.35 * (i + 1);
                    // Scale X, scale Y and opacity repeat with the same 1.6 value, so each ring
                    // grows while fading from 0.8 to 0.
                    motion.Repeat(grow, ScaleTransform.ScaleXProperty, 1, peak, 1.6, fromZero: false);
                    motion.Repeat(grow, ScaleTransform.ScaleYProperty, 1, peak, 1.6, fromZero: false);
                    motion.Repeat(ring, UIElement.OpacityProperty, 0.8, 0, 1.6, fromZero: false);
                }
                ripples.Children.Add(ring);
            }
            ripples.Children.Add(Icon("\uE7F6", KrColor.Accent));

            // Reading order; the arrow turns round for right-to-left languages.
            var picture = new StackPanel {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // Children are added in reading order; the horizontal panel follows the inherited flow
            // direction, so the order flips for right-to-left.
            picture.Children.Add(Icon("\uE736", KrColor.Warning));
            picture.Children.Add(caption);
            picture.Children.Add(ripples);

            var stage = new Border {
                CornerRadius = KrLayout.Round(18),
                Background = KrTheme.IsHighContrast
                    ? SystemColors.WindowBrush : KrColors.Brush(KrColor.Surface),
                BorderBrush = KrTheme.IsHighContrast ? SystemColors.WindowTextBrush : null,
                BorderThickness = new Thickness(KrTheme.IsHighContrast ? 1 : 0),
                Child = picture,
            };
            // Clipping keeps the largest rings, at 2.05 times their size, inside the rounded stage
            // instead of spilling over the text column.
            stage.ClipToBounds = true;   // the ripples start small and end big
            return TourLayout.Quiet(stage);
        }

        // ── Finish ─────────────────────────────────────────────────────────

        private static TourPage Finish(TourModel model, Window owner)
        {
            var column = new StackPanel();
            TextBlock heading = HeadingBlock(model, column);
            // The finish column has no fixed width, unlike the practice and audiobook columns, so
            // the shortcut grid can spread out.
            column.Children.Add(WhereToFindIt());

            // Two columns, so the list of shortcuts stays short.
            var grid = new Grid {Margin = KrLayout.Above(16)};
            // Two equal star columns with a 16 px gap; column 1 stays empty.
            grid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});
            grid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(16)});
            grid.ColumnDefinitions.Add(new ColumnDefinition {Width = new GridLength(1, GridUnitType.Star)});

            HotkeyAction[] actions = HotkeyActions.All;
            // Rounds up so an odd count still gets a row for its last item: 5 actions give (5 + 1)
            // / 2 = 3 rows, and 4 give 2.
            int rows = (actions.Length + 1) / 2;
            int r = 0;
            for (; r < rows; r++)
                grid.RowDefinitions.Add(new RowDefinition {Height = GridLength.Auto});

            var recorders = new List<(HotkeyAction Action, HotkeyRecorderButton Recorder)>();
            // Recorder adds each button to recorders itself, so the list used by Refresh matches
            // the grid's order.
            for (int i = 0; i < actions.Length; i++)
            {
                HotkeyRecorderButton recorder = Recorder(model, actions[i], owner, recorders);
                recorder.Margin = KrLayout.Below(12);
                // Index i fills row i / 2, even indices in column 0 and odd ones in column 2: 0
                // and 1 share row 0, and 4 sits alone on the left of row 2.
                Grid.SetRow(recorder, i / 2);
                Grid.SetColumn(recorder, i % 2 == 0 ? 0 : 2);
                grid.Children.Add(recorder);
            }
            column.Children.Add(grid);

            TextBlock anywhere = KrType.Text(
                Loc.L("They work in any app. Click one to change it."),
                KrTextStyle.Caption, KrColor.TextSecondary);
            anywhere.VerticalAlignment = VerticalAlignment.Center;

            var restart = new KrButton(Loc.L("Start the tour again"), KrButtonKind.Secondary);
            restart.Click += (_, _) => model.Restart();

            var row = new DockPanel {LastChildFill = true, Margin = KrLayout.Above(8)};
            // Restart is docked right and added first, so the caption fills the rest of the row.
            DockPanel.SetDock(restart, System.Windows.Controls.Dock.Right);
            row.Children.Add(restart);
            row.Children.Add(anywhere);
            column.Children.Add(row);

            // Drawn over the page and never in the way of a click.
            // Hit testing is off, so the canvas, drawn over the whole shell, lets clicks through
            // to the recorders and button underneath.
            var burst = new Canvas { IsHitTestVisible = false };

            var shell = new Grid();
            shell.Children.Add(new Border { Padding = KrLayout.Pad(32, 24), Child = column });
            // The canvas is added after the padded column, so it draws on top of it in the same
            // grid cell.
            shell.Children.Add(burst);

            var result = new TourPage(shell, motion: null) {Heading = heading};
            // The burst needs a size, which does not exist until the window has laid out.
            shell.Loaded += (_, _) => TourStage.Burst(burst, model);

            // A recorder that is busy capturing is skipped, so reloading settings cannot overwrite
            // a shortcut while it is being pressed.
            result.Refresh = () => {
                foreach ((HotkeyAction action, HotkeyRecorderButton recorder) in recorders)
                    if (!recorder.IsRecording)
                        recorder.SetHotkey(HotkeyActions.Get(action, model.Settings));
            };
            return result;
        }

        /// <summary>
        /// One shortcut to change, shown as a card that records a new shortcut when clicked.
        /// </summary>
        private static HotkeyRecorderButton Recorder(
            TourModel model, HotkeyAction action, Window owner,
            List<(HotkeyAction, HotkeyRecorderButton)> all)
        {
            // The button starts with the action's current shortcut from settings; the content-only
            // template and zero padding leave all drawing to the face built below.
            var recorder = new HotkeyRecorderButton(HotkeyActions.Get(action, model.Settings)) {
                Template = KrButton.ContentOnlyTemplate(),
                FocusVisualStyle = null, MinWidth = 0, Padding = new Thickness(0),
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };

            var label = TourLayout.Text(
                HotkeyActions.Label(action), 16, FontWeights.Medium, KrColor.TextPrimary);
            label.VerticalAlignment = VerticalAlignment.Center;

            // The focus ring is a separate border laid over the face in the shell grid, shown only
            // by the focus handler below.
            Border ring = KrFocus.Ring(11);

            // Repainted while recording, which is the only way to know which phase this
            // control is in when a key is pressed: a static word would have to do both jobs.
            Border face = new() { CornerRadius = KrLayout.Round(11), Padding = KrLayout.Pad(16, 12),
                Background = KrColors.Brush(KrColor.SurfaceElevated),
                BorderBrush = KrTheme.IsHighContrast ? SystemColors.WindowTextBrush : null,
                BorderThickness = new Thickness(KrTheme.IsHighContrast ? 1 : 0) };

            // The slot is docked right and added first, so the label fills the rest of the row and
            // the shortcut or prompt sits at the far end.
            var slot = new ContentControl {Focusable = false, VerticalAlignment = VerticalAlignment.Center};
            var details = new DockPanel {LastChildFill = true};
            DockPanel.SetDock(slot, System.Windows.Controls.Dock.Right);
            details.Children.Add(slot);
            details.Children.Add(label);
            face.Child = details;

            var shell = new Grid();
            shell.Children.Add(face);
            shell.Children.Add(ring);

            // Called with a shortcut to show it, or with null to show the recording prompt; both
            // cases return the same shell, changing only the slot and the background.
            recorder.Face = hotkey =>
            {
                if (hotkey is { } caught)
                {
                    slot.Content = new KrShortcut(caught);
                    face.Background = KrTheme.IsHighContrast
                        ? SystemColors.WindowBrush : KrColors.Brush(KrColor.SurfaceElevated);
                }
                else
                {
                    // In high contrast the prompt state uses the system highlight brush, so the
                    // recording state can still be seen without theme colours.
                    slot.Content = KrType.Text(Loc.L("Press shortcut… (Esc to cancel)"),
                        KrTextStyle.Caption, KrColor.Info, false);
                    face.Background = KrTheme.IsHighContrast
                        ? SystemColors.HighlightBrush : KrColors.Brush(KrColor.Surface);
                }
                return shell;
            };

            recorder.IsKeyboardFocusedChanged += (_, _) =>
                ring.Visibility = KrFocus.ShowsRing(recorder) ? Visibility.Visible : Visibility.Hidden;

            // Every click calls model.Hush before the button goes on with its own click handling.
            recorder.Click += (_, _) => model.Hush();

            recorder.OnCapture =
                hotkey =>
                {
                    // The bind goes through the shared store with the owner window, then the model
                    // is told so that other views, and this page's Refresh, pick up the change.
                    HotkeyBinding.TryBind(model.Host.Store, action, recorder, hotkey, owner);
                    model.SettingsChanged();
                };

            // The accessible name is the action's label, not the shortcut text the face shows.
            AutomationProperties.SetName(recorder, HotkeyActions.Label(action));
            recorder.SetHotkey(HotkeyActions.Get(action, model.Settings));
            // Registering here is what lets the finish page's Refresh update this recorder later.
            all.Add((action, recorder));
            return recorder;
        }

        private static UIElement WhereToFindIt()
        {
            var clock = new KrGlyph("\uE70E", 14, KrColors.Brush(KrColor.TextPrimary));
            var mark = new KrBrandMark(20);

            // The clock and the mark sit beside each other and must keep that order in
            // right-to-left languages too.
            var row = new StackPanel {
                Orientation = Orientation.Horizontal,
                FlowDirection = FlowDirection.LeftToRight,
                VerticalAlignment = VerticalAlignment.Center,
            };
            clock.Margin = KrLayout.After(8);
            row.Children.Add(clock);
            row.Children.Add(mark);

            // Not the colour of the card around it: a box the same colour as its own
            // container says nothing.
            var plate = new Border {
                Child = row, CornerRadius = KrLayout.Round(7),
                Padding = KrLayout.Pad(12, 8), Background = KrTheme.IsHighContrast
                    ? SystemColors.WindowBrush : KrColors.Brush(KrColor.Primary),
                BorderBrush = KrTheme.IsHighContrast ? SystemColors.WindowTextBrush : null,
                BorderThickness = new Thickness(KrTheme.IsHighContrast ? 1 : 0),
                VerticalAlignment = VerticalAlignment.Center,
            };
            // After(12) puts the gap on the plate's trailing side, between it and the text.
            plate.Margin = KrLayout.After(12);

            TextBlock title = KrType.Text(
                Loc.L("Where to find LorvoLix"), KrTextStyle.Subtitle, KrColor.TextPrimary);
            TextBlock words = KrType.Text(
                Loc.L("It waits by the clock, in the corner of the screen. If its icon is not " +
                      "there, click the ^ arrow next to the clock. Click the icon to open " +
                      "LorvoLix and its settings."), KrTextStyle.Caption, KrColor.TextSecondary);
            // Only the long description wraps; the title is left as KrType builds it.
            words.TextWrapping = TextWrapping.Wrap;
            words.Margin = KrLayout.Above(2);

            var text = new StackPanel {VerticalAlignment = VerticalAlignment.Center};
            text.Children.Add(title);
            text.Children.Add(words);

            var guide = new DockPanel {LastChildFill = true};
            DockPanel.SetDock(plate, System.Windows.Controls.Dock.Left);
            guide.Children.Add(plate);
            guide.Children.Add(text);

            var quiet = new KrCard(guide) {Margin = KrLayout.Above(12)};
            // The card is named with the same words as its title, so assistive tools announce it
            // as one group.
            AutomationProperties.SetName(quiet, Loc.L("Where to find LorvoLix"));
            return quiet;
        }
    }
}
