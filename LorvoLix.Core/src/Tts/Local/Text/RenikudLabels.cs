/*
 * Builds RenikudLabels from the model's string metadata. Each required key is looked up, the
 * JSON-valued entries are deserialised, and the two marker ids are parsed as integers. A missing
 * key or a malformed value always ends as InvalidDataException, which the RenikudG2P constructor
 * catches to dispose the session it just loaded.
 */
using System.Text.Json;

namespace LorvoLix.Core.Tts.Local.Text;

/// <summary>
/// The label tables of the renikud model, read from the custom metadata map of the ONNX
/// file: the vocabulary, the consonant and vowel tables, the marker token ids, the
/// consonants each letter allows and the optional geresh map.
/// </summary>
internal sealed record RenikudLabels(
    IReadOnlyDictionary<string, long> Vocabulary,
    IReadOnlyDictionary<int, string> Consonants,
    IReadOnlyDictionary<int, string> Vowels,
    long ClsId,
    long SepId,
    IReadOnlyDictionary<string, int[]> LetterConstraints,
    IReadOnlyDictionary<string, string> GereshMap)
{
    public static RenikudLabels FromMetadata(IReadOnlyDictionary<string, string> meta)
    {
        static string Need(IReadOnlyDictionary<string, string> meta, string key) =>
            meta.TryGetValue(key, out var value)
                ? value
                : throw new InvalidDataException($"renikud metadata has no '{key}'.");

        // JSON object keys are strings, so a table such as {"0": "b"} is read into the integer key
        // 0; a non-numeric key throws FormatException, which the catch below converts.
        static Dictionary<int, string> Numbered(string json) =>
            JsonSerializer.Deserialize<Dictionary<string, string>>(json)!
                .ToDictionary(kv => int.Parse(kv.Key), kv => kv.Value);

        try
        {
            return new RenikudLabels(
                JsonSerializer.Deserialize<Dictionary<string, long>>(Need(meta, "vocab"))!,
                Numbered(Need(meta, "consonant_vocab")),
                Numbered(Need(meta, "vowel_vocab")),
                long.Parse(Need(meta, "cls_token_id")),
                long.Parse(Need(meta, "sep_token_id")),
                JsonSerializer.Deserialize<Dictionary<string, int[]>>(Need(meta, "letter_consonant_constraints"))!,
                meta.TryGetValue("geresh_map", out var geresh)
                    ? JsonSerializer.Deserialize<Dictionary<string, string>>(geresh)!
                    : new Dictionary<string, string>());
        }
        catch (Exception x) when (x is JsonException or FormatException or OverflowException)
        {
            throw new InvalidDataException("renikud metadata is not in the expected shape.", x);
        }
    }
}
