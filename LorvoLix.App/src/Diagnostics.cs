/*
 * Appends timestamped lines to a single log file whose path is worked out once per process and
 * reused for every write.
 */
using System.IO;

namespace LorvoLix.App;

// The app's local plain-text log of background activity. Shared by every
// component; safely callable from any thread. Lives under
// %LOCALAPPDATA%\LorvoLix\lorvolix.log.
internal static class Diagnostics
{
    private static readonly object Gate = new();
    /// <summary>
    /// Because this field is static and readonly, the path is resolved during type initialization,
    /// so the folder is created at most once per process.
    /// </summary>
    private static readonly string LogPath = ResolveLogPath();

    /// Where the log resides.
    public static string Path => LogPath;

    public static void Log(string message)
    {
        // Each line starts with the local time to the millisecond and two spaces, for example
        // "09:05:03.042  message".
        try
        {
            // One writer at a time, so lines from different threads never interleave.
            lock (Gate)
                File.AppendAllText(LogPath, $"{DateTime.Now:HH:mm:ss.fff}  {message}{Environment.NewLine}");
        }
        catch
        {
            // Diagnostics must never break reading.
        }
    }

    /// <summary>
    /// The log folder under local application data, or the app's own folder when
    /// that cannot be created.
    /// </summary>
    private static string ResolveLogPath()
    {
        try
        {
            var folder = System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "LorvoLix");
            Directory.CreateDirectory(folder);
            return System.IO.Path.Combine(folder, "lorvolix.log");
        }
        catch
        {
            // When the folder cannot be created, the log goes beside the executable instead. If
            // writing there also fails, Log swallows the error.
            return System.IO.Path.Combine(AppContext.BaseDirectory, "lorvolix.log");
        }
    }
}
