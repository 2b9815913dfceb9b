/*
 * Holds one book's persisted library state: identity, path, content fingerprint, reading and
 * audiobook positions, cover path, flags and extraction version. Reachability is computed from
 * disk on each read and kept out of JSON.
 */
using System.Text.Json.Serialization;

namespace LorvoLix.Core.Library;

/// <summary>One remembered book and where the reader left it.</summary>
public sealed record LibraryEntry
{
    public Guid Id { get; init; }
    public string Title { get; init; } = string.Empty;
    public string Path { get; init; } = string.Empty;
    public DocumentFingerprint Fingerprint { get; init; } = new(0, string.Empty);
    public int SectionIndex { get; init; }
    public int? CharacterOffset { get; init; }
    public DateTimeOffset LastOpened { get; init; }
    public bool IsFinished { get; init; }
    public bool IsStarred { get; init; }
    public string AudiobookPath { get; init; }
    public string CoverPath { get; init; }
    public double? AudiobookPosition { get; init; }
    public int? Extraction { get; init; }

    public const int CurrentExtraction = 2;

    public bool OpenedOnFreeTry { get; init; }

    [JsonIgnore]
    public bool IsReachable
    {
        get
        {
            // An empty path returns false before any file system call, and IO and permission
            // exceptions also count as unreachable instead of reaching the caller.
            try { return Path.Length > 0 && File.Exists(Path); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { return false; }
        }
    }
}
