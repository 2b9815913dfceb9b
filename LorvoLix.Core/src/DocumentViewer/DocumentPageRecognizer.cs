/*
 * Serves section text and starts OCR for sections flagged as needing it. TextOfSection queues the
 * caller's callback and calls Start. Start gives the index a cancellation source and a fresh
 * token, then launches Recognize and a deadline. Recognize renders, recognizes and posts the
 * outcome back. Finished, TimedOut and GaveUp act only while IsLive confirms the token, so a
 * superseded or cancelled run changes nothing. The dictionaries have no locks; they change only in
 * public calls and in actions sent through Post.
 */
using System.Diagnostics;
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Models;
using LorvoLix.Core.Reader;

namespace LorvoLix.Core.DocumentViewer;

/// <summary>
/// Serves a document's sections, recognizing pages that need OCR on demand: the page is rendered on the calling
/// context, recognized on a pool thread, and the result is posted back. Each page is recognized once, and the
/// next <see cref="Lookahead"/> pages are warmed in the background.
/// </summary>
public sealed class DocumentPageRecognizer : IDocumentSectionProvider
{
	/// <summary>How many pages after the requested one are recognized in advance.</summary>
	public const int Lookahead = 2;

	/// <summary>The render scale for recognition, before the <see cref="MaxPixelSide"/> cap.</summary>
	public const double RenderScale = 3.0;

	/// <summary>The largest rendered width or height, in pixels.</summary>
	public const int MaxPixelSide = 5000;

	public static readonly TimeSpan PageTimeout = TimeSpan.FromSeconds(60);
	public Action<int, ReadableSection>? OnSectionRecognized { get; set; }
	public Action<string>? OnRecognitionFailed { get; set; }

	/// <summary>
	/// Captured at construction, so callbacks return to whatever context created this object.
	/// </summary>
	private readonly SynchronizationContext? _ui = SynchronizationContext.Current;
	private readonly ReadableSection[] _sections;
	private readonly IReadOnlyList<PdfLayoutPage> _pages;
	private readonly ITextRecognizer _recognizer;
	private readonly PageImageSource _draw;
	private readonly TimeSpan _pageTimeout;
	/// <summary>
	/// One source per index being recognized; cancelling it stops both the recognition and its
	/// deadline.
	/// </summary>
	private readonly Dictionary<int, CancellationTokenSource> _inFlight = new();
	/// <summary>
	/// A token per run, so a late result from an earlier run of the same index fails IsLive.
	/// </summary>
	private readonly Dictionary<int, int> _tokens = new();
	private readonly Dictionary<int, List<Action<string?>>> _waiters = new();
	private int _nextToken;
	/// <summary>
	/// Set for good by Cancel; later Start calls do nothing and Finished drops results.
	/// </summary>
	private bool _cancelled;

	public DocumentPageRecognizer(ReadableDocument document, ITextRecognizer recognizer, PageImageSource draw, TimeSpan? pageTimeout = null)
	{
		_sections = document.Sections.ToArray();
		_pages = document.Pdf?.Pages ?? [];
		_recognizer = recognizer;
		_draw = draw;
		_pageTimeout = pageTimeout ?? PageTimeout;
	}

	/// <returns>null while recognition runs and <paramref name="whenReady"/> will arrive on the caller's thread.</returns>
	public string? TextOfSection(int index, Action<string?> whenReady)
	{
		if (index < 0 || index >= _sections.Length)
			return string.Empty;
		// Warming runs even when the requested section already has text.
		Prefetch(index);
		if (!_sections[index].NeedsRecognition)
			return _sections[index].Text;
		var page = _sections[index].Page;
		if (page < 0 || page >= _pages.Count)
		{
			// A page outside the layout finishes at once as an empty section, which listeners see
			// as "…".
			Finished(index, Empty(page), null);
			return string.Empty;
		}
		// Several callers for one page share a single run, because Start returns early while the
		// index is in flight.
		if (!_waiters.TryGetValue(index, out var waiting))
			_waiters[index] = waiting = new List<Action<string?>>();
		waiting.Add(whenReady);
		Start(index);
		return null;
	}

	public void Cancel()
	{
		_cancelled = true;
		// Waiters are discarded without being called.
		foreach (var cts in _inFlight.Values) cts.Cancel();
		_inFlight.Clear();
		_tokens.Clear();
		_waiters.Clear();
	}

	private void Prefetch(int index)
	{
		// Index 5 warms 6 and 7, stopping at the last section.
		for (int i = index + 1; i <= index + Lookahead && i < _sections.Length; i++)
			Start(i);
	}

	private void Start(int index)
	{
		if (_cancelled || !_sections[index].NeedsRecognition || _inFlight.ContainsKey(index))
			return;
		var page = _sections[index].Page;
		if (page < 0 || page >= _pages.Count)
		{
			Finished(index, Empty(page), null);
			return;
		}
		var cts = new CancellationTokenSource();
		_inFlight[index] = cts;
		// Tokens only grow, so each run of an index is told apart from earlier ones.
		var token = ++_nextToken;
		_tokens[index] = token;
		_ = Recognize(index, page, token, cts.Token);
		// A deadline: it fires only if the recognition was not cleared first, and then releases the waiters.
		_ = Task.Delay(_pageTimeout, cts.Token).ContinueWith(delay =>
			{
				// Clear cancels the source, which cancels this delay, so a run that has finished
				// never times out.
				if (!delay.IsCanceled)
					Post(() => TimedOut(index, token));
			},
			CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
	}

	private bool IsLive(int index, int token) => !_cancelled && _tokens.TryGetValue(index, out var t) && t == token;

	private void TimedOut(int index, int token)
	{
		if (!IsLive(index, token))
			return;
		Trace.WriteLine($"[documents] page {_sections[index].Page + 1} recognition timed out");
		GaveUp(index);
	}

	private void GaveUp(int index)
	{
		Clear(index);
		if (_waiters.Remove(index, out var waiting))
			foreach (var callback in waiting) callback(null);
	}

	private void Clear(int index)
	{
		if (_inFlight.Remove(index, out var cts)) cts.Cancel();
		_tokens.Remove(index);
	}

	private async Task Recognize(int index, int page, int token, CancellationToken ct)
	{
		ReadableSection section;
		string? failure = null;
		try
		{
			var spot = _pages[page];
			// A 612 by 792 page stays at 3.0 and renders 1836 pixels wide; a larger page drops
			// below 3.0 so its longest side fits in MaxPixelSide.
			var scale = Math.Min(RenderScale, MaxPixelSide / Math.Max(1, Math.Max(spot.Width, spot.Height)));
			var pixelWidth = (int)Math.Round(spot.Width * scale);
			// The render runs on the captured context.
			var image = await _draw(page, pixelWidth).ConfigureAwait(true);
			// A Cancel or timeout during the render ends the run without posting anything.
			if (ct.IsCancellationRequested)
				return;
			// A missing or empty render is a page with no text in it, not a fault.
			if (image is null || image.PixelWidth <= 0 || image.PixelHeight <= 0)
			{
				section = Empty(page);
			}
			else
			{
				// The capture only carries the pixels to the recognizer; it is never placed on screen.
				var capture = new CaptureResult(image.Bytes, new PixelSize(image.PixelWidth, image.PixelHeight), new RectD(0, 0, spot.Width, spot.Height), 0);
				// The recognizer runs on a pool thread, and because of ConfigureAwait(false) the
				// rest of the method stays there, so the outcome is sent back through Post.
				var recognized = await Task.Run(() => _recognizer.RecognizeAsync(capture, ct), ct).ConfigureAwait(false);
				section = OcrPageText.Section(recognized, page);
			}
		}
		catch (OperationCanceledException)
		{
			// A cancellation that did not come from this run's token still releases the waiters
			// with null.
			if (!ct.IsCancellationRequested)
				Post(() => { if (IsLive(index, token)) GaveUp(index); });
			return;
		}
		catch (OcrException ex) when (ex.Kind == OcrFailure.NoText)
		{
			// A page with no text is a blank page, reported without a failure message.
			section = Empty(page);
		}
		catch (Exception ex)
		{
			// Any other fault also gives a blank page, plus a failure message for the listener.
			section = Empty(page);
			failure = ReadingSession.Describe(ex);
		}
		if (ct.IsCancellationRequested)
			return;
		Post(() => { if (IsLive(index, token)) Finished(index, section, failure); });
	}

	private void Finished(int index, ReadableSection section, string? failure)
	{
		if (_cancelled)
			return;
		Clear(index);
		_sections[index] = section;
		// Listeners see "…" for blank text, while _sections and the waiters get the real empty
		// text.
		var visible = string.IsNullOrWhiteSpace(section.Text) ? new ReadableSection("…", TextMap.Empty, section.Page) : section;
		OnSectionRecognized?.Invoke(index, visible);
		if (failure is not null)
			OnRecognitionFailed?.Invoke(failure);
		if (_waiters.Remove(index, out var waiting))
			foreach (var callback in waiting) callback(section.Text);
	}

	private void Post(Action action)
	{
		if (_ui is null)
		{
			// With no captured context, actions run at once on whichever thread posts them.
			action();
			return;
		}
		_ui.Post(_ => action(), null);
	}

	private static ReadableSection Empty(int page) => new(string.Empty, TextMap.Empty, page);
}
