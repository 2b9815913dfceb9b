/*
 * Loads the renikud ONNX model once and turns Hebrew text into a stressed phoneme string.
 * Phonemize has RenikudDecoder split the text into scalars, cuts them into windows that fit the
 * model, and runs each window as its own batch of one. The decoded pieces are concatenated in
 * order. The session and the label tables read from its metadata are shared by every call and stay
 * alive until Dispose.
 */
using System.Text;
using Microsoft.ML.OnnxRuntime;

namespace LorvoLix.Core.Tts.Local.Text;

/// <summary>
/// Grapheme-to-phoneme for Hebrew as renikud.onnx runs it.
///
/// The model walks the text one character at a time and guesses consonant, vowel and
/// stress for each.
///
/// The session stays loaded until Dispose.
/// </summary>
public sealed class RenikudG2P : IHebrewG2P, IDisposable
{
    public const string ModelFileName = "renikud.onnx";

    /// <summary>Renikud reads 2,048 positions including the two markers it wraps the text in.</summary>
    internal const int MaxWindowCharacters = 2046;

    private readonly InferenceSession _session;
    private readonly RenikudLabels _labels;

    /// <param name="modelsDirectory">The directory that holds renikud.onnx.</param>
    public RenikudG2P(string modelsDirectory)
    {
        var path = Path.Combine(modelsDirectory, ModelFileName);
        if (!File.Exists(path))
        {
            throw new FileNotFoundException("The Hebrew G2P model is missing.", path);
        }

        using var options = new SessionOptions
        {
            GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL,
            // One text at a time: a single inter-op thread, at most four intra-op threads.
            InterOpNumThreads = 1,
            IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount, 1, 4),
        };

        // Worker threads sleep between calls instead of spinning.
        options.AddSessionConfigEntry("session.intra_op.allow_spinning", "0");

        // Any session already created is disposed before rethrowing, so a metadata failure after a
        // successful load releases the native session; both failure paths surface as
        // InvalidDataException.
        try
        {
            _session = new InferenceSession(path, options);
            _labels = RenikudLabels.FromMetadata(_session.ModelMetadata.CustomMetadataMap);
        }
        catch (OnnxRuntimeException x)
        {
            _session?.Dispose();
            throw new InvalidDataException("ONNX Runtime could not load renikud.onnx.", x);
        }
        catch (InvalidDataException)
        {
            _session?.Dispose();
            throw;
        }
    }

    public string Phonemize(string hebrew)
    {
        var chars = RenikudDecoder.PrepareInput(hebrew);
        // Empty input, or input that was only niqqud, has no scalars left and returns "" without
        // running the model.
        if (chars.Length == 0)
        {
            return "";
        }

        var output = new StringBuilder(chars.Length * 2);
        // Each window is tokenized and decoded on its own. Because cuts fall just after a space or
        // newline, that separator is decoded with the earlier window, and a word is only split
        // when its window has no whitespace at all.
        foreach (var window in Windows(chars))
        {
            output.Append(Run(window));
        }
        return output.ToString();
    }

    private string Run(string[] chars)
    {
        var ids = RenikudDecoder.Tokenize(chars, _labels);
        var shape = new long[] { 1, ids.Length };
        var attention = new long[ids.Length];
        Array.Fill(attention, 1);

        using var inputs = OrtValue.CreateTensorValueFromMemory(ids, shape);
        using var mask = OrtValue.CreateTensorValueFromMemory(attention, shape);
        using var options = new RunOptions();

        using var results = _session.Run(
            options,
            new[] { "input_ids", "attention_mask" },
            new[] { inputs, mask },
            new[] { "consonant_logits", "vowel_logits", "stress_logits" });

        // Each output is a flattened [1, positions, classes] tensor, so its length divided by
        // positions gives the class count: a window of 3 scalars has 5 positions, so 5·C floats
        // mean C classes. The spans point into results, so decoding must finish before it is
        // disposed.
        var consonants = results[0].GetTensorDataAsSpan<float>();
        var vowels = results[1].GetTensorDataAsSpan<float>();
        var stress = results[2].GetTensorDataAsSpan<float>();

        var positions = ids.Length;
        return RenikudDecoder.Decode(
            chars, consonants, consonants.Length / positions,
            vowels, vowels.Length / positions,
            stress, stress.Length / positions, _labels);
    }

    /// <summary>
    /// Cuts the text into windows the model can read, without overlap. Each cut falls
    /// just after the last space or newline inside the window; with none there, the
    /// window is cut at its full length.
    /// </summary>
    internal static IEnumerable<string[]> Windows(string[] chars)
    {
        int start = 0;
        while (chars.Length - start > MaxWindowCharacters)
        {
            int cut = start + MaxWindowCharacters;
            // Searches backwards from cut - 1 over the whole window. Example: with 5,000 scalars
            // and the last space of the first window at index 2,000, cut becomes 2,001 and the
            // next window starts there. A boundary at start itself is ignored, so the window keeps
            // its full length instead of shrinking to one scalar.
            int boundary = Array.FindLastIndex(chars, cut - 1, MaxWindowCharacters, c => c == " " || c == "\n");
            if (boundary > start)
            {
                cut = boundary + 1;
            }

            yield return chars[start..cut];
            start = cut;
        }
        yield return chars[start..];
    }

    public void Dispose() => _session.Dispose();
}
