/*
 * Asks which voice should read a document that is about to be saved as audio. It returns the free
 * or premium voice, or null when the reader backs out. Ask skips the dialog entirely when premium
 * is unavailable. Otherwise Build makes the window, and Choose fills one shared StackPanel with
 * the choice screen. Continue either closes with the free voice or swaps the same panel's children
 * for Confirm's cost screen, and that screen's Back rebuilds the choice. An answer only leaves the
 * window through the onChosen callback, and closing without calling it leaves the result null.
 */
using System.Windows;
using System.Windows.Controls;
using LorvoLix.App.UI.Kit;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Tts.Cloud;
using static LorvoLix.App.UI.Kit.KrLayout;

namespace LorvoLix.App.UI;

/// <summary>What the dialog needs to know about the file being saved and about
/// this reader's account. The server itself refuses a free account's premium
/// request, so the local check is for clarity, not for enforcement.</summary>
/// <param name="FreeVoiceIsLocal">True when the free choice is the computer's own voice,
/// which works with no connection at all, so the note about an online voice
/// does not apply. Every other voice is online, so it leaves this false.</param>
public sealed record AudiobookVoiceRequest(
    string Title,
    string Text,
    bool PremiumAvailable,
    bool PrefersPremium,
    ProxyTtsTier PremiumTier,
    decimal? Balance,
    decimal? MonthlyAllotment,
    bool FreeVoiceIsLocal = false);

/// <summary>The voice a document is saved as audio with: the free one, or the premium one that
/// spends reading credit.</summary>
public enum AudiobookVoice
{
    Free,
    Premium,
}

/// <summary>
/// <para>
/// What is asked before a file is read aloud and saved, whenever the reader has the
/// premium voices.
/// </para>
/// <para>
/// Asking each time, rather than offering one checkbox, is what makes the caption
/// true: the free voice does not charge the reader's credit, and this dialog
/// says which one they are choosing before they choose it.
/// </para>
/// </summary>
public static class AudiobookVoiceChoice
{
	/// <summary>Asks, modally. Nothing at all is asked when the reader has no premium
	/// access, because offering the only voice there is would be asking a question with
	/// one answer.</summary>
	/// <returns>The voice chosen, or null when the reader backed out. Backing out stops
	/// the save altogether.</returns>
	public static AudiobookVoice? Ask(Window? owner, AudiobookVoiceRequest request)
	{
		// With no premium access the free voice is returned at once and no window is ever created.
		if (!request.PremiumAvailable)
			return AudiobookVoice.Free;

		// Stays null unless a button calls onChosen before the window closes, so Cancel or closing
		// the window both yield null.
		AudiobookVoice? choice = null;
		var window = Build(owner, request, chosen => { choice = chosen; });
		window.Topmost = true;
		window.Loaded += (_, _) => window.Activate();
		// ShowDialog blocks until Close, so choice is read only after any click handler has set
		// it.
		window.ShowDialog();
		return choice;
	}

	/// <summary>
	/// The whole dialog as it would be built for the reader, inside whatever window
	/// is given for it. Faithful to Ask except that it never waits for the reader: the
	/// chosen answer is reported through onChosen instead of being returned.
	/// </summary>
	public static Window Build(Window? owner, AudiobookVoiceRequest request, System.Action<AudiobookVoice> onChosen)
	{
		var window = KrDialog.CreateWindow(Loc.L("Convert File to Audiobook"), owner);
		var body = KrDialog.Column();
		// Content is set before Choose runs, so BuildConfirming can cast it back to the StackPanel
		// and reuse it.
		window.Content = body;
		Choose(window, body, request, onChosen);
		return window;
	}

	/// <summary>
	/// The second step, exactly as Ask would build it: the reader has been through
	/// the choice screen and is now looking at what using premium costs and the
	/// Back button that would return them.
	/// </summary>
	public static Window BuildConfirming(Window? owner, AudiobookVoiceRequest request)
	{
		// The callbacks do nothing, so this window never reports an answer; Confirm then replaces
		// the choice screen Build made.
		var window = Build(owner, request, _ => { });
		var body = (StackPanel)window.Content!;
		Confirm(window, body, request, _ => { });
		return window;
	}

	private static void Choose(Window window, StackPanel body, AudiobookVoiceRequest request, System.Action<AudiobookVoice> onChosen, bool? premiumChecked = null)
	{
		// Choose runs again when Back is pressed, so the previous children must go first or the
		// two screens would stack.
		body.Children.Clear();

		body.Children.Add(KrDialog.Heading(Loc.L("Which voice should read it?")));
		var note = KrDialog.Message(request.Title, false);
		note.Margin = Above(4);
		body.Children.Add(note);

		// The two rows are one choice, so they share one group name.
		var choiceName = "audiobook-voice-" + System.Guid.NewGuid().ToString("N");

		var free = new KrVoiceRow(Loc.L("The free voice, unlimited"), choiceName, descriptor: null, badges: [request.FreeVoiceIsLocal ? KrVoiceBadge.Local : KrVoiceBadge.Free], true, false)
		{
			Width = 420,
			HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
			Margin = Above(16),
		};
		body.Children.Add(free);
		// The note explains why the badge matters, and it is only true of a voice
		// that is actually the computer's own.
		body.Children.Add(Hint(request.FreeVoiceIsLocal
			? Loc.L("The free voice is made on this computer: no internet connection is needed.")
			: Loc.L("Saving as audio needs an internet connection: the free voice is an online voice, and Windows has no offline voice for saving.")));

		// The estimate depends on both the text and the premium tier, and it is compared with the
		// balance below.
		var estimate = CreditPricing.EstimateTts(request.Text, request.PremiumTier);
		// The count is formatted with group separators in the current culture, for example 12345
		// becomes "12,345".
		var premium = new KrVoiceRow(Loc.L("A premium voice, about {0} characters of reading", request.Text.Length.ToString("N0")), choiceName, descriptor: null, badges: [KrVoiceBadge.Premium], false, false)
		{
			Width = 420,
			HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
			Margin = Above(12)
		};
		body.Children.Add(premium);

		// Starts from the reader's preference; when Balance is null no credit line is shown and
		// the preference stands.
		var choosePremium = request.PrefersPremium;
		if (request.Balance is { } balance)
		{
			// An equal balance counts as enough. For example, a balance of 5 against an estimate
			// of 7 shows the shortage message and clears choosePremium.
			body.Children.Add(Hint(balance >= estimate
				? Loc.L("You have enough reading credit for this.")
				: Loc.L("You do not have enough reading credit for all of it. The save would stop partway, and nothing is kept when it does.")));
			// A voice preferred but not affordable is shown with the free voice
			// already checked, rather than the premium one.
			if (balance < estimate)
				choosePremium = false;
		}

		// A value passed from Back overrides the computed default, so premium is checked again
		// even when the credit falls short.
		if (premiumChecked ?? choosePremium)
			premium.IsSelected = true;

		var continueButton = KrDialog.Button(Loc.L("Continue"), KrButtonKind.Primary, true, false);
		var cancel = KrDialog.Button(Loc.L("Cancel"), KrButtonKind.Secondary, false, true);

		continueButton.Click += (_, _) =>
		{
			// Choosing premium does not report anything yet; the same window moves on to the cost
			// screen.
			if (premium.IsSelected)
				Confirm(window, body, request, onChosen);
			else
			{
				// The free voice is reported and the window closed straight from the first screen,
				// without a confirmation step.
				onChosen(AudiobookVoice.Free);
				window.Close();
			}
		};
		// Closing without calling onChosen is what makes Ask return null.
		cancel.Click += (_, _) => window.Close();

		body.Children.Add(KrDialog.Buttons(continueButton, cancel));
		KrDialog.FocusOnLoad(window, continueButton);
	}

	/// <summary>The same body again, now that someone has chosen the premium voice: a last
	/// look at what that will cost before the credit is spent.</summary>
	private static void Confirm(Window window, StackPanel body, AudiobookVoiceRequest request, System.Action<AudiobookVoice> onChosen)
	{
		// Removes the choice screen so the cost screen takes the same window space.
		body.Children.Clear();

		body.Children.Add(KrDialog.Heading(Loc.L("Convert File to Audiobook")));

		// The reading can stop before the end, and a half finished file is never saved at all.
		var cost = LorvoLix.Core.Audio.AudioExportCost.For(request.Text, request.PremiumTier, request.Balance, request.MonthlyAllotment);
		body.Children.Add(KrDialog.Message(Loc.L("This save will use an estimated {0}.", cost.CostSummary), true));
		if (cost.BalanceSummary is { } balanceSummary)
			body.Children.Add(KrDialog.Message(Loc.L("You have {0} left.", balanceSummary), false));
		// This shortage check uses AudioExportCost's own Enough, not the comparison Choose made.
		if (!cost.Enough)
			body.Children.Add(KrDialog.Message(Loc.L("You do not have enough reading credit for all of it. The save would stop partway, and nothing is kept when it does."), false));

		// Back means "no" the way Cancel always means it: the reader changed their mind
		// about spending the credit. It answers to the keyboard's own Cancel, and it is
		// the button focused here.
		var save = KrDialog.Button(Loc.L("Convert with the premium voice"), KrButtonKind.Secondary, false, false);
		var back = KrDialog.Button(Loc.L("Back"), KrButtonKind.Secondary, true, true);

		save.Click += (_, _) =>
		{
			onChosen(AudiobookVoice.Premium);
			window.Close();
		};
		// Back reports nothing; it rebuilds the first screen with premium selected, so Continue
		// leads straight back here.
		back.Click += (_, _) => Choose(window, body, request, onChosen, premiumChecked: true);

		body.Children.Add(KrDialog.Buttons(save, back));
		back.Focus();
	}

	private static TextBlock Hint(string text)
	{
		var hint = KrDialog.Note(text);
		// Every hint gets the same margin, so each note sits consistently below the row it
		// explains.
		hint.Margin = Edges(16, 8, 0, 0);
		return hint;
	}
}
