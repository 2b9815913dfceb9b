/*
 * Keeps at most one translation card and ties it to the read that belongs to it by recording the
 * read count from ReadsStarted when the card is shown or replayed. Show replaces any earlier card,
 * raising CardDismissed before CardShown. ReadAloud replays the card's text and rebinds the card
 * to that new read. Dismiss stops speech only when the current read is still the card's own.
 * WordSpoken maps spoken positions onto the card text only during that same read.
 */
namespace LorvoLix.Core.Summary;

using LorvoLix.Core.Models;

/// <summary>
/// 翻訳カード（TranslationCard）の表示・読み上げ・閉じる制御。
/// </summary>
public sealed class TranslationCardController
{
	/// <summary>
	/// 引数。
	/// </summary>
	/// <param name="ReadsStarted">現在の読み上げ回数。</param>
	/// <param name="Replay">原文カードの再読み上げ。</param>
	/// <param name="StopRead">読み上げの停止。</param>
	public sealed record Speech(
		Func<int> ReadsStarted,
		Action<string> Replay,
		Action StopRead
	);

	private readonly Speech _speech;
	/// <summary>
	/// The read count taken at Show or ReadAloud, and null after Dismiss. For example, if the card
	/// is shown at count 3 and a later read lifts the count to 4, the card no longer holds the
	/// latest read.
	/// </summary>
	private int? _cardRead;

	/// <summary>
	/// 初期化する。
	/// </summary>
	/// <param name="speech">読み上げに関するもの。</param>
	public TranslationCardController(Speech speech)
	{
		_speech = speech;
	}

	/// <summary>
	/// 表示しているカード。
	/// </summary>
	public TextCardModel? Card { get; private set; }

	/// <summary>
	/// カードが表示・更新された。
	/// </summary>
	public event Action<TextCardModel>? CardShown;

	/// <summary>
	/// カードが消えた。
	/// </summary>
	public event Action? CardDismissed;

	/// <summary>
	/// 表示しているカードの読み上げは、まだ進行中のものか。
	/// </summary>
	public bool IsShowingTheLatestRead
	{
		get
		{
			if (Card == null)
				return false;

			// A null _cardRead never equals the int count, so a dismissed binding reads as false
			// here.
			return _cardRead == _speech.ReadsStarted();
		}
	}

	/// <summary>
	/// 訳文のカードを表示する。
	/// </summary>
	/// <param name="original">原文。</param>
	/// <param name="translated">訳文。</param>
	public void Show(string original, string translated)
	{
		if (Card != null)
		{
			// 前のカードを閉じる。
			Card = null;
			CardDismissed?.Invoke();
		}

		var card = TextCardModel.Translation(original, translated);
		Card = card;
		// 読み上げはカードより前に始まっている。いま止まっているのが自分の読みか、
		// カードが出て以降に始まったものかを、これで見分ける。
		_cardRead = _speech.ReadsStarted();
		CardShown?.Invoke(card);
	}

	/// <summary>
	/// カードを読み上げる。
	/// </summary>
	public void ReadAloud()
	{
		var card = Card;
		if (card == null || string.IsNullOrEmpty(card.Text))
			return;

		// 今まさに読んでいるものでも、押した以上はもう一度読む。
		_speech.Replay(card.Text);
		// This is taken after Replay so that the count already includes the read that Replay just
		// started.
		_cardRead = _speech.ReadsStarted();
	}

	/// <summary>
	/// カードを閉じる。
	/// </summary>
	/// <param name="stopRead">カードの読み上げも止めるか。</param>
	public void Dismiss(bool stopRead = true)
	{
		// 閉じたカードの読み上げは止める。読み終わったものには触れない。
		if (stopRead && IsShowingTheLatestRead)
			_speech.StopRead();

		// This is cleared only after the stop check, because IsShowingTheLatestRead reads it. It
		// is cleared even when no card is showing.
		_cardRead = null;

		var card = Card;
		if (card == null)
			return;

		Card = null;
		CardDismissed?.Invoke();
	}

	/// <summary>
	/// 読み上げ中の語を、カードの上に知らせる。
	/// </summary>
	/// <param name="word">語の範囲。(読み上げ用テキスト上)</param>
	/// <param name="sentence">文の範囲。(読み上げ用テキスト上)</param>
	/// <param name="readingText">読み上げているテキスト。(引用符を補ったもの)</param>
	public void WordSpoken(TextRange word, TextRange? sentence, string? readingText)
	{
		var card = Card;
		if (card == null)
			return;

		// 読み上げテキストには「『」「』」が補われている。訳文カードはそれを引いて
		// 出すので、読み上げ側の位置のままでは訳文の上に当たらない。当ててよいのは
		// 同じカードを訳文で読んでいる間だけ。その読みを経ていないなら何も当てない。
		if (_cardRead != _speech.ReadsStarted() || readingText == null || card.ShowsOriginal)
		{
			card.SetHighlight(null);
			return;
		}

		// The shift is added to every location and the lengths are kept, so a shift of 2 moves a
		// word at 10 to 12. When the shift is null, the card is left unhighlighted.
		var shift = SummaryController.OffsetOf(readingText, card.Text);
		if (shift == null)
		{
			card.SetHighlight(null);
			return;
		}

		TextRange OnCard(TextRange r) => new(r.Location + shift.Value, r.Length);
		card.SetHighlight((OnCard(word), sentence == null ? null : OnCard(sentence.Value)));
	}
}
