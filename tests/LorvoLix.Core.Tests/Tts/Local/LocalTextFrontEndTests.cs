/*
 * The local voice's text front end: mixed Hebrew and English text becomes tagged phoneme
 * sentences that keep their place in the reader's text, then the English reading it rests on.
 * The Hebrew model (renikud.onnx) is not in a checkout, so a double stands in for it and echoes
 * the Hebrew it is given.
 */
using LorvoLix.Core.Tts.Local.Text;
using LorvoLix.Core.Tts.Local.Text.English;

namespace LorvoLix.Core.Tests.Tts.Local;

public sealed class LocalTextFrontEndTests
{
    const string Dictionary = """
        ;;; the older upper-case layout
        MICROSOFT  M AY1 K R OW0 S AO2 F T
        word W ER1 D
        read R IY1 D
        read(2) R EH1 D
        whats W AH1 T S
        app AE1 P
        and AH0 N D
        d'artagnan D AH0 R T AE1 N Y AH0 N # foreign french
        broken B R OW1 K Q N
        """;

    static readonly EnglishG2P English = new(CmuDictionary.Parse(new StringReader(Dictionary)));

    sealed class EchoHebrew : IHebrewG2P
    {
        public string Phonemize(string hebrew) => $"[{hebrew}]";
        public void Dispose() { }
    }

    [Fact]
    public void MixedTextBecomesTaggedSentencesThatKeepTheirPlace()
    {
        const string text = "פתחתי את Microsoft Word. שמרתי 2 קבצים ב-PDF.";
        var frontEnd = new LocalTextFrontEnd(new EchoHebrew(), English);

        var sentences = frontEnd.Prepare(text);

        Assert.Collection(sentences,
            first =>
            {
                Assert.Equal("פתחתי את Microsoft Word.", text.Substring(first.SourceStart, first.SourceLength));
                Assert.Equal("<he>[פתחתי את]</he> <en>mˈaɪkɹoʊsˌɔːft wˈɜːd</en> <he>.</he>", first.Phonemes);
            },
            second =>
            {
                Assert.Equal("שמרתי 2 קבצים ב-PDF.", text.Substring(second.SourceStart, second.SourceLength));
                Assert.Equal("<he>[שמרתי שני קבצים] be</he> <en>pˌiːdˌiːˈɛf</en> <he>.</he>", second.Phonemes);
            });
    }

    [Theory]
    [InlineData("read", "ɹˈiːd")]
    [InlineData("D'Artagnan", "dəɹtˈænjən")]
    [InlineData("AT&T", "ˌeɪtˈiː ənd tˈiː")]
    [InlineData("WhatsApp", "wˈʌts ˈæp")]
    [InlineData("Microsoft's", "mˈaɪkɹoʊsˌɔːftz")]
    [InlineData("Broken", "bˌiːˌɑːɹˌoʊkˌeɪˌiːˈɛn")]
    public void AWordIsReadFromTheDictionaryOrPiecedTogetherOrSpelled(string word, string ipa) =>
        Assert.Equal(ipa, English.Phonemize(word));

    [Fact]
    public void ADictionaryWithNoEntryIsRefused() =>
        Assert.Throws<InvalidDataException>(() => CmuDictionary.Parse(new StringReader(";;; nothing\nbroken B R OW1 K Q N\n")));
}
