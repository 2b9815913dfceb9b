/*
 * Keeps the learner's tour record in a small JSON file. TourState is the immutable snapshot.
 * TourStateStore loads it once when it is built, and each Mark or Set method makes a new snapshot
 * with a with-expression and writes the whole file again. The cached State always holds the last
 * request, even when saving fails, and any problem while reading yields the default state.
 * TourProgress is not part of the saved file; whoever feeds events to TourSteps.Absorb carries it
 * from call to call.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorvoLix.Core.Tour;

/// <summary>What the learner has done with the tour, and where a lesson resumes.</summary>
public sealed record TourState(
    bool HasCompleted = false,
    bool HasDeclined = false,
    bool HasStarted = false,
    bool Narrates = true,
    /// <summary>Set while a lesson is open: which step the next start opens. Cleared when the tour ends.</summary>
    TourStep? ResumeStep = null)
{
    /// <summary>The app offers the tour unasked only when the learner has never started, finished or declined it.</summary>
    public bool ShouldOffer => !HasCompleted && !HasDeclined && !HasStarted;
}

/// <summary>The moments a step needs more than one of, gathered while the learner works on it.</summary>
public readonly record struct TourProgress(bool SawPause = false, bool SawProofreadCard = false);

/// <summary>Reads and writes the tour's own state next to the other settings, and never fails: a file that cannot be read is a first launch.</summary>
public sealed class TourStateStore
{
    private readonly string _path;

    /// <summary>A test may pass its own path; the app takes the default.</summary>
    public TourStateStore(string? path = null)
    {
        // A null path picks the per-user application-data location. The file is read only here, so
        // this instance never sees later changes made on disk.
        _path = path ?? DefaultPath();
        State = Read();
    }

    public TourState State { get; private set; }

    /// <summary>
    /// Finishing also clears ResumeStep, so a later start does not reopen a lesson.
    /// </summary>
    public void MarkCompleted() => Write(State with { HasCompleted = true, ResumeStep = null });

    public void MarkStarted()
    {
        // Once started, a second call writes nothing, because the file would not change.
        if (State.HasStarted)
        {
            return;
        }

        Write(State with { HasStarted = true });
    }

    public void MarkDeclined() => Write(State with { HasDeclined = true });

    public void SetNarrates(bool narrates) => Write(State with { Narrates = narrates });

    /// <summary>Where the next lesson opens. Written for its own sake: the learner may close the window at any moment.</summary>
    public void SetResumeStep(TourStep? step)
    {
        // Skips the write when the step is unchanged, including null to null.
        if (State.ResumeStep == step)
        {
            return;
        }

        Write(State with { ResumeStep = step });
    }

    public static string DefaultPath()
        => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "LorvoLix",
            "tour.json");

    private TourState Read()
    {
        try
        {
            // With no file yet, every flag is false and narration is on.
            if (!File.Exists(_path))
            {
                return new TourState();
            }

            var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllText(_path), Options);
            // Deserialize returns null for a file that holds the JSON literal null. An unknown or
            // absent resume name becomes null through Named.
            return stored is null
                ? new TourState()
                : new TourState(stored.Completed, stored.Declined, stored.Started, !stored.NarrationOff, TourSteps.Named(stored.ResumeStep));
        }
        catch
        {
            // A damaged file is not the learner's problem, and not the app's either.
            return new TourState();
        }
    }

    /// <summary>Replaces the file whole, so nothing is ever left half written.</summary>
    private void Write(TourState state)
    {
        // State is set before any disk work, so the in-memory state changes even when saving
        // throws.
        State = state;
        try
        {
            var directory = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            var stored = new Stored
            {
                Completed = state.HasCompleted,
                Declined = state.HasDeclined,
                Started = state.HasStarted,
                NarrationOff = !state.Narrates,
                ResumeStep = state.ResumeStep is { } step ? TourSteps.WireName(step) : null,
            };
            // The move with overwrite replaces any earlier file in one step.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(stored, Options));
            File.Move(tmp, _path, overwrite: true);
        }
        catch
        {
            // A tour that cannot be remembered is still a tour.
        }
    }

    /// <summary>
    /// Because of WhenWritingNull, tourResumeStep is left out of the file while no lesson is open.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// This is the on-disk shape. Narration is stored inverted as tourNarrationOff, so a file
    /// without that key reads as false and narration stays on.
    /// </summary>
    private sealed class Stored
    {
        [JsonPropertyName("tourCompleted")] public bool Completed { get; set; }
        [JsonPropertyName("tourDeclined")] public bool Declined { get; set; }
        [JsonPropertyName("tourStarted")] public bool Started { get; set; }
        [JsonPropertyName("tourNarrationOff")] public bool NarrationOff { get; set; }
        [JsonPropertyName("tourResumeStep")] public string? ResumeStep { get; set; }
    }
}
