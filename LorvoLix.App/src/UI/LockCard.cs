/*
 * Shows a modal card for a locked premium feature and reports a single Choice. Build assembles the
 * window from LockCardCopy: a badge and title, the detail text, an optional tries line, and a row
 * of dismiss, optional secondary and primary buttons. Every answer goes through the local Finish
 * or the Closed handler, and they share the done flag, so onChoice fires exactly once. Ask wraps
 * Build, keeps the answer and shows the card as a dialog.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Design;
using LorvoLix.Core.Licensing;

namespace LorvoLix.App.UI;

/// <summary>A floating card for a locked premium feature, built on the
/// shared rounded window. Exactly one answer per card: Esc, the dismiss
/// button and closing the window each answer NotNow; the primary button
/// answers TryNow when an upgrade offer stands beside it, else Upgrade.</summary>
public static class LockCard
{
	public enum Choice { TryNow, Upgrade, NotNow }

	public const double Width = 440;

	private const string Gift = "\uE8C7";

	private const string Hourglass = "\uE823";

	public static Choice Ask(PremiumFeature feature, LockCardState state)
	{
		// Stays NotNow unless the callback brings another answer; Closed also reports NotNow, so
		// closing the window reads the same as dismissing it.
		var choice = Choice.NotNow;
		var card = Build(feature, state, picked => choice = picked);
		FloatingPlacement.TopCentreUnderMouse(card, 24);
		card.Loaded += (_, _) => card.Activate();
		card.ShowDialog();
		return choice;
	}

	public static Window Build(PremiumFeature feature, LockCardState state, Action<Choice> onChoice)
	{
		var copy = new LockCardCopy(feature, state);
		var window = new Window();
		KrFloatingSurface.ConfigureWindow(window);
		window.ShowActivated = true;
		window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
		window.Title = copy.Title;
		AutomationProperties.SetName(window, copy.Title);
		// Set before onChoice runs in Finish, so the Close that follows raises Closed without a
		// second answer being reported.
		var done = false;

		var badge = new Border
		{
			Width = 44,
			Height = 44,
			CornerRadius = KrLayout.Round(22),
			Background = KrTheme.IsHighContrast
				? SystemColors.WindowBrush
				: KrColors.Brush(KrColor.AmberFill),
			VerticalAlignment = VerticalAlignment.Top,
			Child = new KrGlyph(Glyph(feature), 20,
				KrTheme.IsHighContrast ? SystemColors.WindowTextBrush : KrColors.Brush(KrColor.Amber))
			{
				FontWeight = FontWeights.SemiBold,
			},
		};
		var title = KrType.Text(copy.Title, KrTextStyle.Title, KrColor.Label);
		title.VerticalAlignment = VerticalAlignment.Center;
		title.Margin = KrLayout.Before(12);
		AutomationProperties.SetHeadingLevel(title, AutomationHeadingLevel.Level1);
		var header = new Grid();
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		header.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		Grid.SetColumn(title, 1);
		header.Children.Add(badge);
		header.Children.Add(title);

		var detail = KrType.Text(copy.Detail, KrTextStyle.Body, KrColor.Secondary);
		detail.Margin = KrLayout.Above(16);
		detail.LineHeight = KrType.Size(KrTextStyle.Body) * 1.35;
		// 392 plus the 24 padding passed to Surface on each side gives the 440 of Width.
		var body = new StackPanel { Width = 392, Children = { header, detail } };

		TextBlock triesText = null;
		// Shown only when the copy has a tries line: green with the Gift mark when
		// TriesLineIsGood, otherwise secondary with the Hourglass mark.
		if (copy.TriesLine is { } line)
		{
			var color = copy.TriesLineIsGood ? KrColor.Green : KrColor.Secondary;
			triesText = KrType.Text(line, KrTextStyle.Footnote, color);
			triesText.Margin = KrLayout.Before(8);
			triesText.VerticalAlignment = VerticalAlignment.Center;
			AutomationProperties.SetLiveSetting(triesText, AutomationLiveSetting.Polite);
			var mark = new KrGlyph(
				copy.TriesLineIsGood ? Gift : Hourglass,
				KrType.Size(KrTextStyle.Footnote), KrColors.Brush(color))
			{ VerticalAlignment = VerticalAlignment.Center };
			var meter = new Grid { Margin = KrLayout.Above(16) };
			meter.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			meter.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			Grid.SetColumn(triesText, 1);
			meter.Children.Add(mark);
			meter.Children.Add(triesText);
			body.Children.Add(meter);
		}

		var dismiss = new KrButton(copy.Dismiss, KrButtonKind.Plain, KrButtonSize.Regular) { IsCancel = true };
		dismiss.Click += (_, _) => Finish(Choice.NotNow);
		var primary = new KrButton(copy.Primary, KrButtonKind.Primary, KrButtonSize.Regular)
		{
			IsDefault = true,
			Margin = KrLayout.Before(8),
		};
		// With a secondary offer, primary is the trial and the secondary button is the upgrade;
		// without one, primary upgrades.
		var primaryChoice = copy.Secondary == null ? Choice.Upgrade : Choice.TryNow;
		primary.Click += (_, _) => Finish(primaryChoice);
		var buttons = new Grid { Margin = KrLayout.Above(20) };
		buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		// The star spacer pushes the secondary and primary buttons to the right edge and keeps at
		// least 12 between them and dismiss.
		buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star), MinWidth = 12 });
		buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		buttons.Children.Add(dismiss);
		if (copy.Secondary is { } second)
		{
			var its = new KrButton(second, KrButtonKind.Secondary, KrButtonSize.Regular);
			its.Click += (_, _) => Finish(Choice.Upgrade);
			Grid.SetColumn(its, 2);
			buttons.Children.Add(its);
		}

		Grid.SetColumn(primary, 3);
		buttons.Children.Add(primary);
		body.Children.Add(buttons);

		var surface = KrFloatingSurface.Surface(body, 18, KrLayout.All(24));
		AutomationProperties.SetName(surface, copy.Title);
		surface.MouseLeftButtonDown += (_, e) =>
		{
			// A press already handled by a child, such as a button, does not start a drag.
			if (e.Handled)
				return;
			try
			{
				// DragMove throws InvalidOperationException when the left button is not down; that
				// case is ignored.
				window.DragMove();
			}
			catch (InvalidOperationException)
			{
			}
		};
		window.Content = KrFloatingSurface.Shadowed(surface);
		// Preview handling answers Enter and Escape before the focused control sees them; other
		// keys return unhandled and pass through.
		window.PreviewKeyDown += (_, e) =>
		{
			switch (e.Key)
			{
				case Key.Enter:
					Finish(primaryChoice);
					break;
				case Key.Escape:
					Finish(Choice.NotNow);
					break;
				default:
					return;
			}

			e.Handled = true;
		};
		window.Loaded += (_, _) =>
		{
			// Focus starts on the primary button; announce the trial count
			// once, after it has rendered.
			primary.Focus();
			if (triesText != null)
				KrAnnounce.LiveRegionChanged(triesText);
		};
		window.Closed += (_, _) =>
		{
			// Covers closes not made by Finish, such as the system close command.
			if (!done)
			{
				done = true;
				onChoice(Choice.NotNow);
			}
		};
		return window;

		void Finish(Choice choice)
		{
			if (done)
				return;
			done = true;
			onChoice(choice);
			window.Close();
		}
	}

	/// <summary>
	/// Picks the badge glyph per feature; two features share one, and any other value gets the
	/// fallback.
	/// </summary>
	public static string Glyph(PremiumFeature feature) => feature switch
	{
		PremiumFeature.Summary => "\uE8FD",
		PremiumFeature.Proofread => "\uE73E",
		PremiumFeature.DictationCleanup => "\uE720",
		PremiumFeature.DocumentImport => "\uE8A5",
		PremiumFeature.SaveToAudio => "\uE8D6",
		PremiumFeature.CloudOcr => "\uE8B3",
		PremiumFeature.DyslexiaPane or PremiumFeature.Nikud => "\uE8D2",
		_ => "\uE767",
	};
}
