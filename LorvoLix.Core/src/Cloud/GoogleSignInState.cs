/*
 * Keeps the device's single pending sign-in handshake as a JSON blob in the secret store under the
 * Account key, so a later launch can finish it. Begin writes or renews the blob and returns the
 * state and PKCE challenge for the authorize address. TryConsume, called from
 * GoogleOAuthFlow.Inspect, compares a callback's state and on a match deletes the blob and returns
 * the verifier. ForgetIfStale clears an expired or unreadable blob, and all three take the same
 * lock so a read and the write after it do not interleave within one instance.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Licensing;

namespace LorvoLix.Core.Cloud;

/// <summary>
/// What the browser needs to start one Google sign-in: the <c>state</c> value and the
/// PKCE challenge derived from the kept verifier.
/// </summary>
public sealed record GoogleSignInStart(string State, string CodeChallenge);

/// <summary>
/// The one pending Google sign-in of this device.
/// <para>
/// <b>State, issue time and verifier are one durable unit</b>, kept together in the
/// platform <b>secret store</b> so the launch that receives the callback can redeem a
/// handshake another launch began.
/// </para>
/// <para>
/// <b>Compared in constant time and single-use.</b> A callback must present the exact
/// state value this store handed out; a match hands the verifier back once and forgets
/// the handshake.
/// </para>
/// </summary>
public sealed class GoogleSignInState
{
    public const string Account = "LorvoLix.GoogleSignInState";

    /// <summary>
    /// How long an unanswered sign-in stays redeemable.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(30);

    private readonly ISecretStore _secrets;
    private readonly IClock _clock;
    private readonly object _gate = new();

    public GoogleSignInState(ISecretStore secrets, IClock? clock = null)
    {
        _secrets = secrets;
        _clock = clock ?? new SystemClock();
    }

    /// <summary>
    /// Mints a handshake — a fresh <c>state</c> value and a verifier — and keeps it, so
    /// the redirect that carries the code back can be redeemed.
    /// <para>
    /// <b>At most one pending per device.</b> A handshake still pending is kept and only
    /// its issue time renewed, so a second start does not unseat a sign-in already in
    /// flight; one past <see cref="Lifetime"/> is replaced.
    /// </para>
    /// </summary>
    public GoogleSignInStart Begin()
    {
        lock (_gate)
        {
            var now = _clock.UtcNow;
            var existing = Load();
            // A fresh handshake keeps its state and verifier, so a browser tab opened by an
            // earlier Begin still redeems; only an absent, unreadable or expired one is replaced.
            // A new state is 16 random bytes as 32 lowercase hex characters.
            var pending = existing is null || !IsFresh(existing, now)
                ? new Pending(
                    State: Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16)),
                    IssuedAt: now.ToUnixTimeSeconds(),
                    Verifier: Pkce.NewVerifier())
                : existing with { IssuedAt = now.ToUnixTimeSeconds() };

            Save(pending);
            return new GoogleSignInStart(pending.State, Pkce.ChallengeOf(pending.Verifier));
        }
    }

    /// <summary>
    /// Hands the verifier back when <paramref name="presented"/> matches the pending
    /// state, and forgets the handshake then.
    /// </summary>
    public string? TryConsume(string? presented)
    {
        if (string.IsNullOrEmpty(presented))
        {
            return null;
        }

        lock (_gate)
        {
            var pending = Load();
            if (pending is null)
            {
                return null;
            }

            // An expired blob is erased as soon as it is found, and the callback is refused even
            // if its state matches.
            if (!IsFresh(pending, _clock.UtcNow))
            {
                _secrets.Set(null, Account);
                return null;
            }

            var expected = Encoding.UTF8.GetBytes(pending.State);
            var offered = Encoding.UTF8.GetBytes(presented);
            // FixedTimeEquals returns false for inputs of different lengths, and on a mismatch the
            // blob stays so the genuine callback can still arrive.
            if (!CryptographicOperations.FixedTimeEquals(expected, offered))
            {
                return null;
            }

            // Deleted before the verifier is returned, so a second callback with the same state
            // finds nothing.
            _secrets.Set(null, Account);
            return pending.Verifier;
        }
    }

    /// <summary>
    /// Forgets a pending handshake that has aged out or can no longer be read, so stale
    /// material does not linger.
    /// </summary>
    public void ForgetIfStale()
    {
        lock (_gate)
        {
            // No entry at all means nothing to forget, and no write is made.
            if (string.IsNullOrEmpty(_secrets.Get(Account)))
            {
                return;
            }

            // Load returns null for a blob that fails to parse or validate, so such a blob is
            // erased here along with an expired one.
            var pending = Load();
            if (pending is not null && IsFresh(pending, _clock.UtcNow))
            {
                return;
            }

            _secrets.Set(null, Account);
        }
    }

    private static bool IsFresh(Pending pending, DateTimeOffset now)
    {
        var age = now - DateTimeOffset.FromUnixTimeSeconds(pending.IssuedAt);
        // Both bounds are strict and symmetric, tolerating an issue time up to 30 minutes ahead:
        // issued at 1000 and checked at 2800 seconds is exactly 30 minutes old and not fresh.
        return age < Lifetime && age > -Lifetime;
    }

    /// <summary>
    /// A <c>null</c> unless the blob names a state value <i>and</i> a valid verifier.
    /// </summary>
    private Pending? Load()
    {
        var json = _secrets.Get(Account);
        if (string.IsNullOrEmpty(json))
        {
            return null;
        }

        try
        {
            // A blob with an empty state, or a verifier that fails Pkce.IsVerifier, reads as no
            // handshake rather than as an error.
            return System.Text.Json.JsonSerializer.Deserialize<Pending>(json) is { State.Length: > 0 }
                pending && Pkce.IsVerifier(pending.Verifier)
                    ? pending
                    : null;
        }
        catch (System.Text.Json.JsonException)
        {
            return null;
        }
    }

    private void Save(Pending pending) => _secrets.Set(
        System.Text.Json.JsonSerializer.Serialize(pending),
        Account);

    private sealed record Pending(
        [property: JsonPropertyName("state")] string State,
        [property: JsonPropertyName("issuedAt")] long IssuedAt,
        [property: JsonPropertyName("verifier")] string Verifier)
    {
        // Keeps the state and verifier out of anything that prints the record.
        public override string ToString() => "GoogleSignInState.Pending";
    }
}
