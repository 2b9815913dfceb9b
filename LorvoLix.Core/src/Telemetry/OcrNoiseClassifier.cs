/*
 * Tells apart the Latin that Hebrew recognition wrote by mistake and the Latin a Hebrew page
 * really holds. It knows the two alphabets, trims a word down to its core, recognises Roman
 * numerals, chemical symbols and the units and acronyms Hebrew text writes in Latin, and calls a
 * Latin core garble when no English word could look like it, and noise when it is garble made
 * only of the letters Hebrew glyphs are misread as. Stats counts a recognized text's words by
 * script and noise, for the OCR measurement; the Latin repair plans its rereads with the same
 * rules.
 */
using System.Collections.Frozen;
using System.Text;
using System.Text.RegularExpressions;

namespace LorvoLix.Core.Telemetry;

/// <summary>
/// Classifies recognized words of a Hebrew page: which script a letter is, and whether a Latin
/// word is garble or misread-Hebrew noise.
/// </summary>
public static class OcrNoiseClassifier
{
    /// <summary>
    /// Units written in Latin inside Hebrew text, as lowercase letters only ("K.G." is "kg").
    /// </summary>
    public static readonly FrozenSet<string> HebrewTextUnits = new[]
    {
        "kg", "mg", "mcg", "km", "cm", "mm", "nm", "ml", "kb", "mb", "gb", "tb", "kbps", "mbps",
        "gbps", "hz", "khz", "mhz", "ghz", "kw", "kwh", "mw", "mah", "db", "dpi", "fps", "rpm",
        "ph", "ppm", "mph", "kmh", "cc", "lb", "lbs", "oz", "ft",
    }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>
    /// Acronyms and names written in Latin inside Hebrew text, as lowercase letters only.
    /// </summary>
    public static readonly FrozenSet<string> HebrewTextAcronyms = new[]
    {
        "ai", "api", "atm", "bbc", "bmw", "ceo", "cfo", "cia", "cnn", "cpu", "css", "cto", "dna",
        "eu", "faq", "fbi", "gps", "gpu", "hdmi", "hr", "html", "ibm", "id", "ios", "it", "mba",
        "mri", "nasa", "nato", "ok", "pc", "pdf", "phd", "ram", "rna", "sms", "ssd", "tv", "uk",
        "un", "url", "usa", "usb", "vat", "vip", "vs", "wifi",
    }.ToFrozenSet(StringComparer.Ordinal);

    /// <summary>The chemical element symbols, case as written.</summary>
    private static readonly FrozenSet<string> Elements = (
        "H He Li Be B C N O F Ne Na Mg Al Si P S Cl Ar K Ca Sc Ti V Cr Mn Fe Co Ni Cu Zn Ga Ge As " +
        "Se Br Kr Rb Sr Y Zr Nb Mo Tc Ru Rh Pd Ag Cd In Sn Sb Te I Xe Cs Ba La Ce Pr Nd Pm Sm Eu Gd " +
        "Tb Dy Ho Er Tm Yb Lu Hf Ta W Re Os Ir Pt Au Hg Tl Pb Bi Po At Rn Fr Ra Ac Th Pa U Np Pu Am " +
        "Cm Bk Cf Es Fm Md No Lr Rf Db Sg Bh Hs Mt Ds Rg Cn Nh Fl Mc Lv Ts Og")
        .Split(' ').ToFrozenSet(StringComparer.Ordinal);

    /// <summary>A formula is at most this many element symbols.</summary>
    private const int MaxFormulaSymbols = 3;

    /// <summary>
    /// The Latin letters Hebrew glyphs come out as when read in the wrong script: ו and ן as i, l
    /// or j, ה and ח as h or n, ש as w or v, ט as u or v, ס and ם as o or d, ע and צ as y, ר as r
    /// or t.
    /// </summary>
    private const string HebrewLookalikes = "dhijlnortuvwy";

    private const string Vowels = "aeiouy";

    /// <summary>A page is Hebrew when it has this many Hebrew words for every Latin one, the
    /// share the Latin repair's page gate asks for.</summary>
    private const int HebrewShare = 2;

    /// <summary>Six consonants in a row do not occur in an English word's spelling ("strengths"
    /// has five).</summary>
    private const int MaxConsonantRun = 5;

    private static readonly Regex RomanNumeral = new(
        "^m{0,3}(cm|cd|d?c{0,3})(xc|xl|l?x{0,3})(ix|iv|v?i{0,3})$",
        RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>A letter of the Latin alphabet, accented forms included.</summary>
    public static bool IsLatinLetter(int value) =>
        value is >= 'A' and <= 'Z' or >= 'a' and <= 'z'
            or >= 0x00C0 and <= 0x024F and not (0x00D7 or 0x00F7)
            or >= 0x1E00 and <= 0x1EFF;

    /// <summary>A letter of the Hebrew alphabet (alef to tav, the Yiddish ligatures and the
    /// presentation forms), not a point or a cantillation mark.</summary>
    public static bool IsHebrewLetter(int value) =>
        value is >= 0x05D0 and <= 0x05EA or >= 0x05EF and <= 0x05F2
            or 0xFB1D or >= 0xFB1F and <= 0xFB28 or >= 0xFB2A and <= 0xFB4F;

    /// <summary>
    /// The word without the punctuation, symbols and spaces around it: "(hello)," gives "hello",
    /// and "K.G." gives "K.G". Marks stay with the letter they sit on.
    /// </summary>
    public static string Core(string text)
    {
        var runes = text.EnumerateRunes().ToArray();
        var start = 0;
        var end = runes.Length;
        while (start < end && !Keeps(runes[start])) start++;
        while (end > start && !Keeps(runes[end - 1])) end--;
        return string.Concat(runes[start..end].Select(r => r.ToString()));

        static bool Keeps(Rune r) =>
            Rune.IsLetterOrDigit(r) || Rune.GetUnicodeCategory(r) is
                System.Globalization.UnicodeCategory.NonSpacingMark or
                System.Globalization.UnicodeCategory.SpacingCombiningMark;
    }

    /// <summary>A well-formed Roman numeral, in either case ("xiv", "MMXX"); empty is not one.</summary>
    public static bool IsRomanNumeral(string letters) =>
        letters.Length > 0 && RomanNumeral.IsMatch(letters);

    /// <summary>
    /// One to three chemical element symbols written as in a formula, each a capital with its
    /// lowercase letter, and no symbol twice in a row: "Fe", "NaCl" and "CO" are, "WW" and "fe"
    /// are not.
    /// </summary>
    public static bool IsScienceSymbol(string core)
    {
        var symbols = 0;
        string? previous = null;
        var i = 0;
        while (i < core.Length)
        {
            // The two-letter symbol wins over the one-letter one it starts with.
            var length = i + 1 < core.Length && char.IsLower(core[i + 1]) ? 2 : 1;
            var symbol = core.Substring(i, length);
            if (!Elements.Contains(symbol) || symbol == previous || ++symbols > MaxFormulaSymbols)
                return false;
            previous = symbol;
            i += length;
        }
        return symbols > 0;
    }

    /// <summary>
    /// Latin no English word could be: no vowel, y counting as one ("nnw", "Mr"), one letter three
    /// times running ("lll"), or six consonants running. Only the Latin letters of the core are
    /// looked at.
    /// </summary>
    public static bool IsGarbleInHebrewText(string core)
    {
        var letters = LowerLatin(core);
        if (letters.Length == 0) return false;

        var vowels = 0;
        var consonantRun = 0;
        for (var i = 0; i < letters.Length; i++)
        {
            var vowel = Vowels.Contains(letters[i]);
            vowels += vowel ? 1 : 0;
            consonantRun = vowel ? 0 : consonantRun + 1;
            if (consonantRun > MaxConsonantRun) return true;
            if (i >= 2 && letters[i] == letters[i - 1] && letters[i] == letters[i - 2]) return true;
        }
        return vowels == 0;
    }

    /// <summary>
    /// Garble made only of letters Hebrew glyphs are misread as: the mark of a Hebrew word read in
    /// the wrong script ("nnw", "lnl", "Wn"), as opposed to Latin that is merely odd ("Mr"). A core
    /// holding anything but Latin letters and the marks inside words, or one that is a known
    /// unit, acronym or symbol ("TV"), is not noise.
    /// </summary>
    public static bool IsNoiseInHebrewText(string core)
    {
        var letters = LowerLatin(core);
        return letters.Length > 0
            && core.EnumerateRunes().All(r => IsLatinLetter(r.Value) || r.Value is '\'' or '-' or '.' or '\u2019')
            && letters.All(c => HebrewLookalikes.Contains(c))
            && !HebrewTextUnits.Contains(letters) && !HebrewTextAcronyms.Contains(letters) && !IsScienceSymbol(core)
            && IsGarbleInHebrewText(core);
    }

    /// <summary>
    /// Counts a recognized text's words: a word with any Latin letter is Latin, one with Hebrew
    /// letters only is Hebrew. Noise is counted only on a Hebrew page (some Hebrew words, and at
    /// least two for every Latin one), over the cores of its Latin words.
    /// </summary>
    public static OcrTextStats Stats(string text)
    {
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        var hebrew = 0;
        var latin = new List<string>();
        foreach (var word in words)
        {
            var hasHebrew = false;
            var hasLatin = false;
            foreach (var r in word.EnumerateRunes())
            {
                hasLatin |= IsLatinLetter(r.Value);
                hasHebrew |= IsHebrewLetter(r.Value);
            }
            if (hasLatin) latin.Add(word);
            else if (hasHebrew) hebrew++;
        }

        var hebrewPage = hebrew > 0 && hebrew >= HebrewShare * latin.Count;
        var noise = hebrewPage ? latin.Count(word => IsNoiseInHebrewText(Core(word))) : 0;
        return new OcrTextStats(text.Length, words.Length, hebrew, latin.Count, noise);
    }

    private static string LowerLatin(string text)
    {
        var letters = new StringBuilder(text.Length);
        foreach (var r in text.EnumerateRunes())
        {
            if (IsLatinLetter(r.Value))
                letters.Append(r.ToString().ToLowerInvariant());
        }
        return letters.ToString();
    }
}
