/*
 * Gives the install a stable identifier that is read from the secret store, or generated and
 * written there, then cached in memory for the life of the object. The Id getter does all of this
 * under a lock, and IsValid decides whether a stored value can be reused.
 */
using LorvoLix.Core.Abstractions;

namespace LorvoLix.Core.Cloud;

/// <summary>
/// The installation's identifier, sent as a header on cloud requests — whether the
/// install has an account or not — so limits can be applied per installation rather than
/// per user.
/// <para>
/// Kept in the secret store so one installation keeps one identifier across launches.
/// </para>
/// </summary>
public sealed class InstallIdentity
{
    public const string Account = "LorvoLix.InstallId";
    public const string HeaderName = "x-quavolio-install-id";

    private readonly ISecretStore _secrets;
    private readonly object _gate = new();
    private string? _id;

    public InstallIdentity(ISecretStore secrets) => _secrets = secrets;

    public string Id
    {
        get
        {
            lock (_gate)
            {
                // Once set, _id never changes for this instance, even if the store is edited
                // later.
                if (_id is not null)
                {
                    return _id;
                }

                string? stored = null; try
                { stored = _secrets.Get(Account); }
                catch (Exception)
                {
                    // An absent or unreadable store is not an error here: a fresh
                    // identifier is generated below.
                }
                // A stored value that fails IsValid is not reused; a new identifier is generated
                // below and overwrites it in the store.
                if (IsValid(stored))
                {
                    return _id = stored!;
                }

                // Written back so the identifier survives process exit; a write the
                // store refuses leaves a per-process identifier.
                var generated = Guid.NewGuid().ToString("D");
                // A GUID in D form is 36 lowercase hex digits and hyphens, so every generated
                // value passes IsValid on the next launch.
                try
                {
                    _secrets.Set(generated, Account);
                }
                catch (Exception)
                {
                    // An absent or unreadable store is not an error here:
                    // Id falls back to the process-only value.
                }
                return _id = generated;
            }
        }
    }

    /// <summary>
    /// Whether a value has the identifier's shape: 8 to 64 ASCII letters, digits or
    /// hyphens.
    /// </summary>
    public static bool IsValid(string? id) =>
        id is not null &&
        id.Length is >= 8 and <= 64 &&
        id.All(c => c
            is (>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-');
}
