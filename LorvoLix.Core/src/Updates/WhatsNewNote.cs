/*
 * Stores one release note as JSON in a fixed file in a data folder, and reads it back only for the
 * matching running version. Write runs at startup, ReadFor returns the note when the panel can
 * show it, and Clear deletes the file once it has been read. All three swallow file-system and
 * JSON failures, so a missing or broken file only means no panel.
 */
using System;
using System.IO;
using System.Text.Json;

namespace LorvoLix.Core.Updates;

/// <summary>
/// The release note the running build carries, in both languages.
///
/// The file is written by the host when the app starts — from the fields the
/// SIGNED manifest carries — so what the student reads after an update
/// is exactly what they were shown before it installed. The core never touches
/// the network.
///
/// A file is no record of running, so the note is usable only when IT says the
/// running build wrote it.
/// </summary>
/// <param name="Version">The bare 4-part version the note describes.</param>
/// <param name="NotesHebrew">Hebrew release notes; empty when none were given.</param>
/// <param name="NotesEnglish">English release notes; empty when none were given.</param>
public sealed record WhatsNewNote(AppVersion Version, string NotesHebrew, string NotesEnglish)
{
    /// <summary>The file in the data folder that carries the note.</summary>
    private const string FileName = "whats-new.json";

    /// <summary>
    /// Write the note into the data folder the app is running from. Called once
    /// at startup when the signed manifest on disk carries release notes.
    /// </summary>
    public static void Write(string folder, WhatsNewNote note)
    {
        // This check sits outside the try, so a null note throws to the caller instead of being
        // swallowed like the file errors below.
        ArgumentNullException.ThrowIfNull(note);
        try
        {
            // Does nothing when the folder already exists, so writing into an existing data folder
            // needs no separate check.
            Directory.CreateDirectory(folder);
            // Overwrites any earlier file, so only the note written last survives.
            File.WriteAllText(System.IO.Path.Combine(folder, FileName),
                JsonSerializer.Serialize(note));
        }
        catch (Exception)
        {
            // Best effort: a missing panel is not worth failing start for.
        }
    }

    /// <summary>
    /// The note for <paramref name="running"/>, or null when there is none: no
    /// file, an unreadable one, a different version (a downgrade or a
    /// hand-dropped folder), or a file that carries neither language.
    /// </summary>
    public static WhatsNewNote? ReadFor(string folder, AppVersion running)
    {
        try
        {
            var path = System.IO.Path.Combine(folder, FileName);
            if (!File.Exists(path))
                return null;

            var note = JsonSerializer.Deserialize<WhatsNewNote>(File.ReadAllText(path));
            // A file holding JSON null deserializes to null and is rejected here. So is a note
            // whose version differs from running, and one whose two texts are both empty.
            return note is not null && note.Version == running && note.HasNotes ? note : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>Remove the note — its panel has been read.</summary>
    public static void Clear(string folder)
    {
        try
        {
            var path = System.IO.Path.Combine(folder, FileName);
            // A failed delete leaves the file in place, so ReadFor may show the same note again at
            // the next start.
            if (File.Exists(path))
                File.Delete(path);
        }
        catch (Exception)
        {
            // Best effort, as above.
        }
    }

    /// <summary>True when there is anything to show in either language.</summary>
    public bool HasNotes => NotesHebrew.Length > 0 || NotesEnglish.Length > 0;
}
