/*
 * Builds the paths to the local voice's dictionary and notices under the application directory,
 * and turns a models folder into loaded components. CreateLoader returns a LocalVoiceLoader whose
 * callback runs Load with whatever models folder it is given later. The dictionary path is
 * therefore fixed when the loader is created, while the models folder is supplied on each call.
 * Load builds the text front end and then the acoustic model. Classify maps any failure to
 * model_missing, model_corrupt or load_failed.
 */
using LorvoLix.Core.Tts.Local.Synthesis;
using LorvoLix.Core.Tts.Local.Text;

namespace LorvoLix.Core.Tts.Local;

/// <summary>
/// Where the local voice's bundled files live, and how a loader is built from them.
/// </summary>
public static class LocalVoiceLayout
{
    /// <summary>
    /// The folder, under the application directory, that holds the dictionary and the notices.
    /// </summary>
    public const string AppFolderName = "LocalVoice";

    /// <summary>
    /// The shipped attribution notices.
    /// </summary>
    public const string NoticesFileName = "NOTICES.txt";

    /// <summary>
    /// The pronouncing dictionary's path under the application directory.
    /// </summary>
    public static string DictionaryPath(string appDirectory)
    {
        return Path.Combine(appDirectory, AppFolderName, "cmudict.dict");
    }

    /// <summary>
    /// Uses the same folder as the dictionary, with the file name from NoticesFileName.
    /// </summary>
    public static string NoticesPath(string appDirectory)
    {
        return Path.Combine(appDirectory, AppFolderName, NoticesFileName);
    }

    /// <summary>
    /// A loader over a given models folder, using the dictionary from the application directory.
    /// </summary>
    public static LocalVoiceLoader CreateLoader(string appDirectory,
                                                LightBlueModelOptions? options = null)
    {
        // Checked here, so a bad directory fails when the loader is created rather than on its
        // first load.
        ArgumentException.ThrowIfNullOrWhiteSpace(appDirectory);
        return new LocalVoiceLoader(modelsDirectory => Load(modelsDirectory,
            DictionaryPath(appDirectory), options));
    }

    /// <summary>
    /// Loads and wires both halves, releasing the dictionary when the second half fails so
    /// a retry does not inherit an abandoned text front end.
    /// </summary>
    public static LocalVoiceComponents Load(string modelsDirectory, string dictionaryPath,
                                            LightBlueModelOptions? options = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(modelsDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(dictionaryPath);

        // Declared outside the try so the catch can dispose it if the acoustic model fails after
        // the front end was built.
        LocalTextFrontEnd? textFrontEnd = null;
        try
        {
            textFrontEnd = new LocalTextFrontEnd(modelsDirectory, dictionaryPath);
            var acousticModel = new LightBlueAcousticModel(modelsDirectory, options, null);
            return new LocalVoiceComponents(textFrontEnd, acousticModel);
        }
        catch (Exception error)
        {
            // Null when the front end's own constructor threw, so there is nothing to release.
            textFrontEnd?.Dispose();
            // Rethrows as a LocalVoiceUnavailableException, so callers only ever see one exception
            // type from a failed load.
            throw Classify(error);
        }
    }

    /// <summary>
    /// Maps the loaders' raw errors onto the lifecycle vocabulary.
    /// </summary>
    internal static LocalVoiceUnavailableException Classify(Exception error)
    {
        // The arms are checked in order. FileNotFoundException and DirectoryNotFoundException
        // derive from IOException, so they must come before the IOException arm, or a missing file
        // would be reported as model_corrupt. An exception that is already unavailable passes
        // through unchanged and keeps its reason.
        return error switch
        {
            LocalVoiceUnavailableException unavailable => unavailable,
            FileNotFoundException or DirectoryNotFoundException =>
                new LocalVoiceUnavailableException("model_missing",
                    "A local voice file is missing: " + error.Message, error),
            InvalidDataException or IOException =>
                new LocalVoiceUnavailableException("model_corrupt",
                    "A local voice file is damaged: " + error.Message, error),
            _ => new LocalVoiceUnavailableException("load_failed",
                    "The local voice would not load: " + error.Message, error),
        };
    }
}
