/*
 * Holds the CMU Pronouncing Dictionary: each word, lower-cased, with its first pronunciation as
 * ARPAbet phones. Parse reads the plain text the dictionary is published as, a word and its phones
 * on each line, in the cmudict.dict layout ("word(2)" for a variant, "#" for a comment) or the
 * older upper-case one (";;;" comments). A line that is not a word followed by ARPAbet phones is
 * skipped; a file with no entry at all is refused as InvalidDataException.
 */
using System.Diagnostics.CodeAnalysis;

namespace LorvoLix.Core.Tts.Local.Text.English;

/// <summary>
/// The English pronouncing dictionary the local voice reads Latin words with.
/// </summary>
public sealed class CmuDictionary
{
    /// <summary>
    /// Keyed by the lower-case word, ordinal; a variant never replaces the first pronunciation.
    /// </summary>
    private readonly Dictionary<string, string[]> _words;

    private CmuDictionary(Dictionary<string, string[]> words) => _words = words;

    /// <summary>Reads the dictionary file the voice ships with.</summary>
    /// <exception cref="FileNotFoundException">The file is not there.</exception>
    /// <exception cref="InvalidDataException">The file holds no entry.</exception>
    public static CmuDictionary Load(string? path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var reader = File.OpenText(path);
        return Parse(reader);
    }

    /// <summary>Reads the dictionary from its text, one entry a line.</summary>
    public static CmuDictionary Parse(TextReader reader)
    {
        ArgumentNullException.ThrowIfNull(reader);
        var words = new Dictionary<string, string[]>(StringComparer.Ordinal);
        while (reader.ReadLine() is { } line)
        {
            if (line.StartsWith(";;;", StringComparison.Ordinal)) continue;
            // "d'artagnan D AH0 R T AE1 N Y AH0 N # foreign french": the comment goes first.
            var hash = line.IndexOf('#');
            var parts = (hash >= 0 ? line[..hash] : line).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 2 || !parts.Skip(1).All(IsPhone)) continue;

            // "read(2)" is a second reading of "read"; only the first is kept.
            var word = parts[0];
            var variant = word.IndexOf('(');
            if (variant > 0 && word.EndsWith(')')) word = word[..variant];
            words.TryAdd(word.ToLowerInvariant(), parts[1..]);
        }

        if (words.Count == 0)
            throw new InvalidDataException("The pronouncing dictionary holds no entry.");
        return new CmuDictionary(words);
    }

    /// <summary>The ARPAbet phones of <paramref name="word"/>, whatever its case.</summary>
    public bool TryGetPhones(string word, [NotNullWhen(true)] out IReadOnlyList<string>? phones)
    {
        if (_words.TryGetValue(word.ToLowerInvariant(), out var found))
        {
            phones = found;
            return true;
        }
        phones = null;
        return false;
    }

    /// <summary>
    /// An ARPAbet phone: a symbol the IPA table knows, and on a vowel a stress digit 0, 1 or 2.
    /// </summary>
    private static bool IsPhone(string phone)
    {
        var stress = phone[^1] is >= '0' and <= '2';
        var symbol = stress ? phone[..^1] : phone;
        return EnglishG2P.Ipa.TryGetValue(symbol, out var ipa) && stress == ipa.IsVowel;
    }
}
