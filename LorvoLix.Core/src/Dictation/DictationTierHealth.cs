/*
 * Remembers how far the dictation tier has been stepped down on this machine. A model that will
 * not open is one step down at once; a tier whose text keeps coming late is one step down after
 * SlowInARow late utterances in a row, late meaning a wait after the key's release beyond what the
 * speed check allows for that much speech plus a margin. The count is kept as JSON under a
 * fingerprint of the hardware and app version, and a file written under another fingerprint, or
 * one that cannot be read, loads as no demotions.
 */
using System.Text.Json;

namespace LorvoLix.Core.Dictation;

/// <summary>The dictation tier's demotions on this machine.</summary>
public sealed class DictationTierHealth
{
    /// <summary>Late utterances in a row that step the tier down.</summary>
    public const int SlowInARow = 3;

    /// <summary>The wait always allowed after the key's release, on top of the speech's share.</summary>
    public static readonly TimeSpan WaitMargin = TimeSpan.FromSeconds(1.5);

    private int _slow;

    /// <summary>How many rungs the tier ladder is stepped down.</summary>
    public int Demotions { get; private set; }

    /// <summary>Steps the tier one rung down.</summary>
    public void Demote()
    {
        Demotions++;
        _slow = 0;
    }

    /// <summary>
    /// Notes one utterance: <paramref name="waitSeconds"/> from release to text for
    /// <paramref name="speechSeconds"/> of speech on <paramref name="tier"/>. True when this makes
    /// the tier step down, which the caller then saves. The light model, the ladder's last rung,
    /// is never stepped down.
    /// </summary>
    public bool Report(double waitSeconds, double speechSeconds, DictationTier tier)
    {
        if (tier == DictationTier.Zipformer) return false;
        var allowed = speechSeconds * DictationSpeedCheck.MaxRealTime * 2 + WaitMargin.TotalSeconds;
        if (waitSeconds <= allowed)
        {
            _slow = 0;
            return false;
        }
        if (++_slow < SlowInARow) return false;
        Demote();
        return true;
    }

    /// <summary>The health kept at <paramref name="path"/> for this fingerprint; none on file is no demotions.</summary>
    public static DictationTierHealth Load(string path, string fingerprint)
    {
        try
        {
            if (!File.Exists(path)) return new DictationTierHealth();
            var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(path));
            return saved is not null && saved.Fingerprint == fingerprint
                ? new DictationTierHealth { Demotions = Math.Max(0, saved.Demotions) }
                : new DictationTierHealth();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return new DictationTierHealth();
        }
    }

    /// <summary>Keeps the demotions under the fingerprint; a failed write is left to the next save.</summary>
    public void Save(string path, string fingerprint)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(new Saved(fingerprint, Demotions)));
            File.Move(tmp, path, true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private sealed record Saved(string Fingerprint, int Demotions);
}
