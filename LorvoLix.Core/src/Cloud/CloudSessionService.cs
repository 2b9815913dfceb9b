/*
 * Keeps the one signed-in Supabase session of this install in the secret store and hands out a
 * valid access token. Every sign-in path (password, sign-up, adopted session, Google code) stores
 * its session here. ValidAccessTokenAsync refreshes a token near its expiry, one refresh at a
 * time. A refresh the auth server explicitly refuses (SessionRevoked) ends the saved session and
 * raises SessionRejected; any other failure keeps it, so an outage never signs anyone out.
 */
using System.Text.Json;
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Licensing;

namespace LorvoLix.Core.Cloud;

public sealed class CloudSessionService
{
    public const string Account = "LorvoLix.CloudSession";

    private readonly SupabaseAuthClient _auth;
    private readonly ISecretStore _secrets;
    private readonly IClock _clock;
    private readonly object _gate = new();
    // One refresh at a time: callers that find the token expired wait for the refresh under way.
    private readonly SemaphoreSlim _refresh = new(1, 1);
    private SupabaseSession? _session;

    /// <summary>A null client talks to <see cref="CloudConfig.SupabaseUrl"/>.</summary>
    public CloudSessionService(SupabaseAuthClient? auth, ISecretStore secrets, IClock? clock = null)
    {
        _auth = auth ?? new SupabaseAuthClient();
        _secrets = secrets;
        _clock = clock ?? new SystemClock();
        _session = Load();
    }

    /// <summary>Raised after the auth server refused the saved sign-in and it was removed.</summary>
    public event Action? SessionRejected;

    public bool IsSignedIn { get { lock (_gate) return _session is not null; } }

    public string? CurrentEmail { get { lock (_gate) return _session?.Email; } }

    /// <summary>The signed-in user's id; read from the access token when the reply named none.</summary>
    public string? CurrentUserId
    {
        get
        {
            lock (_gate)
            {
                return _session is not { } session ? null
                    : session.UserId is { Length: > 0 } id ? id
                    : SupabaseSession.SubjectOf(session.AccessToken);
            }
        }
    }

    public async Task SignInAsync(string email, string password, CancellationToken ct = default) =>
        Store(await _auth.SignInAsync(email, password, ct).ConfigureAwait(false));

    /// <summary>True when the account is signed in at once; false while its email awaits confirmation.</summary>
    public async Task<bool> SignUpAsync(string email, string password, CancellationToken ct = default)
    {
        if (await _auth.SignUpAsync(email, password, ct).ConfigureAwait(false) is not { } session) return false;
        Store(session);
        return true;
    }

    /// <summary>Takes over a session obtained elsewhere.</summary>
    public void Adopt(SupabaseSession session) => Store(session);

    /// <summary>Redeems a Google sign-in code with the verifier its challenge was made from.</summary>
    public async Task ExchangeGoogleCodeAsync(string code, string verifier, CancellationToken ct = default) =>
        Store(await _auth.ExchangeCodeAsync(code, verifier, ct).ConfigureAwait(false));

    /// <summary>Revokes the session on the server, as far as it can be reached, and forgets it here.</summary>
    public async Task SignOutAsync(CancellationToken ct = default)
    {
        SupabaseSession? session;
        lock (_gate) session = _session;
        if (session is not null) await _auth.SignOutAsync(session.AccessToken, ct).ConfigureAwait(false);
        Store(null);
    }

    /// <summary>
    /// An access token that is not about to expire, refreshed first when it is. Throws
    /// <see cref="SupabaseAuthException"/>: NotSignedIn with no session, or the refresh's failure.
    /// </summary>
    public async Task<string> ValidAccessTokenAsync(CancellationToken ct = default)
    {
        var session = Current();
        if (!session.IsExpired(_clock.UtcNow)) return session.AccessToken;

        await _refresh.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Another caller may have refreshed, or signed out, while this one waited.
            session = Current();
            if (!session.IsExpired(_clock.UtcNow)) return session.AccessToken;
            SupabaseSession fresh;
            try
            {
                fresh = await _auth.RefreshAsync(session.RefreshToken, ct).ConfigureAwait(false);
            }
            catch (SupabaseAuthException error) when (error.Kind == AuthFailure.SessionRevoked)
            {
                // Only a session still the same one is ended: a sign-in since then stands.
                bool ended;
                lock (_gate)
                {
                    ended = ReferenceEquals(_session, session);
                    if (ended) Save(null);
                }
                if (ended) SessionRejected?.Invoke();
                throw;
            }
            // A refresh reply may leave out the user; the account it renews is the same one.
            lock (_gate)
            {
                if (!ReferenceEquals(_session, session)) throw new SupabaseAuthException(AuthFailure.NotSignedIn);
                Save(fresh with
                {
                    UserId = fresh.UserId is { Length: > 0 } id ? id : session.UserId,
                    Email = fresh.Email ?? session.Email,
                });
                return _session!.AccessToken;
            }
        }
        finally
        {
            _refresh.Release();
        }
    }

    private SupabaseSession Current()
    {
        lock (_gate) return _session ?? throw new SupabaseAuthException(AuthFailure.NotSignedIn);
    }

    private void Store(SupabaseSession? session)
    {
        lock (_gate) Save(session);
    }

    // Caller holds _gate. Memory first, so a store that refuses the write still leaves this run signed in.
    private void Save(SupabaseSession? session)
    {
        _session = session;
        _secrets.Set(session is null ? null : JsonSerializer.Serialize(session), Account);
    }

    private SupabaseSession? Load()
    {
        try
        {
            return _secrets.Get(Account) is { Length: > 0 } json
                && JsonSerializer.Deserialize<SupabaseSession>(json) is { AccessToken.Length: > 0, RefreshToken.Length: > 0 } session
                ? session
                : null;
        }
        catch (Exception)
        {
            // An unreadable entry or store is no session; the next sign-in overwrites it.
            return null;
        }
    }
}
