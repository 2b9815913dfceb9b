/*
 * The Last Read log: while its setting is on, the picture the reader used and the lines noted
 * about the read (what was recognized, how the session went) are kept in the LorvoLix folder under
 * Local AppData. Only the most recent read is kept: BeginRead clears the previous one, whether or
 * not the setting is on. Nothing here is ever sent anywhere, and a failure to write is swallowed.
 */
namespace LorvoLix.App;

/// <summary>The Last Read log, for troubleshooting a read on this PC.</summary>
internal static class ReadDiagnostics
{
    private static readonly object Gate = new();

    /// <summary>Whether anything is kept; asked at every write. Off until the coordinator sets it.</summary>
    public static Func<bool> IsEnabled { get; set; } = () => false;

    private static string Folder => Path.GetDirectoryName(Diagnostics.Path) ?? AppContext.BaseDirectory;

    /// <summary>The lines of the last read.</summary>
    public static string TextPath => Path.Combine(Folder, "last-read.txt");

    /// <summary>The picture the last read was recognized from.</summary>
    public static string PicturePath => Path.Combine(Folder, "last-read.png");

    /// <summary>A new read starts: the previous one's record is removed.</summary>
    public static void BeginRead()
    {
        Write(() =>
        {
            File.Delete(TextPath);
            File.Delete(PicturePath);
        }, always: true);
    }

    /// <summary>Adds one time-stamped line to the last read's record.</summary>
    public static void Note(string line) =>
        Write(() => File.AppendAllText(TextPath, $"{DateTime.Now:HH:mm:ss.fff}  {line}{Environment.NewLine}"));

    /// <summary>Keeps <paramref name="png"/> as the picture the read used.</summary>
    public static void Picture(byte[] png) => Write(() => File.WriteAllBytes(PicturePath, png));

    private static void Write(Action write, bool always = false)
    {
        try
        {
            if (!always && !IsEnabled()) return;
            lock (Gate)
                write();
        }
        catch
        {
            // The log must never break reading.
        }
    }
}
