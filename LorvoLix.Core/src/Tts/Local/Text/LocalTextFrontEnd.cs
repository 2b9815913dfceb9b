/*
 * Turns a block of text into phoneme sentences. It splits the raw text with a limit of 300, then
 * normalises each span on its own, divides it into Hebrew and English segments, and phonemises
 * each segment with its own model inside a language tag. Each sentence keeps its start and length
 * in the raw text, and sentences left with no letters are dropped. The Hebrew model is disposed
 * only by the constructor path that built it.
 */
using LorvoLix.Core.Tts.Local.Text.English;
using LorvoLix.Core.Tts.Local.Text.Normalization;

namespace LorvoLix.Core.Tts.Local.Text;

/// <summary>
/// Raw text in, phonemes out - the whole spelled path.
///
/// <para>A number the normaliser wrote as words is, from that instant,
/// plain Hebrew, and is phonemised like any other word.</para>
/// </summary>
public sealed class LocalTextFrontEnd : ILocalTextFrontEnd, IDisposable
{
    private readonly IHebrewG2P _hebrew;
    private readonly EnglishG2P? _english;
    private readonly NormalizerOptions _options;
    /// <summary>
    /// True only for the constructor that builds the Hebrew model; Dispose disposes it only then.
    /// </summary>
    private readonly bool _ownsHebrew;

    /// <summary>The owning one the voice load path uses: it builds the
    /// Hebrew model itself, so the model is loaded in exactly one place.
    /// <paramref name="dictionaryPath"/> is required: the English
    /// dictionary is a build artefact with no shippable fallback.</summary>
    public LocalTextFrontEnd(string? modelsDirectory, string? dictionaryPath)
    {
        var english = new EnglishG2P(CmuDictionary.Load(dictionaryPath));
        _hebrew = new RenikudG2P(modelsDirectory);
        _english = english;
        _options = NormalizerOptions.Default;
        _ownsHebrew = true;
    }

    /// <summary>Tests get this one so they can hand in a table, without a
    /// build-time vendored dictionary file in a checkout, and without
    /// loading the Hebrew model again.</summary>
    public LocalTextFrontEnd(IHebrewG2P hebrew, EnglishG2P english, NormalizerOptions? options = null)
    {
        _hebrew = hebrew;
        _english = english;
        _options = options ?? NormalizerOptions.Default;
        _ownsHebrew = false;
    }

    public IReadOnlyList<LocalSentence> Prepare(string text)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Splitting happens on the RAW text, and each sentence is then
        // normalised on its own. That is not an accident of implementation,
        // it is the property: normalisation rewrites length (digits become
        // words, honorifics become phrases), so a chunker working downstream
        // of it could not know which span of the reader's text a sentence came
        // from - and the offline synthesis job needs exactly that span to
        // write its LocalSentenceAudio rows.
        var sentences = new List<LocalSentence>();
        foreach (var span in SentenceSplitter.Split(text, LocalVoice.MaxSentenceCharacters))
        {
            // The slice comes from the original text, so a sentence's start and length index the
            // reader's text, not the normalised one.
            var phonemes = Phonemize(text[span.Start..(span.Start + span.Length)]);
            // A span that yields nothing speakable adds no sentence, so the result can be shorter
            // than the split, or empty.
            if (HasLetter(phonemes)) sentences.Add(new LocalSentence(phonemes, span.Start, span.Length));
        }

        return sentences;
    }

    /// <summary>
    /// Read inside out: cleanup before normalising, Hebrew normalisation, addresses spelled out,
    /// cleanup after, then segmentation by script.
    /// </summary>
    internal IReadOnlyList<ScriptSegment> Spoken(string sentence)
        => ScriptSegmenter.Segment(
            SpeechCleanup.AfterNormalize(
                ScriptSegmenter.SpeakAddresses(
                    HebrewTextNormalizer.Normalize(SpeechCleanup.BeforeNormalize(sentence), _options))));

    /// <summary>
    /// One sentence: normalised, split by script, and phonemised segment by
    /// segment.
    /// </summary>
    public string Phonemize(string sentence)
        => Assemble(Spoken(sentence));

    private string Assemble(IReadOnlyList<ScriptSegment> segments)
    {
        var output = new System.Text.StringBuilder();
        for (var i = 0; i < segments.Count; i++)
        {
            var segment = segments[i];
            // Looks one segment ahead: a Hebrew segment right before an English one may end in a
            // standalone prefix letter.
            var beforeLatin = i + 1 < segments.Count && segments[i + 1].Language == SegmentLanguage.English;
            var piece = segment.Language == SegmentLanguage.English
                ? _english!.Phonemize(segment.Text)
                : beforeLatin ? HebrewBeforeLatin(segment.Text) : HebrewSegment(segment.Text);
            piece = piece.Trim();
            if (piece.Length == 0) continue; // every letter was foreign: the boundary vanishes, not two joins.
            if (output.Length > 0) output.Append(' ');
            // Every boundary is present, including one directly before another English
            // boundary: adjacent Latin runs are two boundaries separated by a space.
            output.Append('<').Append(segment.Tag).Append('>').Append(piece).Append("</").Append(segment.Tag).Append('>');
        }

        return output.ToString();
    }

    /// <summary>
    /// A one-letter Hebrew prefix standing on its own directly before English
    /// is read as a proclitic syllable of its own rather than through the
    /// Hebrew model.
    /// </summary>
    private string HebrewBeforeLatin(string text)
    {
        // Example: if the trimmed text is just ב it returns "be"; if ב follows a space, the rest
        // is phonemised and "be" is added after a space; if ב ends a longer word, the whole text
        // takes the normal path.
        var trimmed = text.TrimEnd();
        if (trimmed.Length == 0 || !ProcliticBeforeLatin.TryGetValue(trimmed[^1], out var proclitic) ||
            trimmed.Length > 1 && !char.IsWhiteSpace(trimmed[^2]))
        {
            return HebrewSegment(text);
        }

        var rest = HebrewSegment(trimmed[..^1]);
        return rest.Length == 0 ? proclitic : rest + " " + proclitic;
    }

    /// <summary>
    /// Seven prefix letters, each with the syllable it is read as; any other final letter takes the
    /// normal path.
    /// </summary>
    private static readonly Dictionary<char, string> ProcliticBeforeLatin = new()
    {
        ['ב'] = "be", ['ו'] = "ve", ['כ'] = "ke", ['מ'] = "mi", ['ש'] = "ʃe", ['ה'] = "ha", ['ד'] = "de",
    };

    private string HebrewSegment(string text)
    {
        // Foreign letters are removed and the leftover whitespace is collapsed to single spaces.
        var hebrewOnly = string.Join(' ',
            ScriptSegmenter.DropForeignLetters(text).Split(' ', StringSplitOptions.RemoveEmptyEntries));
        if (hebrewOnly.Length == 0) return "";
        // The Hebrew model is called only if a character in U+0590–U+05FF remains; anything else,
        // such as digits or punctuation alone, passes through unchanged.
        return hebrewOnly.Any(c => c >= '\u0590' && c <= '\u05FF') ? _hebrew.Phonemize(hebrewOnly) : hebrewOnly;
    }

    /// <summary>
    /// Tags are stripped first so the letters of tag names do not count as speech.
    /// </summary>
    private static bool HasLetter(string phonemes)
        => Synthesis.LightBlueTokenizer.StripLanguageTags(phonemes).Any(char.IsLetter);

    public void Dispose()
    {
        if (_ownsHebrew) _hebrew.Dispose();
    }
}
