/*
 * Declares the store for the small secrets this install keeps between launches: the session, the
 * licence and its owner, the trial end and the install identifier, each under its own account
 * name. Writing null removes an entry. The platform supplies the store; Core only names what goes
 * in it.
 */
namespace LorvoLix.Core.Abstractions;

/// <summary>
/// A protected key-value store for secrets, one string per account name.
/// </summary>
public interface ISecretStore
{
    /// <summary>The value kept under <paramref name="account"/>, or null when there is none.</summary>
    string? Get(string account);

    /// <summary>
    /// Keeps <paramref name="value"/> under <paramref name="account"/>, replacing what was there;
    /// a null value removes the entry.
    /// </summary>
    void Set(string? value, string account);
}
