/*
 * Keeps the app's small secrets (the session, the licence and its owner, the trial end, the install
 * identifier) as one file per account name under the roaming app data folder. Each value is
 * encrypted for the signed-in Windows user with DPAPI, and the file name is a hash of the account
 * name, so neither names nor values are readable on disk. A write goes to a temporary file first
 * and then replaces the old one, so a crash never leaves half a value; temporaries left by a crash
 * are swept at start. Problems are never thrown: they are logged and handed to the attached
 * reporter, and a value that cannot be read counts as absent.
 */
using System.Security.Cryptography;
using System.Text;
using LorvoLix.Core.Abstractions;

namespace LorvoLix.App.Platform;

/// <summary>What went wrong in the secret store, without any of the secret itself.</summary>
public enum SecretStoreProblem
{
    /// <summary>A value could not be written or replaced on disk.</summary>
    WriteFailed,
    /// <summary>A value's file was there but could not be read from disk.</summary>
    ReadFailed,
    /// <summary>
    /// A value's file was read but does not decrypt: torn by a write that did not finish, or left
    /// by a store or a Windows user other than this one.
    /// </summary>
    LegacyValueTorn,
}

/// <summary>The disk operations the secret store needs; <see cref="SecretFiles"/> is Windows's.</summary>
internal interface ISecretFiles
{
    /// <summary>The file's bytes, or null when there is no such file.</summary>
    byte[]? Read(string path);

    /// <summary>Writes a new file and flushes it past the disk caches; never overwrites.</summary>
    void WriteDurably(string path, byte[] bytes);

    /// <summary>Moves <paramref name="source"/> over <paramref name="destination"/>.</summary>
    void Replace(string source, string destination);

    /// <summary>Deletes the file if it is there.</summary>
    void Delete(string path);

    /// <summary>Temporary files in <paramref name="directory"/> older than <paramref name="age"/>.</summary>
    IEnumerable<string> StaleTemporaries(string directory, TimeSpan age);
}

/// <summary>
/// The Windows <see cref="ISecretStore"/>: DPAPI-protected files, one per account name.
/// </summary>
public sealed class ProtectedFileSecretStore : ISecretStore
{
    /// <summary>A temporary older than this was left by a write that never finished.</summary>
    private static readonly TimeSpan StaleAge = TimeSpan.FromMinutes(10);

    /// <summary>Binds the encrypted values to this program as well as to the Windows user.</summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("LorvoLix.SecretStore.v1");

    private readonly ISecretFiles _files;
    private readonly string _directory;
    private readonly object _gate = new();
    /// <summary>Values already read or written, so each is decrypted once per run.</summary>
    private readonly Dictionary<string, string?> _cache = new(StringComparer.Ordinal);
    private Action<SecretStoreProblem>? _reporter;
    private bool _swept;

    public ProtectedFileSecretStore()
        : this(new SecretFiles(), DefaultDirectory())
    {
    }

    internal ProtectedFileSecretStore(ISecretFiles files, string directory)
    {
        _files = files;
        _directory = directory;
    }

    /// <summary>%APPDATA%\LorvoLix\secrets, beside the settings.</summary>
    public static string DefaultDirectory() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "LorvoLix", "secrets");

    /// <summary>
    /// Hands every later problem to <paramref name="reporter"/>; a problem met before this is
    /// only logged.
    /// </summary>
    public void AttachReporter(Action<SecretStoreProblem> reporter) => _reporter = reporter;

    public string? Get(string account)
    {
        lock (_gate)
        {
            if (_cache.TryGetValue(account, out var known))
                return known;
            SweepOnce();

            byte[]? stored;
            try
            {
                stored = _files.Read(PathOf(account));
            }
            catch (Exception error)
            {
                // Not cached: the next Get tries the disk again.
                Report(SecretStoreProblem.ReadFailed, error);
                return null;
            }

            string? value = null;
            if (stored is not null)
            {
                try
                {
                    value = Encoding.UTF8.GetString(
                        ProtectedData.Unprotect(stored, Entropy, DataProtectionScope.CurrentUser));
                }
                catch (CryptographicException error)
                {
                    Report(SecretStoreProblem.LegacyValueTorn, error);
                }
            }
            _cache[account] = value;
            return value;
        }
    }

    public void Set(string? value, string account)
    {
        lock (_gate)
        {
            SweepOnce();
            var path = PathOf(account);
            string? temporary = null;
            try
            {
                if (value is null)
                {
                    _files.Delete(path);
                }
                else
                {
                    var sealedValue = ProtectedData.Protect(
                        Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
                    temporary = path + "." + Guid.NewGuid().ToString("N") + SecretFiles.TemporarySuffix;
                    _files.WriteDurably(temporary, sealedValue);
                    _files.Replace(temporary, path);
                    temporary = null;
                }
                _cache[account] = value;
            }
            catch (Exception error)
            {
                // What is on disk is unknown now, so the next Get reads it again.
                _cache.Remove(account);
                Report(SecretStoreProblem.WriteFailed, error);
                if (temporary is not null)
                {
                    try { _files.Delete(temporary); } catch { }
                }
            }
        }
    }

    /// <summary>The account name hashed, so the folder does not list what it holds.</summary>
    private string PathOf(string account) => Path.Combine(_directory,
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(account))).ToLowerInvariant() + ".secret");

    private void SweepOnce()
    {
        if (_swept) return;
        _swept = true;
        try
        {
            foreach (var stale in _files.StaleTemporaries(_directory, StaleAge))
                _files.Delete(stale);
        }
        catch (Exception error)
        {
            Diagnostics.Log("[secrets] could not sweep unfinished writes: " + error.Message);
        }
    }

    private void Report(SecretStoreProblem problem, Exception error)
    {
        Diagnostics.Log($"[secrets] {problem}: {error.GetType().Name}");
        try
        {
            _reporter?.Invoke(problem);
        }
        catch (Exception reportFailure)
        {
            Diagnostics.Log("[secrets] the problem could not be reported: " + reportFailure.Message);
        }
    }
}
