/*
 * Keeps one machine's benchmark timings as a JSON record on disk and reads them back only when
 * they still apply. The pass checks are computed from the stored seconds each time they are read,
 * so the file holds only the raw times, the thread count and the card's name. Load turns any
 * missing, unreadable, mismatched or other-version file into null, which means "measure again".
 * Save replaces the file in one rename, so a reader sees either the old record or the new one.
 */
using System.IO;
using System.Text.Json;

namespace LorvoLix.Core.Dictation;

/// <summary>
/// What this machine timed on the benchmark clip, kept on file instead of guessed. The file carries
/// the model-file version, so a stale reading is a miss and not an answer.
/// </summary>
/// <param name="Version">The model-file version this reading belongs to. A stale one is a miss, not a silent answer.</param>
/// <param name="Device">Which transcriber the companion is running. A reading taken on one's no good for telling another.</param>
/// <param name="CpuSeconds">The processor's best time on the clip, across what it can run at once. Null when it failed the check.</param>
/// <param name="CpuThreads">The count that produced <see cref="CpuSeconds"/>.</param>
/// <param name="GpuSeconds">The graphics card's best time on the clip. Null when there is none or it failed.</param>
/// <param name="Gpu">The graphics card's name. <see cref="GpuPasses"/> says whether its reading counts.</param>
public sealed record DictationSpeedResult(
    int Version,
    string Device,
    double? CpuSeconds,
    int CpuThreads,
    double? GpuSeconds,
    string? Gpu)
{
    /// <summary>Whether the processor is good enough to listen as you speak.</summary>
    public bool CpuPasses => DictationSpeedCheck.Passes(CpuSeconds, false);

    /// <summary>
    /// Whether the graphics card is good enough. Without a named card there is no reading to believe.
    /// </summary>
    public bool GpuPasses => Gpu is not null && DictationSpeedCheck.Passes(GpuSeconds, true);

    /// <summary>Where the reading is kept.</summary>
    public static string DefaultPath => System.IO.Path.Combine(
        System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
        "LorvoLix", "dictation-speed.json");

    /// <summary>
    /// The reading if one is on file and belongs to this device and model files; otherwise null. A
    /// reading taken on another's transcriber, or against another generation of the files, is a miss, not a ruling.
    /// </summary>
    public static DictationSpeedResult? Load(string path, string? device)
    {
        // Every expected failure below comes back as null, so a corrupt or locked file counts as
        // no reading at all.
        try
        {
            if (!File.Exists(path)) return null;
            // A file holding the JSON literal null deserializes to null, and the check below
            // treats that as a miss too.
            var result = JsonSerializer.Deserialize<DictationSpeedResult>(File.ReadAllText(path));
            // The version is fixed at 1 here and in the checker's constructor call, so records
            // carrying any other number are ignored. The device must match by exact string
            // equality.
            return result is not null && result.Device == device
                && result.Version == 1 ? result : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Keep the ruling. Write-then-rename, so a reader never sees a half-written file and a kill
    /// mid-write leaves the previous one — or none, which is a miss and not an answer.
    /// </summary>
    /// <exception cref="IOException"/>
    /// <exception cref="UnauthorizedAccessException"/>
    public void Save(string path)
    {
        // Creates the folder on first use and does nothing when it already exists.
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        var tmp = path + ".tmp";
        // The whole record is written to a sibling file first, and only the move below makes it
        // visible under the real name.
        File.WriteAllText(tmp, JsonSerializer.Serialize(this));
        // Overwrite is allowed so a newer ruling replaces the old one in place.
        File.Move(tmp, path, true);
    }
}
