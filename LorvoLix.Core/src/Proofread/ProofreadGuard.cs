/*
 * Reviews a proofreading answer by first rejecting implausible answers outright, then tokenizing
 * both texts and aligning the tokens with Align. Each non-equal step goes through Classify, which
 * uses the static word tables, KeepsItsPersons, IsGrammarFix and IsSameWordInAnotherForm to choose
 * a change kind or a flag reason. SegmentBuilder turns the steps into segments, copying the
 * original's own text between changes. Its cursors assume the steps arrive in text order, exactly
 * as Align yields them. Once all steps are built, Review computes word-ratio and length-ratio
 * warnings from the counts gathered during classification.
 */
namespace LorvoLix.Core.Proofread;

public static class ProofreadGuard
{
    /// <summary>
    /// Thresholds for the word warnings: flagged words above a quarter, or changed words above
    /// half, of the original's non-punctuation tokens.
    /// </summary>
    public const double MaxFlaggedWordRatio = 0.25;
    public const double MaxChangedWordRatio = 0.5;
    /// <summary>
    /// Below this many original words the ratios are not checked, so a single edit in a short text
    /// can't trip them.
    /// </summary>
    public const int MinimumWordsForRatio = 8;
    /// <summary>
    /// Relative change in character count, measured without nikud, above which a length warning is
    /// raised.
    /// </summary>
    public const double MaxLengthChangeRatio = 0.15;
    /// <summary>
    /// Originals shorter than this many text elements skip the length check; this also keeps the
    /// division in Review away from zero.
    /// </summary>
    public const int MinimumCharactersForLength = 40;

    /// <summary>
    /// The most words on either side of a change that may still count as a grammar fix.
    /// </summary>
    public const int MaxGrammarWords = 3;

    /// <summary>
    /// Returns the original split into plain and change segments plus any warnings. isKnownWord,
    /// when given, receives words without nikud and lets unknown replacement words be flagged.
    /// </summary>
    public static ProofreadReview Review(string original, string corrected, Func<string, bool>? isKnownWord = null)
    {
        // An answer with more Latin words or more non-blank lines than the original is dropped
        // whole: the review is the original as one plain segment with AnswerDiscarded.
        if (!IsPlausibleAnswer(original, corrected))
            return new ProofreadReview(
                original,
                [ProofreadSegment.Plain(original)],
                [new ProofreadWarning.AnswerDiscarded()]);

        var oldTokens = ProofreadToken.Tokenize(original);
        var newTokens = ProofreadToken.Tokenize(corrected);
        // The builder gets both strings and both token lists because it slices raw text between
        // token offsets, not just token texts.
        var builder = new SegmentBuilder(original, corrected, oldTokens, newTokens);
        var changedWords = 0;
        var flagged = 0;

        // changedWords counts changed words across all steps and flagged counts the subset classified as
        // Flagged; both feed the ratios below.
        foreach (var step in Align(oldTokens, newTokens))
        {
            if (step.IsEqual)
            {
                // Align emits each equal step for exactly one token, so only the start indices are
                // needed.
                builder.AppendEqual(step.OriginalStart, step.CorrectedStart);
                continue;
            }

            // The words right before and right after the change, each kept
            // whole and apart.
            var neighbours = new HashSet<string>(StringComparer.Ordinal);
            // OriginalEnd is the first token after the change, so this checks the word just before
            // and the word just after; out-of-range indices at either end of the text are skipped.
            foreach (var neighbour in new[] { step.OriginalStart - 1, step.OriginalEnd })
                if (neighbour >= 0 && neighbour < oldTokens.Count && !oldTokens[neighbour].IsPunctuation)
                    neighbours.Add(oldTokens[neighbour].Key);

            // Both slices pass punctuation through; Classify filters it out itself.
            var classified = Classify(
                [.. oldTokens.Skip(step.OriginalStart).Take(step.OriginalEnd - step.OriginalStart)],
                [.. newTokens.Skip(step.CorrectedStart).Take(step.CorrectedEnd - step.CorrectedStart)],
                neighbours,
                isKnownWord);
            // Punctuation-only changes add 0 here and a join or split adds 1, so these never
            // inflate the ratios by their token count.
            changedWords += classified.ChangedCount;
            if (classified.Kind == ProofreadChangeKind.Flagged)
                flagged += classified.ChangedCount;
            builder.AppendChange(step, classified.Kind, classified.Flag);
        }

        var segments = builder.Finish();
        var warnings = new List<ProofreadWarning>();
        // The ratio denominator is the original's non-punctuation tokens, the same tokens Classify
        // counts.
        var words = oldTokens.Count(t => !t.IsPunctuation);

        if (words >= MinimumWordsForRatio)
        {
            // Example: 12 words with 4 flagged gives 0.33, above 0.25, so the warning fires even
            // if only 5 of the 12 words changed (0.42, below 0.5).
            var flaggedRatio = (double)flagged / words;
            var changedRatio = (double)changedWords / words;

            // Either ratio can trigger the warning, but it always carries the changed ratio.
            if (flaggedRatio > MaxFlaggedWordRatio || changedRatio > MaxChangedWordRatio)
                warnings.Add(new ProofreadWarning.ManyWordsChanged(changedRatio));
        }

        // Lengths count text elements after stripping nikud, so adding or removing vowel points
        // never counts as a length change.
        var oldLength = new System.Globalization.StringInfo(HebrewWordMetrics.StripNikud(original)).LengthInTextElements;
        var newLength = new System.Globalization.StringInfo(HebrewWordMetrics.StripNikud(corrected)).LengthInTextElements;
        if (oldLength >= MinimumCharactersForLength)
        {
            // Example: 100 elements becoming 118 gives 0.18 > 0.15, a warning; shrinking to 90
            // gives 0.10, none. Growth and shrinkage are treated alike.
            var lengthChange = (double)Math.Abs(newLength - oldLength) / oldLength;
            if (lengthChange > MaxLengthChangeRatio)
                warnings.Add(new ProofreadWarning.LengthChanged(lengthChange));
        }

        return new ProofreadReview(original, segments, warnings);
    }

    /// <summary>
    /// Both tests only compare counts, so an answer may reword freely as long as it adds no Latin
    /// words and no lines.
    /// </summary>
    public static bool IsPlausibleAnswer(string original, string corrected) =>
        LatinWordCount(corrected) <= LatinWordCount(original) &&
        LineCount(corrected) <= LineCount(original);

    /// <summary>
    /// Counts maximal runs of ASCII letters: "ab1cd e" has three runs, since any non-letter, a
    /// digit included, ends a run.
    /// </summary>
    private static int LatinWordCount(string text)
    {
        var count = 0;
        var inWord = false;
        foreach (var c in text)
        {
            var isLatin = char.IsAsciiLetter(c);
            if (isLatin && !inWord)
                count++;
            inWord = isLatin;
        }

        return count;
    }

    /// <summary>
    /// Splitting on both \r and \n makes a CRLF produce an empty piece, which is dropped with the
    /// blank lines, so line endings of either style count the same.
    /// </summary>
    private static int LineCount(string text) =>
        text.Split('\n', '\r').Count(line => line.Trim().Length > 0);

    /// <summary>
    /// ChangedCount is the number of words a change is charged with in Review's ratios.
    /// </summary>
    private readonly record struct Classified(
        ProofreadChangeKind Kind,
        ProofreadFlagReason? Flag,
        int ChangedCount);

    // ------------------------------------------------------------------
    // What kind of change it is
    // ------------------------------------------------------------------

    private static Classified Classify(
        IReadOnlyList<ProofreadToken> removed,
        IReadOnlyList<ProofreadToken> added,
        IReadOnlySet<string> neighbours,
        Func<string, bool>? isKnownWord)
    {
        // Only words are classified; punctuation inside the change still appears in the segment
        // text.
        var oldWords = removed.Where(t => !t.IsPunctuation).ToList();
        var newWords = added.Where(t => !t.IsPunctuation).ToList();
        // Example: two words replaced by three counts as 3 changed words.
        var changedCount = Math.Max(oldWords.Count, newWords.Count);

        Classified Flagged(ProofreadFlagReason reason) =>
            new(ProofreadChangeKind.Flagged, reason, changedCount);
        Classified Grammar() =>
            new(ProofreadChangeKind.Grammar, null, changedCount);

        // A change of only punctuation is accepted as is and charged no words.
        if (oldWords.Count == 0 && newWords.Count == 0)
            return new Classified(ProofreadChangeKind.Punctuation, null, 0);

        // Any protected token on either side flags the whole change before any other test.
        if (oldWords.Concat(newWords).Any(t => t.IsProtected))
            return Flagged(ProofreadFlagReason.ProtectedChanged);

        // A pure insertion or deletion can only be a grammar fix or a flagged addition or removal.
        if (oldWords.Count == 0 || newWords.Count == 0)
            return IsGrammarFix(oldWords, newWords, neighbours, isKnownWord)
                ? Grammar()
                : Flagged(ProofreadFlagReason.WordAddedOrRemoved);

        // The words are joined without separators so that a join and its split compare as the same
        // letters.
        var oldText = string.Concat(oldWords.Select(t => t.Text));
        var newText = string.Concat(newWords.Select(t => t.Text));
        // sameLetters holds for changes that only rejoin or re-split the same letters; those skip
        // the meaning-word test just below.
        var sameLetters = HebrewWordMetrics.Normalized(oldText) == HebrewWordMetrics.Normalized(newText);

        if (!sameLetters && TouchesMeaningWord(oldWords, newWords))
            return Flagged(ProofreadFlagReason.DifferentWord);

        // The dictionary check runs before the spelling test, so a replacement word the dictionary
        // doesn't know is flagged even if it looks like a spelling fix.
        if (isKnownWord != null && newWords.Any(t => !isKnownWord(HebrewWordMetrics.StripNikud(t.Text))))
            return Flagged(ProofreadFlagReason.UnknownWord);

        // Spelling requires a one-for-one change in which every pair passes IsSpellingFix,
        // compared in order.
        if (oldWords.Count == newWords.Count &&
            oldWords.Zip(newWords).All(pair => HebrewWordMetrics.IsSpellingFix(pair.First.Text, pair.Second.Text)))
            return new Classified(ProofreadChangeKind.Spelling, null, changedCount);

        // Grammar is tried only after spelling, and never when the letters are the same.
        if (!sameLetters && IsGrammarFix(oldWords, newWords, neighbours, isKnownWord))
            return Grammar();

        // Equal counts that were neither spelling nor grammar are a word swap.
        if (oldWords.Count == newWords.Count)
            return Flagged(ProofreadFlagReason.DifferentWord);

        // Joining or splitting words keeps nearly all of the letters.
        if (HebrewWordMetrics.EditDistance(HebrewWordMetrics.Normalized(oldText), HebrewWordMetrics.Normalized(newText)) > 2)
            return Flagged(ProofreadFlagReason.DifferentWord);

        // A join or split is charged a single word, whatever the word counts on each side.
        return new Classified(ProofreadChangeKind.JoinOrSplit, null, 1);
    }

    // ------------------------------------------------------------------
    // What a proofread must not change
    // ------------------------------------------------------------------
    //
    // A change that alters a meaning word, the person a sentence is about,
    // or a word's root is flagged rather than accepted as a correction.

    /// <summary>
    /// Grammar words: words whose whole job is grammar.
    ///
    /// None of them carries any meaning of its own (<see cref="MeaningWords"/>
    /// is the other list, for words that do). Changes made of nothing but
    /// these words may pass as grammar fixes, as long as the persons stay
    /// the same (<see cref="KeepsItsPersons"/>).
    /// </summary>
    public static readonly IReadOnlySet<string> GrammarWords = new HashSet<string>(StringComparer.Ordinal)
    {
        // The sign of a definite direct object.
        "את",

        // prepositions
        "של", "על", "עם",

        // Conjunctions, adverbs and pronouns.
        "אז", "גם", "אני", "אתה", "הוא", "היא", "אנחנו", "אתם", "אתן",
        "הם", "הן", "זה", "זו", "זאת", "אלה", "אלו",

        // The object pronoun with its pronominal suffix.
        "אותו", "אותה", "אותם", "אותן",
    };

    /// Prefixes Hebrew attaches to a word without changing what kind of
    /// word it is: the conjunction ו and the particles ש
    /// (that) and כש (when). The empty prefix is the word on its own.
    private static readonly string[] GrammarPrefixes = ["", "ו", "ש", "וש", "כש"];

    /// A grammar word, with any prefix removed.
    public static bool IsGrammarWord(string key)
    {
        // Each prefix is tried in turn, starting with the empty one. Example: "ואני" fails with
        // the empty prefix but matches after "ו", leaving "אני", which is in GrammarWords.
        var word = HebrewWordMetrics.StripNikud(key);
        return GrammarPrefixes.Any(prefix =>
            word.StartsWith(prefix, StringComparison.Ordinal) &&
            GrammarWords.Contains(word[prefix.Length..]));
    }

    /// <summary>
    /// The pronouns that say which person a sentence is about.
    ///
    /// Spelled without their vowels, the way they appear after <see cref="HebrewWordMetrics.StripNikud"/>.
    /// </summary>
    private static readonly IReadOnlySet<string> PersonPronouns = new HashSet<string>(StringComparer.Ordinal)
    {
        "אני", "אתה", "הוא", "היא", "אנחנו", "אתם", "אתן", "הם", "הן",
    };

    /// <summary>
    /// The ending of a past-tense verb that agrees with a given person.
    ///
    /// A verb carries its subject's person in its ending, so a pronoun that
    /// is added or removed has to agree with the verbs left in the change.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> PersonEndings =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["אני"] = "תי",
            ["אתה"] = "ת",
            ["אנחנו"] = "נו",
            ["אתם"] = "תם",
            ["אתן"] = "תן",
        };

    /// <summary>
    /// The first- and second-person plural endings, plus "תי". Third-person pronouns require that
    /// no verb in the change end in one of these; "ת" is left out of this list.
    /// </summary>
    private static readonly string[] OtherPersonEndings = ["תי", "נו", "תם", "תן"];

    /// <summary>
    /// Returns the bare pronoun with any grammar prefix removed, or null if the word is not a
    /// person pronoun. Prefixes are tried in GrammarPrefixes order, so the empty prefix wins first.
    /// </summary>
    private static string? PersonPronoun(string key)
    {
        var word = HebrewWordMetrics.StripNikud(key);
        foreach (var prefix in GrammarPrefixes)
            if (word.StartsWith(prefix, StringComparison.Ordinal) &&
                PersonPronouns.Contains(word[prefix.Length..]))
                return word[prefix.Length..];
        return null;
    }

    /// <summary>
    /// Whether the person of a sentence is unchanged.
    ///
    /// Two things are checked:
    ///
    /// * Where both sides have pronouns, they are compared pair for pair and
    ///   keep their person, except between a pair that only gender tells
    ///   apart (<see cref="GenderPairs"/>).
    /// * Where only one side has pronouns, the verbs on the other side must
    ///   carry the ending of that person, or no person ending at all
    ///   (<see cref="PersonEndings"/>).
    /// </summary>
    private static bool KeepsItsPersons(IReadOnlyList<ProofreadToken> before, IReadOnlyList<ProofreadToken> after)
    {
        // Pronouns are kept in order, so the comparisons below are positional.
        var oldPronouns = before.Select(t => PersonPronoun(t.Key)).OfType<string>().ToList();
        var newPronouns = after.Select(t => PersonPronoun(t.Key)).OfType<string>().ToList();
        // This also covers the case where neither side has a pronoun.
        if (oldPronouns.SequenceEqual(newPronouns))
            return true;

        // With pronouns on both sides, the counts must match and each position must be the same
        // pronoun or a gender pair, e.g. "הוא" for "היא".
        if (oldPronouns.Count > 0 && newPronouns.Count > 0)
            return oldPronouns.Count == newPronouns.Count &&
                   oldPronouns.Zip(newPronouns).All(pair => pair.First == pair.Second || IsGenderPair(pair.First, pair.Second));

        // Only one side has pronouns here. Every non-pronoun key on the other side is treated as a
        // candidate verb; which side that is depends on which list is empty.
        var verbs = (oldPronouns.Count == 0 ? before : after)
            .Select(t => t.Key).Where(k => PersonPronoun(k) == null).ToList();
        // A pronoun added or removed with no other words beside it keeps the persons.
        if (verbs.Count == 0)
            return true;

        // Example: adding "אני" passes only if some word on the other side ends in "תי". Adding
        // "הוא" passes only if no word there ends in "תי", "נו", "תם" or "תן".
        return (oldPronouns.Count == 0 ? newPronouns : oldPronouns).All(pronoun =>
            PersonEndings.TryGetValue(pronoun, out var ending)
                ? verbs.Any(verb => verb.EndsWith(ending, StringComparison.Ordinal))
                : !verbs.Any(verb => OtherPersonEndings.Any(other => verb.EndsWith(other, StringComparison.Ordinal))));
    }

    /// <summary>Words that differ only in gender.</summary>
    private static readonly (string A, string B)[] GenderPairs =
    [
        ("זה", "זו"), ("זה", "זאת"), ("הוא", "היא"), ("הם", "הן"),
        ("אתה", "את"), ("אתם", "אתן"), ("אותו", "אותה"), ("אותם", "אותן"),
    ];

    /// <summary>
    /// The test is symmetric, so the order of the arguments doesn't matter.
    /// </summary>
    private static bool IsGenderPair(string a, string b) =>
        GenderPairs.Any(p => (p.A == a && p.B == b) || (p.A == b && p.B == a));

    /// <summary>
    /// Whether two words are the same word, possibly in another form.
    ///
    /// A spelling fix or a gender pair always counts. Otherwise the two words
    /// must share at least three letters in order and most of the shorter
    /// word, and their stems, with an inflection ending removed
    /// (<see cref="InflectionEndings"/>), must share most of their letters too.
    /// </summary>
    public static bool IsSameWordInAnotherForm(string original, string corrected)
    {
        // The same wording in another orthography is not an inflection
        // question at all and has to be answered before the stem test.
        if (HebrewWordMetrics.IsSpellingFix(original, corrected))
            return true;
        // A gender pair defeats the stem test too, since the two words spell
        // entirely differently.
        var oldBase = HebrewWordMetrics.StripNikud(original);
        var newBase = HebrewWordMetrics.StripNikud(corrected);
        if (IsGenderPair(oldBase, newBase))
            return true;

        // Common letters are counted on the phonetic keys, while the shorter length below is taken
        // from the nikud-stripped words.
        var commonLetters = CommonLetters(
            HebrewWordMetrics.PhoneticKey(original),
            HebrewWordMetrics.PhoneticKey(corrected));
        var shorter = Math.Min(oldBase.Length, newBase.Length);
        // Both bounds must hold. Example: a shorter word of 5 letters needs 3 shared letters (0.6
        // × 5 = 3); with 4 letters the 2.4 bound is overruled by the minimum of 3.
        if (commonLetters < 3 || commonLetters < 0.6 * shorter)
            return false;

        // Stemming removes at most one ending from each side before the letters are compared
        // again.
        var oldStem = Stem(original);
        var newStem = Stem(corrected);
        // The same 0.6 share is asked of the stems, so words that only matched through a shared
        // ending fail here.
        return CommonLetters(oldStem, newStem) >= 0.6 * Math.Min(oldStem.Length, newStem.Length);
    }

    /// <summary>The ending Hebrew puts on a word without changing what kind of word it is.</summary>
    private static readonly string[] InflectionEndings = new[] { "תי", "תם", "תן", "נו", "ים", "ות" }
        .Select(HebrewWordMetrics.PhoneticKey)
        .ToArray();

    /// <summary>
    /// Works on the phonetic key, matching InflectionEndings, which were converted to keys in the
    /// same way.
    /// </summary>
    private static string Stem(string word)
    {
        var key = HebrewWordMetrics.PhoneticKey(word);

        // A word has to keep most of what it says for an ending to be the
        // one taken off, so "אות" is not cut for ending in "ות".
        var ending = InflectionEndings.FirstOrDefault(e => key.Length - e.Length >= 2 && key.EndsWith(e, StringComparison.Ordinal));
        // The first ending in list order that fits is removed, and only one ending is ever
        // removed. Example: a four-letter key ending in "ים" keeps two letters, so it is cut; a
        // three-letter one would keep one letter and is left whole.
        return ending is null ? key : key[..^ending.Length];
    }

    /// <summary>How many letters two spellings share, in order.</summary>
    private static int CommonLetters(string a, string b)
    {
        // An empty side shares nothing; this also keeps the arrays below from being read at an
        // empty index.
        if (a.Length == 0 || b.Length == 0)
            return 0;

        // This is a longest-common-subsequence count that keeps only two rows, sized by b, instead
        // of a full table.
        var previous = new int[b.Length + 1];
        var current = new int[b.Length + 1];
        foreach (var letter in a)
        {
            // Column 0 stands for an empty prefix of b, which always shares zero letters.
            current[0] = 0;
            for (var j = 0; j < b.Length; j++)
                current[j + 1] = letter == b[j]
                    ? previous[j] + 1
                    : Math.Max(previous[j + 1], current[j]);
            (previous, current) = (current, previous);
        }

        // After the final swap, previous holds the last completed row, so its last cell is the
        // answer. Example: "abc" and "acb" share 2 letters.
        return previous[b.Length];
    }

    /// <summary>
    /// Words whose meaning depends on which ones there are.
    ///
    /// Unlike grammar words, which say how a thought is put together, these
    /// say what the thought is about: a negation, which count it is, how much
    /// of something there was. Moving one of them changes the answer without
    /// changing anything around it, which is exactly what
    /// <see cref="ProofreadWarning.DifferentWord"/> is for.
    /// </summary>
    public static readonly IReadOnlySet<string> MeaningWords = new HashSet<string>(StringComparer.Ordinal)
    {
        // negation and other short meaning words
        "לא", "אל", "אין", "לו", "לה", "לי", "מי", "כן", "אף",
        "ולא", "שלא", "ושלא", "כשלא", "ואל", "ואין", "שאין", "ושאין", "כשאין",

        // units
        "פעמיים", "יומיים", "שבועיים", "חודשיים", "שנתיים", "שעתיים", "אלפיים",

        // numbers
        "אחד", "אחת", "שניים", "שתיים", "שני", "שתי",
        "שלוש", "שלושה", "ארבע", "ארבעה", "חמש", "חמישה",
        "שש", "שישה", "שבע", "שבעה", "שמונה", "תשע", "תשעה",
        "עשר", "עשרה", "עשרים", "שלושים", "ארבעים", "חמישים",
        "שישים", "שבעים", "שמונים", "תשעים", "מאה", "מאתיים", "אלף", "אלפים", "מיליון",
    };

    /// <summary>
    /// The value a numeral word stands for, so that "שתיים" and "שני" compare
    /// equal but replacing one with a different number is caught.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> NumberValue =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["אחד"] = "1", ["אחת"] = "1",
            ["שניים"] = "2", ["שתיים"] = "2", ["שני"] = "2", ["שתי"] = "2",
            ["שלוש"] = "3", ["שלושה"] = "3",
            ["ארבע"] = "4", ["ארבעה"] = "4",
            ["חמש"] = "5", ["חמישה"] = "5",
            ["שש"] = "6", ["שישה"] = "6",
            ["שבע"] = "7", ["שבעה"] = "7",
            ["שמונה"] = "8",
            ["תשע"] = "9", ["תשעה"] = "9",
            ["עשר"] = "10", ["עשרה"] = "10",
        };

    /// <summary>
    /// Whether a short change only touches grammar.
    ///
    /// The change may not move a meaning word, change the person of the
    /// sentence or bring in an unknown word. Dropping a word that repeats the
    /// word next to it passes; otherwise, once the grammar words are set
    /// aside, every word left has to stay the same word in another form.
    /// </summary>
    private static bool IsGrammarFix(
        IReadOnlyList<ProofreadToken> before,
        IReadOnlyList<ProofreadToken> after,
        IReadOnlySet<string> neighbours,
        Func<string, bool>? isKnownWord)
    {
        // A switch this large covers a whole clause rather than one mistake.
        if (before.Count > MaxGrammarWords || after.Count > MaxGrammarWords)
            return false;

        // Classify never sends two empty sides here, but such a change would not count as grammar.
        if (before.Count == 0 && after.Count == 0)
            return false;

        // Meaning words and persons are checked first, so the shortcuts below cannot accept a
        // negation or a change of person.
        if (TouchesMeaningWord(before, after) || !KeepsItsPersons(before, after))
            return false;

        // The same dictionary test Classify applies, needed here because Classify calls this
        // function before that test for pure insertions and deletions.
        if (isKnownWord != null && after.Any(t => !isKnownWord(HebrewWordMetrics.StripNikud(t.Text))))
            return false;

        // A single removed word that repeats the word right next to it.
        if (after.Count == 0 && before.Count == 1 && neighbours.Contains(before[0].Key))
            return true;

        // What is left once the grammar words are gone is the word itself -
        // or nothing at all.
        var oldCore = before.Select(t => t.Key).Where(k => !IsGrammarWord(k)).ToList();
        var newCore = after.Select(t => t.Key).Where(k => !IsGrammarWord(k)).ToList();

        // When both sides are only grammar words and equal in number, they are compared one by one
        // as whole words, so a one-for-one switch must be a form of the same word, such as a
        // gender pair.
        if (oldCore.Count == 0 && newCore.Count == 0 && before.Count == after.Count)
        {
            oldCore = before.Select(t => t.Key).ToList();
            newCore = after.Select(t => t.Key).ToList();
        }

        // Reached only when the counts differ and every word is a grammar word: adding or dropping
        // grammar words passes.
        if (oldCore.Count == 0 && newCore.Count == 0)
            return true;

        // Core words must pair up one for one; otherwise a meaning-bearing word was added or lost.
        if (oldCore.Count != newCore.Count)
            return false;

        // A pair may only switch while it stays one and the same word: same
        // letters, different person, gender or conjugation.
        return oldCore.Zip(newCore).All(pair => IsSameWordInAnotherForm(pair.First, pair.Second));
    }

    /// <summary>
    /// Whether a change adds, removes or replaces a meaning word
    /// (<see cref="MeaningWords"/>), with numbers compared by their value.
    /// </summary>
    private static bool TouchesMeaningWord(IReadOnlyList<ProofreadToken> before, IReadOnlyList<ProofreadToken> after)
    {
        // Keys are matched as written, which is why MeaningWords lists prefixed forms such as
        // "ולא" explicitly. Numbers from one to ten map to their value; all other meaning words
        // stand for themselves.
        List<string> Meaning(IReadOnlyList<ProofreadToken> tokens) => tokens
            .Select(t => t.Key).Where(MeaningWords.Contains)
            // "שתיים" and "שני" are the same number.
            .Select(key => NumberValue.TryGetValue(key, out var value) ? value : key)
            .Order(StringComparer.Ordinal).ToList();

        // The lists are sorted before they are compared, so a change that only reorders meaning
        // words within one step is not caught here.
        return !Meaning(before).SequenceEqual(Meaning(after));
    }

    // ------------------------------------------------------------------
    // Aligning the two texts
    // ------------------------------------------------------------------

    /// <summary>
    /// Walks the longest common subsequence of the two token lists, exactly
    /// like a diff: equal tokens advance both cursors, everything between
    /// them is one change.
    /// </summary>
    internal static List<Step> Align(IReadOnlyList<ProofreadToken> a, IReadOnlyList<ProofreadToken> b)
    {
        var n = a.Count;
        var m = b.Count;
        // lcs[i, j] is the longest common subsequence of a[i..] and b[j..], filled from the end;
        // the table needs (n+1)(m+1) ints.
        var lcs = new int[n + 1, m + 1];
        for (var i = n - 1; i >= 0; i--)
            for (var j = m - 1; j >= 0; j--)
                lcs[i, j] = a[i].Key == b[j].Key
                    ? lcs[i + 1, j + 1] + 1
                    : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);

        var steps = new List<Step>();
        (int Original, int Corrected)? changeStart = null;
        // x walks the original tokens and y walks the corrected ones; changeStart marks where the
        // current run of differences began.
        int x = 0, y = 0;

        void CloseChange()
        {
            // A change is emitted only if it consumed at least one token on either side.
            if (changeStart is { } start && (start.Original < x || start.Corrected < y))
                steps.Add(new Step(false, start.Original, x, start.Corrected, y));
            changeStart = null;
        }

        while (x < n || y < m)
        {
            // Matching keys at both cursors are always taken at once, and each becomes its own
            // one-token equal step.
            if (x < n && y < m && a[x].Key == b[y].Key)
            {
                CloseChange();
                steps.Add(new Step(true, x, x + 1, y, y + 1));
                x++;
                y++;
                continue;
            }

            // Keeps the first mismatch position until the next equal step or the end of the walk
            // closes the change.
            changeStart ??= (x, y);
            // On a tie, a corrected token is consumed before an original one. Example: A B C
            // against A X C gives one change covering B and X, between equal steps for A and C.
            if (y < m && (x == n || lcs[x, y + 1] >= lcs[x + 1, y]))
                y++;
            else
                x++;
        }

        // Closes a change that runs to the end of either list.
        CloseChange();
        return steps;
    }

    /// <summary>
    /// A contiguous token range matched between the original text and its
    /// aligned correction. <paramref name="IsEqual"/> means the two ranges
    /// are token-for-token identical.
    /// </summary>
    internal readonly record struct Step(
        bool IsEqual,
        int OriginalStart,
        int OriginalEnd,
        int CorrectedStart,
        int CorrectedEnd);

    // ------------------------------------------------------------------
    // The segment list handed back to the page
    // ------------------------------------------------------------------

    /// <summary>
    /// Accumulates the review: for each alignment step, whatever text lay
    /// between the previous step and this one - punctuation and the raw text
    /// between tokens - is copied through exactly as the user wrote it
    /// (<see cref="EmitText"/>), then each change emits a ProofreadChange.
    ///
    /// Being exact is the whole point: the page re-emits these texts
    /// byte-for-byte when nothing is applied, which is what lets it show the
    /// original with its own per-word markup.
    /// </summary>
    private sealed class SegmentBuilder
    {
        private readonly string _original;
        private readonly string _corrected;
        private readonly IReadOnlyList<ProofreadToken> _source;
        private readonly IReadOnlyList<ProofreadToken> _answer;
        private readonly List<ProofreadSegment> _segments = [];
        /// <summary>
        /// Where the last token ends, or the whole length when there are no tokens; Finish copies
        /// everything after it.
        /// </summary>
        private readonly int _originalEnd;
        private readonly int _correctedEnd;
        /// <summary>
        /// The cursors mark how far each string has been consumed. The original cursor decides
        /// which raw text is copied next.
        /// </summary>
        private int _originalCursor;
        private int _correctedCursor;
        /// <summary>
        /// Tells AppendEqual whether the gap before its token has already been emitted as part of a
        /// change.
        /// </summary>
        private bool _lastWasEqual;
        /// <summary>
        /// Change ids are sequential from 0 in text order.
        /// </summary>
        private int _nextId;

        public SegmentBuilder(string original, string corrected, IReadOnlyList<ProofreadToken> source, IReadOnlyList<ProofreadToken> answer)
        {
            _original = original;
            _corrected = corrected;
            _source = source;
            _answer = answer;
            _originalEnd = source.Count > 0 ? source[^1].End : original.Length;
            _correctedEnd = answer.Count > 0 ? answer[^1].End : corrected.Length;
            // With no tokens, the cursor starts at the end, so the whole original is emitted as
            // plain text right here.
            _originalCursor = source.Count > 0 ? source[0].Start : original.Length;
            _correctedCursor = answer.Count > 0 ? answer[0].Start : corrected.Length;

            // Whatever comes before the first token is copied through as is.
            EmitText(original[.._originalCursor]);
        }

        public void AppendEqual(int o, int c)
        {
            // After a change, the cursor already sits at this token's start, because the change
            // took in the gap; emitting the gap again would duplicate it.
            if (_lastWasEqual)
                EmitText(_original[_originalCursor.._source[o].Start]);
            // The original token's text is used even though only the keys were matched, so the
            // output always reproduces the original's wording.
            EmitText(_source[o].Text);
            _originalCursor = _source[o].End;
            // The corrected cursor is advanced but the corrected gap is never emitted, so spacing
            // between equal tokens follows the original.
            _correctedCursor = _answer[c].End;
            _lastWasEqual = true;
        }

        public void AppendChange(Step step, ProofreadChangeKind kind, ProofreadFlagReason? flag)
        {
            // A change extends to the start of the next token, so it takes in the gaps around its
            // tokens; at the end of the list it stops at the last token's end.
            var oldEnd = step.OriginalEnd < _source.Count ? _source[step.OriginalEnd].Start : _originalEnd;
            var newEnd = step.CorrectedEnd < _answer.Count ? _answer[step.CorrectedEnd].Start : _correctedEnd;
            // Math.Max keeps the range from running backwards.
            var oldText = _original[_originalCursor..Math.Max(_originalCursor, oldEnd)];
            var newText = _corrected[_correctedCursor..Math.Max(_correctedCursor, newEnd)];

            // Leading whitespace shared by both sides is never part of a
            // change: it stays in the flow instead of being underlined.
            var leadingSpace = 0;
            while (leadingSpace < oldText.Length && leadingSpace < newText.Length &&
                   oldText[leadingSpace] == newText[leadingSpace] && char.IsWhiteSpace(oldText[leadingSpace]))
                leadingSpace++;

            // Trailing whitespace shared by both sides is never part of a
            // change either; it is still emitted below, so nothing the user
            // typed is lost.
            var trailingSpace = 0;
            while (trailingSpace < oldText.Length - leadingSpace &&
                   trailingSpace < newText.Length - leadingSpace &&
                   oldText[^(trailingSpace + 1)] == newText[^(trailingSpace + 1)] &&
                   char.IsWhiteSpace(oldText[^(trailingSpace + 1)]))
                trailingSpace++;

            // Example: old " foo " and new " bar " give leadingSpace 1 and trailingSpace 1, so the
            // spaces stay plain and the change reads "foo" → "bar". Whitespace that differs
            // between the sides stays inside the change.
            EmitText(oldText[..leadingSpace]);
            // The trailing loop is bounded by what leading left, so the two trims never overlap
            // and the ranges stay valid.
            _segments.Add(ProofreadSegment.Of(new ProofreadChange(
                _nextId++,
                oldText[leadingSpace..^trailingSpace],
                newText[leadingSpace..^trailingSpace],
                kind,
                flag)));
            // With trailingSpace 0, ^0.. is empty, so nothing extra is emitted.
            EmitText(oldText[^trailingSpace..]);

            // The cursors now sit at the start of the next token, which AppendEqual relies on.
            _originalCursor = Math.Max(_originalCursor, oldEnd);
            _correctedCursor = Math.Max(_correctedCursor, newEnd);
            _lastWasEqual = false;
        }

        /// <summary>Emits the text from the end of the last token to the end of the original.</summary>
        public List<ProofreadSegment> Finish()
        {
            // Text after the last token, including any trailing whitespace, is kept as is.
            EmitText(_original[_originalEnd..]);
            return _segments;
        }

        /// <summary>
        /// Skips empty text, so segments with empty text are never added.
        /// </summary>
        private void EmitText(string text)
        {
            if (text.Length == 0)
                return;
            // When the last segment exposes Text, the two are merged into one Plain segment, so
            // consecutive plain pieces never form separate segments.
            if (_segments.Count > 0 && _segments[^1].Text is { } previous)
                _segments[^1] = ProofreadSegment.Plain(previous + text);
            else
                _segments.Add(ProofreadSegment.Plain(text));
        }
    }
}
