/*
 * Translating a region into a card: the session the app builds recognizes the captured region with
 * Tesseract, has it translated into the chosen language and speaks the translation, while the card
 * controller, joined to the session as the app joins it, shows the translation over its original
 * and follows the spoken word on it. Another read, even of words on the card, leaves it unlit; the
 * card's read-aloud speaks it again and lights it again. The translator is the app's own (a web
 * service) and is stood in for here, as are the screen, the overlay and the audio warm-up.
 */
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Models;
using LorvoLix.Core.Reader;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Summary;
using LorvoLix.Core.Tests.Ocr;
using LorvoLix.Core.Tests.Tts;
using LorvoLix.Core.Tts.Cloud;
using static LorvoLix.Core.Tests.Reader.ReadingSessionTests;

namespace LorvoLix.Core.Tests.Summary;

[Collection("Tesseract")]
public sealed class TranslationCardTests
{
    const string Translated = "Peace world\nHello world";

    [Fact]
    public async Task ATranslatedRegionIsSpokenAndFollowedOnItsCard()
    {
        var ui = new UiQueue();
        AppSettings settings = null!;
        var unused = new Uri("http://127.0.0.1:9/");
        var (router, voice) = RoutingTtsEngineTests.Router(TtsEngineKind.OnDevice,
            new ProxyTtsClient(_ => Task.FromResult("t"), unused), unused, s => settings = s);
        settings.TranslateTargetLanguage = "en";
        var (translator, tesseract) = (new Translator(), await TextRecognitionTests.Tesseract());
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(ui);
        var session = new ReadingSession(new Screen { Next = TextRecognitionTests.Capture(TextRecognitionTests.TwoLines()) },
            tesseract, translator, router, new Overlay(), new NoVoices(), new Warmup(), () => settings);
        SynchronizationContext.SetSynchronizationContext(previous);

        // Joined as AppCoordinator's WireSummary and WireTranslationCard join it.
        var (reads, finished) = (0, 0);
        string? readingText = null;
        var card = new TranslationCardController(new TranslationCardController.Speech(
            () => reads, session.ReadCardText, session.Stop));
        session.OnNewReading = () => reads++;
        session.OnReadingText = text => readingText = text;
        session.OnTranslationReady = card.Show;
        session.OnWordAndSentence = (word, sentence) => card.WordSpoken(word, sentence, readingText);
        session.OnReadFinished = () => finished++;
        var lastWord = new TextRange(Translated.LastIndexOf("world"), "world".Length);

        ui.Do(() => session.ReadRegionTranslated(new RectD(100, 50, 300, 100), displayId: 1));
        Assert.True(await ui.Until(() => finished == 1));

        Assert.Equal((TextRecognitionTests.TwoLinesText, "en"), translator.Asked);
        Assert.Equal((Translated, TextRecognitionTests.TwoLinesText), (card.Card!.Text, card.Card.Original));
        Assert.Equal(Translated, string.Concat(voice.Reads[^1].Select(r => r.Text)));
        Assert.Equal(lastWord, card.Card.Highlight?.Word);

        ui.Do(() => session.ReadText("Hello world"));
        Assert.True(await ui.Until(() => finished == 2));
        Assert.Null(card.Card.Highlight);

        ui.Do(card.ReadAloud);
        Assert.True(await ui.Until(() => finished == 3));
        Assert.Equal(Translated, string.Concat(voice.Reads[^1].Select(r => r.Text)));
        Assert.Equal(lastWord, card.Card.Highlight?.Word);
    }

    sealed class Translator : ITextTranslator
    {
        public (string Text, string Language)? Asked;

        public Task<string> TranslateAsync(string text, string targetLanguage, CancellationToken ct = default)
        {
            Asked = (text, targetLanguage);
            return Task.FromResult(Translated);
        }
    }
}
