/*
 * Loads voice style tensors from JSON, records which voice ids are cleared, and reads NumPy .npy
 * arrays, either alone or from .npz zip archives. A voice file yields style_ttl of shape [1, N,
 * 256] and style_dp of [1, 8, 16]; each is flattened from nested JSON arrays and checked against
 * its declared dims. NpyReader finds header fields with regexes, then decodes little-endian
 * float32, float16 or int64 data into an NpyArray that holds either floats or longs. Malformed
 * input is reported as InvalidDataException throughout.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace LorvoLix.Core.Tts.Local.Synthesis;

/// <summary>
/// Id is the file name without extension. StyleTokens is the N from style_ttl's dims, so StyleTtl
/// holds N × 256 floats and StyleDp holds 128.
/// </summary>
internal sealed record LightBlueVoiceFile(string Id, float[] StyleTtl, int StyleTokens, float[] StyleDp)
{
    public const int TtlWidth = 256;

    public const int DpRows = 8;

    public const int DpWidth = 16;

    public static LightBlueVoiceFile Read(string path)
    {
        var id = Path.GetFileNameWithoutExtension(path);
        try
        {
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = document.RootElement;
            var (ttl, ttlDims) = Tensor(root, "style_ttl");
            var (dp, dpDims) = Tensor(root, "style_dp");

            // The list patterns check rank and fixed sizes at once. Dims [1, 3, 256] pass with
            // frameCount 3, while [3, 256] or [1, 0, 256] fail.
            if (ttlDims is not [1, var frameCount, TtlWidth] || frameCount <= 0)
                throw new InvalidDataException($"{id}: style_ttl must be [1, N, {TtlWidth}].");
            if (dpDims is not [1, DpRows, DpWidth])
                throw new InvalidDataException($"{id}: style_dp must be [1, {DpRows}, {DpWidth}].");

            return new LightBlueVoiceFile(id, ttl, frameCount, dp);
        }
        catch (Exception ex) when (ex is JsonException or FormatException or InvalidOperationException
                                       or KeyNotFoundException)
        {
            // A missing key makes GetProperty throw KeyNotFoundException, and wrong value kinds
            // throw FormatException or InvalidOperationException. All of them become
            // InvalidDataException tagged with the voice id, while the shape errors above pass
            // through unchanged.
            throw new InvalidDataException($"{id}: not a LightBlue voice file.", ex);
        }
    }

    private static (float[] Values, int[] Dims) Tensor(JsonElement root, string name)
    {
        var element = root.GetProperty(name);
        var dims = element.GetProperty("dims").EnumerateArray().Select(d => d.GetInt32()).ToArray();
        // The element count is the product of the dims, computed in long; [1, 8, 16] needs 128,
        // and empty dims give 1.
        var expected = dims.Aggregate(1L, (a, d) => a * d);

        // Capacity is capped at 1,048,576, so a huge declared size cannot force a large allocation
        // before the data is counted.
        var values = new List<float>((int)Math.Min(expected, 1 << 20));
        Flatten(element.GetProperty("data"), values);

        // Only the count is checked, not the nesting; data [[1,2],[3,4]] and [1,2,3,4] both
        // satisfy dims [2, 2].
        if (values.Count != expected)
            throw new InvalidDataException($"{name} holds {values.Count} numbers; dims [{string.Join(", ", dims)}] need {expected}.");

        return (values.ToArray(), dims);
    }

    /// <summary>
    /// Walks depth-first, so values come out in row-major order. Numbers are read as double and
    /// narrowed to float; a string or other non-number leaf makes GetDouble throw
    /// InvalidOperationException.
    /// </summary>
    private static void Flatten(JsonElement element, List<float> into)
    {
        if (element.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in element.EnumerateArray()) Flatten(child, into);
            return;
        }
        into.Add((float)element.GetDouble());
    }
}

public static class LightBlueVoiceRights
{
    public const string Attribution = "Voice styles derived from LibriTTS-R (Koizumi et al., 2023), © Google LLC, licensed under CC BY 4.0.";

    /// <summary>
    /// True when the id contains "male" but not "female", ignoring case. The second test is needed
    /// because "libri_female_1088" also contains "male".
    /// </summary>
    internal static bool GuessIsMale(string id) =>
        id.Contains("male", StringComparison.OrdinalIgnoreCase) &&
        !id.Contains("female", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Keys are ordinal, so lookups are case-sensitive.
    /// </summary>
    public static IReadOnlyDictionary<string, bool> Cleared { get; } = new Dictionary<string, bool>(StringComparer.Ordinal)
    {
        ["libri_male_6209"] = true,
        ["libri_male_8088"] = true,
        ["libri_female_6147"] = false,
        ["libri_female_1088"] = false,
    };
}

/// <summary>
/// Carries a Reason code alongside the human-readable message.
/// </summary>
public sealed class LocalVoiceUnavailableException : Exception
{
    public LocalVoiceUnavailableException(string reason, string message, Exception? inner = null)
        : base(message, inner) => Reason = reason;

    public string Reason { get; }
}

/// <summary>
/// Exactly one backing array is set, chosen by the constructor used; reading the accessor for the
/// other kind throws.
/// </summary>
public sealed class NpyArray
{
    private readonly float[]? _floats;
    private readonly long[]? _longs;

    internal NpyArray(int[] shape, float[] floats)
    {
        Shape = shape;
        _floats = floats;
    }

    internal NpyArray(int[] shape, long[] longs)
    {
        Shape = shape;
        _longs = longs;
    }

    public IReadOnlyList<int> Shape { get; }

    /// <summary>
    /// The element count of whichever array is set.
    /// </summary>
    public int Length => _floats?.Length ?? _longs!.Length;

    public float[] Floats => _floats ?? throw new InvalidDataException("The array holds integers, not floats.");

    public long[] Int64s => _longs ?? throw new InvalidDataException("The array holds floats, not integers.");
}

public static partial class NpyReader
{
    private static ReadOnlySpan<byte> Magic => new byte[] { 0x93, (byte)'N', (byte)'U', (byte)'M', (byte)'P', (byte)'Y' };

    public static IReadOnlyDictionary<string, NpyArray> ReadNpz(string path)
    {
        using var stream = File.OpenRead(path);
        return ReadNpz(stream);
    }

    /// <summary>
    /// Leaves the caller's stream open. Only entries ending in .npy are read, each keyed by its
    /// name without the suffix, so "style.npy" becomes "style"; a later entry with the same key
    /// replaces an earlier one.
    /// </summary>
    public static IReadOnlyDictionary<string, NpyArray> ReadNpz(Stream stream)
    {
        var arrays = new Dictionary<string, NpyArray>(StringComparer.Ordinal);

        ZipArchive archive;
        try
        {
            // ZipArchive throws InvalidDataException on non-zip input, which is rethrown with a
            // clearer message.
            archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        }
        catch (InvalidDataException ex)
        {
            throw new InvalidDataException("Not an .npz (zip) file.", ex);
        }

        using (archive)
        {
            foreach (var entry in archive.Entries)
            {
                if (!entry.FullName.EndsWith(".npy", StringComparison.Ordinal)) continue;
                using var entryStream = entry.Open();
                using var memory = new MemoryStream();
                // Each entry is fully buffered because ReadNpy needs the whole file as one span.
                entryStream.CopyTo(memory);
                arrays[entry.FullName[..^".npy".Length]] = ReadNpy(memory.ToArray());
            }
        }

        return arrays;
    }

    public static NpyArray ReadNpy(ReadOnlySpan<byte> bytes)
    {
        // Ten bytes is the smallest version-1 preamble: six magic bytes, two version bytes and a
        // two-byte header length.
        if (bytes.Length < 10 || !bytes[..6].SequenceEqual(Magic))
            throw new InvalidDataException("Not an .npy file (bad magic).");

        var version = bytes[6];
        int headerLength;
        int offset;
        switch (version)
        {
            case 1:
                // Version 1 stores the header length as 16 bits at byte 8; versions 2 and 3 use 32
                // bits, so the header starts at byte 12.
                headerLength = BinaryPrimitives.ReadUInt16LittleEndian(bytes[8..]);
                offset = 10;
                break;
            case 2 or 3:
                if (bytes.Length < 12) throw new InvalidDataException("Truncated .npy header.");
                headerLength = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(bytes[8..]));
                offset = 12;
                break;
            default:
                throw new InvalidDataException($"Unsupported .npy version {version}.");
        }

        // With version 1 and a header length of 118, the data starts at byte 128.
        if (offset + headerLength > bytes.Length) throw new InvalidDataException("Truncated .npy header.");
        var header = Encoding.UTF8.GetString(bytes.Slice(offset, headerLength));
        var data = bytes[(offset + headerLength)..];

        // The captured dtype, such as '<f4', must match a case below exactly, little-endian prefix
        // included.
        var dtype = Field(DescrPattern(), header, "descr");
        // Only C (row-major) order is accepted.
        if (Field(FortranPattern(), header, "fortran_order") != "False")
            throw new InvalidDataException("Fortran-order arrays are not supported.");

        var shape = ParseShape(Field(ShapePattern(), header, "shape"));
        long count = 1;
        // The checked multiply throws on overflow; an empty shape () gives count 1, a scalar.
        foreach (var dim in shape) count = checked(count * dim);

        return dtype switch
        {
            "<f4" => new NpyArray(shape, ReadFloat32(data, count)),
            "<f2" => new NpyArray(shape, ReadFloat16(data, count)),
            "<i8" => new NpyArray(shape, ReadInt64(data, count)),
            _ => throw new InvalidDataException($"Unsupported .npy dtype '{dtype}'."),
        };
    }

    /// <summary>
    /// Returns the first capture group; a missing field becomes InvalidDataException that names the
    /// field.
    /// </summary>
    private static string Field(Regex pattern, string header, string name)
    {
        var match = pattern.Match(header);
        if (!match.Success) throw new InvalidDataException($"The .npy header has no '{name}'.");
        return match.Groups[1].Value;
    }

    private static int[] ParseShape(string inner)
    {
        // Empty parts are dropped, so "3," (a one-element tuple) gives [3] and "" gives [].
        var parts = inner.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        var shape = new int[parts.Length];
        for (var i = 0; i < parts.Length; i++)
            if (!int.TryParse(parts[i].TrimEnd('L'), NumberStyles.None, CultureInfo.InvariantCulture, out shape[i]))
                throw new InvalidDataException($"Bad .npy shape '({inner})'.");
        return shape;
    }

    private static void CheckLength(ReadOnlySpan<byte> data, long count, int width)
    {
        // The byte count must match exactly, so trailing bytes fail as well as missing ones; shape
        // (2, 3) as float32 needs 24 bytes.
        if (data.Length != count * width)
            throw new InvalidDataException($"The .npy data holds {data.Length} bytes; its shape needs {count * width}.");
    }

    private static float[] ReadFloat32(ReadOnlySpan<byte> data, long count)
    {
        CheckLength(data, count, 4);
        var values = new float[count];
        // Element i is read at byte offset i × 4 of the data span.
        for (var i = 0; i < values.Length; i++) values[i] = BinaryPrimitives.ReadSingleLittleEndian(data[(i * 4)..]);
        return values;
    }

    private static float[] ReadFloat16(ReadOnlySpan<byte> data, long count)
    {
        CheckLength(data, count, 2);
        var values = new float[count];
        for (var i = 0; i < values.Length; i++)
            values[i] = (float)BinaryPrimitives.ReadHalfLittleEndian(data[(i * 2)..]);
        return values;
    }

    private static long[] ReadInt64(ReadOnlySpan<byte> data, long count)
    {
        CheckLength(data, count, 8);
        var values = new long[count];
        for (var i = 0; i < values.Length; i++) values[i] = BinaryPrimitives.ReadInt64LittleEndian(data[(i * 8)..]);
        return values;
    }

    [GeneratedRegex("'descr'\\s*:\\s*'([^']*)'")]
    private static partial Regex DescrPattern();

    [GeneratedRegex("'fortran_order'\\s*:\\s*(True|False)")]
    private static partial Regex FortranPattern();

    /// <summary>
    /// Captures everything between the parentheses of the shape tuple.
    /// </summary>
    [GeneratedRegex("'shape'\\s*:\\s*\\(([^)]*)\\)")]
    private static partial Regex ShapePattern();
}
