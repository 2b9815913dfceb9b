/*
 * Names, in one place, where the update feed and its signature are read from and which hosts an
 * update archive may be downloaded from. The addresses are settable so a test can point them at
 * this machine; the program keeps the defaults.
 */
namespace LorvoLix.Core.Updates;

/// <summary>The update feed's addresses and the download hosts a manifest may name.</summary>
public static class UpdateEndpoints
{
    /// <summary>The host the feed and the archives are published on.</summary>
    public const string DefaultHost = "www.updates.example";

    /// <summary>The small signed file that says which build is out.</summary>
    public static Uri Feed { get; set; } = new($"https://{DefaultHost}/windows/latest.json");

    /// <summary>The detached Ed25519 signature over <see cref="Feed"/>'s exact bytes.</summary>
    public static Uri FeedSignature { get; set; } = new($"https://{DefaultHost}/windows/latest.json.sig");

    /// <summary>The hosts a manifest's download address may name; any other is refused.</summary>
    public static IReadOnlySet<string> AllowedDownloadHosts { get; set; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { DefaultHost };
}
