/*
 * The voice that reads the tour and the setup aloud, as the windows see it: one line at a time,
 * each replacing the one before, and silence on request.
 */
namespace LorvoLix.App.UI.Tour;

/// <summary>Reads a window's lines aloud.</summary>
public interface ITourNarrator
{
    /// <summary>Stops whatever line is playing and reads <paramref name="text"/>.</summary>
    void Speak(string text);

    /// <summary>Stops the line that is playing, if any.</summary>
    void Stop();
}
