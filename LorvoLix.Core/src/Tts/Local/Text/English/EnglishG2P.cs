/*
 * Turns the Latin runs of a sentence into IPA for the acoustic model. Each word is looked up in the
 * CMU dictionary; a word it lacks is tried without its possessive ending, then as the parts of a
 * CamelCase name, and is spelled letter by letter last. Digits are read one by one, "&" and "+" as
 * words, and sentence punctuation is kept. ARPAbet becomes IPA with the stress mark written before
 * its vowel, in the form the model was trained on ("mˈaɪkɹoʊsˌɔːft").
 */
using System.Text;
using System.Text.RegularExpressions;

namespace LorvoLix.Core.Tts.Local.Text.English;

/// <summary>
/// Grapheme-to-phoneme for the English words inside Hebrew text.
/// </summary>
public sealed partial class EnglishG2P
{
    /// <summary>
    /// Every ARPAbet phone with its IPA and whether it is a vowel, which carries a stress digit.
    /// Unstressed AH and ER take their reduced forms, ə and ɚ.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, (string Sound, bool IsVowel)> Ipa =
        new Dictionary<string, (string, bool)>(StringComparer.Ordinal)
        {
            ["AA"] = ("ɑː", true), ["AE"] = ("æ", true), ["AH"] = ("ʌ", true), ["AO"] = ("ɔː", true),
            ["AW"] = ("aʊ", true), ["AY"] = ("aɪ", true), ["EH"] = ("ɛ", true), ["ER"] = ("ɜː", true),
            ["EY"] = ("eɪ", true), ["IH"] = ("ɪ", true), ["IY"] = ("iː", true), ["OW"] = ("oʊ", true),
            ["OY"] = ("ɔɪ", true), ["UH"] = ("ʊ", true), ["UW"] = ("uː", true),
            ["B"] = ("b", false), ["CH"] = ("tʃ", false), ["D"] = ("d", false), ["DH"] = ("ð", false),
            ["F"] = ("f", false), ["G"] = ("ɡ", false), ["HH"] = ("h", false), ["JH"] = ("dʒ", false),
            ["K"] = ("k", false), ["L"] = ("l", false), ["M"] = ("m", false), ["N"] = ("n", false),
            ["NG"] = ("ŋ", false), ["P"] = ("p", false), ["R"] = ("ɹ", false), ["S"] = ("s", false),
            ["SH"] = ("ʃ", false), ["T"] = ("t", false), ["TH"] = ("θ", false), ["V"] = ("v", false),
            ["W"] = ("w", false), ["Y"] = ("j", false), ["Z"] = ("z", false), ["ZH"] = ("ʒ", false),
        };

    /// <summary>
    /// The letters' names, for a word the dictionary lacks; "A" is EY, not the article's AH.
    /// </summary>
    private static readonly string[] LetterNames =
    [
        "EY1", "B IY1", "S IY1", "D IY1", "IY1", "EH1 F", "JH IY1", "EY1 CH", "AY1", "JH EY1",
        "K EY1", "EH1 L", "EH1 M", "EH1 N", "OW1", "P IY1", "K Y UW1", "AA1 R", "EH1 S", "T IY1",
        "Y UW1", "V IY1", "D AH1 B AH0 L Y UW0", "EH1 K S", "W AY1", "Z IY1",
    ];

    private static readonly string[] DigitNames =
        ["zero", "one", "two", "three", "four", "five", "six", "seven", "eight", "nine"];

    private readonly CmuDictionary _dictionary;

    public EnglishG2P(CmuDictionary dictionary) =>
        _dictionary = dictionary ?? throw new ArgumentNullException(nameof(dictionary));

    /// <summary>
    /// A word, a digit run, a mark kept in speech, or a symbol read as a word; anything else
    /// only separates.
    /// </summary>
    [GeneratedRegex(@"(?<word>[A-Za-z]+(?:'[A-Za-z]+)*)|(?<digits>[0-9]+)|(?<mark>[,.;:!?])|(?<symbol>[&+])")]
    private static partial Regex Token();

    /// <summary>The segment's IPA: words apart by one space, marks against the word before.</summary>
    public string Phonemize(string english)
    {
        ArgumentNullException.ThrowIfNull(english);
        var output = new StringBuilder();
        foreach (Match token in Token().Matches(Fold(english)))
        {
            if (token.Groups["mark"].Success)
            {
                output.Append(token.Value);
                continue;
            }

            var spoken = token.Groups["word"].Success ? Word(token.Value)
                : token.Groups["digits"].Success
                    ? string.Join(' ', token.Value.Select(d => Known(DigitNames[d - '0'])).Where(p => p.Length > 0))
                : Known(token.Value == "&" ? "and" : "plus");
            if (spoken.Length == 0) continue;
            if (output.Length > 0) output.Append(' ');
            output.Append(spoken);
        }
        return output.ToString().Trim();
    }

    private string Word(string word)
    {
        if (_dictionary.TryGetPhones(word, out var phones)) return ToIpa(phones);

        // "Google's": the owner's word with a z after it.
        if (word.EndsWith("'s", StringComparison.OrdinalIgnoreCase) && _dictionary.TryGetPhones(word[..^2], out var owner))
            return ToIpa(owner) + "z";

        // "WhatsApp", "YouTube": each capitalised part on its own, if the dictionary knows them all.
        var parts = CamelParts().Matches(word).Select(m => m.Value).ToList();
        if (parts.Count > 1 && parts.All(p => _dictionary.TryGetPhones(p, out _)))
            return string.Join(' ', parts.Select(p => Word(p)));

        return Spell(word);
    }

    [GeneratedRegex("[A-Z]?[a-z']+|[A-Z]+(?![a-z])")]
    private static partial Regex CamelParts();

    /// <summary>
    /// Letter by letter, as an acronym is said: "PDF" is pˌiːdˌiːˈɛf, the last letter stressed
    /// and the others with secondary stress.
    /// </summary>
    private static string Spell(string word)
    {
        var letters = word.Where(char.IsAsciiLetter).ToList();
        var phones = new List<string>();
        for (var i = 0; i < letters.Count; i++)
        {
            var name = LetterNames[char.ToUpperInvariant(letters[i]) - 'A'];
            phones.AddRange((i < letters.Count - 1 ? name.Replace('1', '2') : name).Split(' '));
        }
        return ToIpa(phones);
    }

    /// <summary>A word the dictionary is expected to hold, or nothing when it does not.</summary>
    private string Known(string word) => _dictionary.TryGetPhones(word, out var phones) ? ToIpa(phones) : "";

    private static string ToIpa(IReadOnlyList<string> phones)
    {
        var ipa = new StringBuilder(phones.Count * 2);
        foreach (var phone in phones)
        {
            var stress = phone[^1] is >= '0' and <= '2' ? phone[^1] : ' ';
            var symbol = stress == ' ' ? phone : phone[..^1];
            var (sound, _) = Ipa[symbol];
            if (stress == '1') ipa.Append('ˈ');
            else if (stress == '2') ipa.Append('ˌ');
            else if (stress == '0' && symbol == "AH") sound = "ə";
            else if (stress == '0' && symbol == "ER") sound = "ɚ";
            ipa.Append(sound);
        }
        return ipa.ToString();
    }

    /// <summary>Curly apostrophes become straight ones and accented letters lose their accents.</summary>
    private static string Fold(string text)
    {
        var decomposed = UnicodeFolding.Nfd(text.Replace('’', '\''));
        var folded = new StringBuilder(decomposed.Length);
        foreach (var c in decomposed)
            if (c is < '\u0300' or > '\u036F') folded.Append(c);
        return folded.ToString();
    }
}
