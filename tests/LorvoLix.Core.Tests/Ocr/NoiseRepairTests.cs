/*
 * Repairing the Latin that Hebrew recognition writes by mistake: the classifier tells misread
 * Hebrew from real Latin, only a Hebrew page's suspect words are sent for rereading, each is
 * settled from its Hebrew and English rereadings, and the settled words are written back into the
 * page's TSV. The chain of recognizers keeps a no-text answer as an answer and stands in for
 * other failures.
 */
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Models;
using LorvoLix.Core.Ocr;
using LorvoLix.Core.Telemetry;
using static LorvoLix.Core.Ocr.OcrLatinNoiseRepair;

namespace LorvoLix.Core.Tests.Ocr;

public sealed class NoiseRepairTests
{
    static string Tsv(params (string Text, double Conf)[] words) =>
        "level\tpage_num\tblock_num\tpar_num\tline_num\tword_num\tleft\ttop\twidth\theight\tconf\ttext\n" +
        string.Join("\n", words.Select((w, i) => $"5\t1\t1\t1\t1\t{i + 1}\t{20 + i * 100}\t30\t80\t30\t{w.Conf}\t{w.Text}"));

    static readonly string HebrewPage = Tsv(
        ("שלום", 90), ("עולם", 90), ("nnw", 60), ("יום", 88), ("Microsoft", 95), ("חדש", 85), ("טוב", 91));

    [Theory]
    [InlineData("nnw", true, true)]
    [InlineData("lll", true, true)]
    [InlineData("Mr", true, false)]
    [InlineData("strengths", false, false)]
    [InlineData("the", false, false)]
    public void MisreadHebrewIsGarbleMadeOfItsLookalikeLetters(string core, bool garble, bool noise)
    {
        Assert.Equal(garble, OcrNoiseClassifier.IsGarbleInHebrewText(core));
        Assert.Equal(noise, OcrNoiseClassifier.IsNoiseInHebrewText(core));
    }

    [Fact]
    public void KnownLatinIsNeverACandidate()
    {
        Assert.True(OcrNoiseClassifier.IsScienceSymbol("NaCl"));
        Assert.False(OcrNoiseClassifier.IsScienceSymbol("WW"));
        Assert.True(OcrNoiseClassifier.IsRomanNumeral("xiv"));
        Assert.False(OcrNoiseClassifier.IsRomanNumeral("iiii"));
        Assert.Null(EligibleCore("(K.G.)"));
        Assert.Null(EligibleCore("NaCl,"));
        Assert.Equal("nnw", EligibleCore("\"nnw,\""));
    }

    [Fact]
    public void OnlyAHebrewPagesSuspectWordsAreRereadAndTheirRepairIsWrittenBack()
    {
        Assert.True(IsHebrewMajority(HebrewPage));
        var plan = PlanRepair(HebrewPage, 1000, 100);
        // "Microsoft" is read too surely to doubt; "nnw" is misread Hebrew.
        var candidate = Assert.Single(plan.Candidates);
        Assert.Equal(("nnw", true, true), (candidate.Core, candidate.Noise, candidate.Garble));

        var (tsv, report) = Rewrite(HebrewPage, plan, [Decide(candidate, new("חדש", 70), new("nnw", 50))]);

        Assert.Equal((1, 1), (report.Replaced, report.RepairedNoise));
        Assert.Equal("שלום עולם חדש יום Microsoft חדש טוב",
            TsvParser.Parse(tsv, new RectD(0, 0, 1000, 100), 1000, 100).Text);

        // A page that is mostly Latin is left as it is.
        var latinPage = Tsv(("Hello", 90), ("nnw", 60), ("world", 90), ("שלום", 90));
        Assert.False(IsHebrewMajority(latinPage));
        Assert.Empty(PlanRepair(latinPage, 1000, 100).Candidates);
    }

    [Theory]
    [InlineData("חדש", 70, "nnw", 50, DecisionKind.Replace)]  // corroborating English needs Hebrew above it
    [InlineData("חדש", 55, "nnw", 50, DecisionKind.Keep)]
    [InlineData("חדש", 40, "now", 92, DecisionKind.Keep)]     // a sure English word stays
    [InlineData("חדש", 95, "nnw", 85, DecisionKind.Keep)]     // English repeats the noise surely
    [InlineData(null, 0, "Xq", 20, DecisionKind.Drop)]        // garble read as garble again
    public void EachSuspectIsSettledFromBothRereadings(
        string? hebrew, double hebrewConfidence, string english, double englishConfidence, DecisionKind kind)
    {
        var candidate = Assert.Single(PlanRepair(HebrewPage, 1000, 100).Candidates);

        var decision = Decide(candidate,
            hebrew is null ? null : new Reading(hebrew, hebrewConfidence), new Reading(english, englishConfidence));

        Assert.Equal(kind, decision.Kind);
    }

    [Fact]
    public void NoiseIsCountedOnlyOnAHebrewPage()
    {
        Assert.Equal(new OcrTextStats(17, 4, 3, 1, 1), OcrNoiseClassifier.Stats("שלום עולם nnw טוב"));
        Assert.Equal(0, OcrNoiseClassifier.Stats("hello there nnw").NoiseWords);
    }

    [Fact]
    public async Task TheChainKeepsANoTextAnswerAndStandsInForOtherFailures()
    {
        var capture = new CaptureResult([], new PixelSize(1, 1), new RectD(0, 0, 1, 1), 0);
        var read = new RecognizedText("שלום", []);
        var used = 0;

        var standIn = new CompositeTextRecognizer(new Fails(new IOException("no engine")), () => new Reads(read), "cloud", () => used++);
        Assert.Same(read, await standIn.RecognizeAsync(capture));
        Assert.Equal(1, used);

        var noText = new CompositeTextRecognizer(new Fails(OcrException.NoText), () => throw new InvalidOperationException("not asked"), "cloud");
        Assert.Equal(OcrFailure.NoText, (await Assert.ThrowsAsync<OcrException>(() => noText.RecognizeAsync(capture))).Kind);

        var bothFail = new CompositeTextRecognizer(new Fails(new IOException("no engine")), () => new Fails(new TimeoutException()), "cloud");
        var error = await Assert.ThrowsAsync<OcrException>(() => bothFail.RecognizeAsync(capture));
        Assert.Equal(OcrFailure.HebrewUnavailable, error.Kind);
    }

    sealed class Fails(Exception error) : ITextRecognizer
    {
        public string EngineName => "failing";
        public Task<RecognizedText> RecognizeAsync(CaptureResult capture, CancellationToken ct = default) => Task.FromException<RecognizedText>(error);
    }

    sealed class Reads(RecognizedText text) : ITextRecognizer
    {
        public string EngineName => "reading";
        public Task<RecognizedText> RecognizeAsync(CaptureResult capture, CancellationToken ct = default) => Task.FromResult(text);
    }
}
