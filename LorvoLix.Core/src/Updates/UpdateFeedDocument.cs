/*
 * The feed as fetched: the manifest's exact bytes and the signature that was published beside
 * them. Nothing is parsed or trusted here; UpdateManifest.Verify does both.
 */
namespace LorvoLix.Core.Updates;

/// <summary>The raw feed and its signature, exactly as they arrived.</summary>
/// <param name="Json">The manifest's bytes; the signature covers exactly these.</param>
/// <param name="Signature">The detached signature, as raw bytes or as base64 text.</param>
public sealed record UpdateFeedDocument(byte[] Json, byte[] Signature);
