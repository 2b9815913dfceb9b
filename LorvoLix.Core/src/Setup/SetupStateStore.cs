/*
 * Keeps the setup tour's record in a small JSON file and holds it in memory as an immutable
 * SetupState. The constructor loads it once. It then quietly completes the tour for an
 * installation that is already configured. Every change builds a new state with a `with`
 * expression and goes through Write, which updates State first and then saves the file. The resume
 * step is stored as the wire name from SetupSteps, so a name that is no longer recognized reads
 * back as no resume step. A read or write failure never throws; a missing or broken file behaves
 * like a fresh profile.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorvoLix.Core.Setup;

/// <summary>
/// The setup tour's own record: whether the tour has been completed, whether
/// it has ever been started, whether it narrates, and where it should resume
/// after an interruption.
/// </summary>
public sealed class SetupStateStore
{
    /// <summary>
    /// The stamp left when an installation that was already configured is
    /// completed quietly, distinct from every concrete tour version.
    /// </summary>
    public const string PreexistingInstallVersion = "pre-setup";

    /// <summary>
    /// Target file for every read and write; fixed for the store's lifetime.
    /// </summary>
    private readonly string _path;

    public SetupStateStore(string? path = null, Func<bool>? isPreconfigured = null)
    {
        _path = path ?? DefaultPath();
        // Read never throws, so a first run and a corrupt file both start from the same default
        // state.
        State = Read();
        // A profile that has no setup record yet but is already configured
        // is completed quietly; a tour already underway keeps its resume step.
        if (State is { HasCompleted: false, HasStarted: false }
            && isPreconfigured is not null && isPreconfigured())
        {
            // Persisted at once, so the next launch reads a completed record instead of repeating
            // this check.
            Write(State with
            {
                CompletedVersion = PreexistingInstallVersion,
                ResumeStep = null,
            });
        }
    }

    public SetupState State { get; private set; }

    /// <summary>
    /// Whether the setup opens by itself at launch: it has never been completed here, or a run of
    /// it stopped part-way and left its step to resume at.
    /// </summary>
    public bool ShouldRunAtLaunch => !State.HasCompleted || State.ResumeStep is not null;

    public void MarkStarted()
    {
        // Skips the disk write when nothing would change.
        if (State.HasStarted) return;
        Write(State with { HasStarted = true });
    }

    public void MarkCompleted(string version)
    {
        // Clearing the resume step keeps a later launch from reopening a finished tour in the
        // middle.
        Write(State with { CompletedVersion = version, ResumeStep = null });
    }

    public void SetResumeStep(SetupStep? step)
    {
        Write(State with { ResumeStep = step });
    }

    /// <summary>The welcome step's narration toggle.</summary>
    public void SetNarrates(bool narrates)
    {
        if (State.Narrates == narrates) return;
        Write(State with { Narrates = narrates });
    }

    public static string DefaultPath()
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LorvoLix", "setup.json");

    /// <summary>
    /// Whether an installation already left configuration behind: the
    /// settings file or the legacy config.
    /// </summary>
    public static bool LooksConfigured(string settingsPath, string? legacyPath)
        => File.Exists(settingsPath)
           || (legacyPath is not null && File.Exists(legacyPath));

    private SetupState Read()
    {
        try
        {
            // Default state: nothing completed, no resume step, never started, narration on.
            if (!File.Exists(_path)) return new SetupState(null, null, false, true);
            var stored = JsonSerializer.Deserialize<StoredState>(File.ReadAllText(_path), Options);
            if (stored is null) return new SetupState(null, null, false, true);
            // Narration is stored inverted, so a record missing that field reads as narrating.
            // Named turns an unknown step name into null.
            return new SetupState(stored.CompletedVersion,
                SetupSteps.Named(stored.ResumeStep), stored.HasStarted, !stored.NarrationOff);
        }
        catch
        {
            return new SetupState(null, null, false, true);
        }
    }

    private void Write(SetupState state)
    {
        // Assigned before the try, so the session sees the change even if the file cannot be
        // saved.
        State = state;
        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
            var stored = new StoredState
            {
                CompletedVersion = state.CompletedVersion,
                ResumeStep = state.ResumeStep.HasValue ? SetupSteps.WireName(state.ResumeStep.Value) : null,
                HasStarted = state.HasStarted,
                NarrationOff = !state.Narrates,
            };
            // The file is written beside the target and then moved over it, so an interrupted
            // write leaves the previous setup.json in place rather than a truncated one.
            var tempPath = _path + ".tmp";
            File.WriteAllText(tempPath, JsonSerializer.Serialize(stored, Options));
            File.Move(tempPath, _path, overwrite: true);
        }
        catch
        {
            // In-memory State stays authoritative for the session.
        }
    }

    /// <summary>
    /// With WhenWritingNull, a null completed version or resume step is left out of the file and
    /// reads back as null.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Plain strings for the step names rather than the enum itself:
    /// an old value must keep deserializing after steps are added.</summary>
    private sealed class StoredState
    {
        public string? CompletedVersion { get; set; }
        public string? ResumeStep { get; set; }
        public bool HasStarted { get; set; }
        /// <summary>
        /// Stored as the inverse of Narrates, so the default false means narration is on.
        /// </summary>
        public bool NarrationOff { get; set; }
    }
}
