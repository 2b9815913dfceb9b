/*
 * Builds the folder and state-file paths for the local voice. Default resolves them under local
 * app data. When the override variable is set, the models folder moves there, while the state file
 * stays in the default location.
 */
namespace LorvoLix.Core.Tts.Local;

/// <summary>
/// Where the local voice model lives, by default, under the user's profile: a folder under
/// LocalApplicationData, next to the voice state file.
///
/// A dev override path (QUAVOLIO_LOCALTTS_MODELS) redirects the models folder, for a user who wants to
/// point the reader at a model they already have.
/// </summary>
public sealed record LocalVoicePaths(string ModelsDirectory, string StateFile, bool IsDevOverride)
{
    /// <summary>The voice model's folder name under the reader's Voices folder.</summary>
    public const string FolderName = "lightblue-2.5";

    /// <summary>Points the models folder elsewhere.</summary>
    public const string DevOverrideVariable = "QUAVOLIO_LOCALTTS_MODELS";

    public const string StateFileName = "local-voice-state.json";

    /// <summary>The folder holding the model files.</summary>
    public string ModelsDirectory { get; init; } = ModelsDirectory;

    public string StateFile { get; init; } = StateFile;

    /// <summary>True when QUAVOLIO_LOCALTTS_MODELS redirected the folder. That folder was prepared
    /// elsewhere — it is never downloaded and never deleted.</summary>
    public bool IsDevOverride { get; init; } = IsDevOverride;

    /// <summary>
    /// Both parameters may be replaced; left null, the real environment and the user's local app
    /// data are used.
    /// </summary>
    public static LocalVoicePaths Default(
        Func<string, string?>? environment = null, string? localAppData = null)
    {
        environment ??= Environment.GetEnvironmentVariable;
        var root = Path.Combine(
            localAppData ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LorvoLix", "Voices");
        var state = Path.Combine(root, StateFileName);

        // An unset or empty variable selects the default folder.
        var dev = environment(DevOverrideVariable);
        // The override is made absolute with GetFullPath, so a relative value resolves against the
        // current directory at the moment this runs.
        return string.IsNullOrEmpty(dev)
            ? new LocalVoicePaths(Path.Combine(root, FolderName), state, IsDevOverride: false)
            : new LocalVoicePaths(Path.GetFullPath(dev), state, IsDevOverride: true);
    }
}
