/*
 * Keeps one AppSettings instance in memory, loaded from a JSON file and written back after each
 * change. Construction loads the current file, or else the legacy one. It then repairs engines
 * that are no longer selectable and seeds per-engine speech rates, saving whenever anything was
 * migrated. Changes go through Mutate, which edits a clone, swaps it in, saves, then calls every
 * callback registered with Observe. File errors are swallowed: loading falls back to defaults, and
 * a failed save leaves only the in-memory settings.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorvoLix.Core.Settings;

/// <summary>Loads and saves <see cref="AppSettings"/> as JSON in the user's AppData.</summary>
public sealed class SettingsStore
{
    /// <summary>
    /// Enums are written by name and read through TolerantEnumConverterFactory, so one unknown enum
    /// value does not fail the whole file. Null properties are left out of the written JSON.
    /// </summary>
    static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        Converters = { new TolerantEnumConverterFactory() },
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    readonly string _path;
    AppSettings _settings;
    readonly string? _legacyPath;

    public SettingsStore(string? path = null) : this(path ?? DefaultPath(), null) { }

    public SettingsStore(string path, string? legacyPath)
    {
        _path = path;
        _legacyPath = legacyPath;
        // Load must run before seeding. For example, a file holding only SpeechRate gets that rate
        // copied into all three engine rates and is saved at once.
        _settings = Load();
        if (SeedEngineRates(_settings)) Save();
    }

    /// <summary>Gives each engine its own speech rate, starting from the shared one where none was saved yet.</summary>
    static bool SeedEngineRates(AppSettings settings)
    {
        var seeded = false;
        if (settings.EdgeSpeechRate is null)
        {
            settings.EdgeSpeechRate = settings.SpeechRate;
            seeded = true;
        }
        if (settings.CloudMediumSpeechRate is null)
        {
            settings.CloudMediumSpeechRate = settings.SpeechRate;
            seeded = true;
        }
        if (settings.CloudBestSpeechRate is null)
        {
            settings.CloudBestSpeechRate = settings.SpeechRate;
            seeded = true;
        }
        return seeded;
    }

    public AppSettings Settings => _settings;

    /// <summary>
    /// Applies <paramref name="change"/> to a copy, makes that copy the visible settings, saves it
    /// and notifies the observers. Everything that changes a setting goes here.
    /// </summary>
    public void Mutate(Action<AppSettings> change)
    {
        // The change runs on a clone, so if it throws, _settings remains the earlier instance and
        // nothing is saved or broadcast.
        var updated = _settings.Clone();
        change(updated);
        _settings = updated;
        Save();
        Notify();
    }

    /// <summary>Runs <paramref name="callback"/> after every change, so a surface that was already open shows it where the dialog that made it does not (a dialog that has returned cannot). Dispose to unsubscribe.</summary>
    public IDisposable Observe(Action<AppSettings> callback)
    {
        _observers.Add(callback);
        return new Unsubscribe(() => _observers.Remove(callback));
    }

    readonly List<Action<AppSettings>> _observers = new();

    /// <summary>Broadcasts the current settings to every observer.</summary>
    void Notify()
    {
        // Iterating a snapshot lets a callback dispose its own subscription, or add another,
        // without breaking the loop.
        foreach (var o in _observers.ToArray()) o(_settings);
    }

    public static string DefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "LorvoLix", "settings.json");

    public static string LegacyDefaultPath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "ZenlebexReader", "settings.json");

    AppSettings Load()
    {
        // The current file wins; the legacy file is read only when no current file exists.
        var source = File.Exists(_path) ? _path
            : _legacyPath is not null && File.Exists(_legacyPath) ? _legacyPath
            : null;
        if (source is null) return new AppSettings();
        try
        {
            var settings = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(source), Options) ?? new AppSettings();
            // A setting migrated here may still point at an engine that is no longer offered.
            // Repair in memory AND on disk, so Settings, Read and the exporter never disagree
            // about what is selected.
            var migrated = MigrateRemovedEngines(settings);
            // Load runs from the constructor before _settings is assigned, so it is set here first
            // for Save to write. Reading from the legacy path writes the settings to the current
            // path and leaves the legacy file untouched.
            if (source != _path || migrated) { _settings = settings; Save(); }
            return settings;
        }
        catch { if (source == _path) KeepCorruptCopy(_path); } // a damaged settings file must not cost the user their preferences
        // Reached after any read or parse failure. Only a damaged current file is copied aside; a
        // damaged legacy file is just ignored.
        return new AppSettings();
    }

    /// <summary>Keeps the unreadable file so it can be inspected, instead of silently overwriting it with defaults.</summary>
    static void KeepCorruptCopy(string path)
    {
        try
        {
            var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture);
            // The timestamp suffix keeps earlier copies apart; overwrite only matters for two
            // failures within the same second.
            File.Copy(path, path + ".corrupt-" + stamp, overwrite: true);
        }
        catch { /* a copy that cannot be made cannot make things worse either */ }
    }

    /// <summary>
    /// A setting may describe an engine that has been removed. Anything not selectable is
    /// replaced by the Fallback so Read, Settings and the exporter agree.
    /// </summary>
    static bool MigrateRemovedEngines(AppSettings settings)
    {
        var repaired = false;
        // Both the reading engine and the export engine are checked, and each is replaced on its
        // own by the same Fallback.
        if (!LorvoLix.Core.Tts.TtsEngineChoices.IsSelectable(settings.TtsEngine))
        {
            settings.TtsEngine = LorvoLix.Core.Tts.TtsEngineChoices.Fallback;
            repaired = true;
        }
        if (!LorvoLix.Core.Tts.TtsEngineChoices.IsSelectable(settings.ExportVoiceEngine))
        {
            settings.ExportVoiceEngine = LorvoLix.Core.Tts.TtsEngineChoices.Fallback;
            repaired = true;
        }
        return repaired;
    }

    void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            File.WriteAllText(_path, JsonSerializer.Serialize(_settings, Options));
        }
        catch { /* a settings file that cannot be written should not take the app down */ }
    }

    private sealed class Unsubscribe(Action dispose) : IDisposable
    {
        Action? _dispose = dispose;
        public void Dispose()
        {
            // Clearing _dispose makes a second Dispose do nothing, so each subscription removes
            // its callback at most once.
            _dispose?.Invoke();
            _dispose = null;
        }
    }
}
