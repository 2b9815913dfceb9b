/*
 * The licence the app holds: the token CloudAccount stored in the secret store, verified once per
 * Reload and judged against the clock each time it is asked. A token that is missing, does not
 * verify, or carries a refused licence id leaves the install Free. The judgement uses the later
 * of the clock and the highest server time seen, so turning the clock back revives nothing.
 */
using LorvoLix.Core.Abstractions;

namespace LorvoLix.Core.Licensing;

public sealed class LicenseService : ILicense
{
    private readonly ISecretStore _secrets;
    private readonly ILicenseVerifier _verifier;
    private readonly IClock _clock;
    private readonly Action<string>? _log;
    private volatile LicenseToken? _token;

    public LicenseService(ISecretStore secrets, ILicenseVerifier verifier, IClock clock, Action<string>? log = null)
    {
        _secrets = secrets;
        _verifier = verifier;
        _clock = clock;
        _log = log;
        Reload();
    }

    /// <summary>Reads and verifies the stored token again, after an activation or a sign-out.</summary>
    public void Reload()
    {
        LicenseToken? token = null;
        try
        {
            if (_secrets.Get(LicenseStorage.TokenAccount) is { Length: > 0 } compact)
            {
                token = _verifier.Verify(compact);
                if (LicenseIdPolicy.IsRefused(token.LicenseId))
                {
                    _log?.Invoke("The stored licence has a refused licence id; running without one.");
                    token = null;
                }
            }
        }
        catch (Exception error)
        {
            _log?.Invoke($"The stored licence was refused: {error.Message}");
            token = null;
        }
        _token = token;
    }

    public LicenseStatus Status => _token is { } token
        ? LicenseEvaluator.Evaluate(token, _clock.UtcNow, HighWater())
        : LicenseStatus.FreeStatus;

    public bool IsPro => Status.IsPro;

    /// <summary>The free baseline always; the token's own features while it is Pro.</summary>
    public bool IsEntitled(PremiumFeature feature) =>
        LicenseBaseline.Grants(feature) || (_token is { } token && Status.IsPro && token.Features.Contains(feature));

    /// <summary>The plan the token names while it is Pro; null otherwise.</summary>
    public string? EntitledPlan => _token is { } token && Status.IsPro ? token.Plan : null;

    /// <summary>How long until the status next drops (paid-through, then grace end); null when it cannot.</summary>
    public TimeSpan? TimeUntilLapse()
    {
        var status = Status;
        var now = _clock.UtcNow;
        var next = status.State switch
        {
            LicenseState.Active => status.PaidThroughUtc,
            LicenseState.Grace => status.GraceUntilUtc,
            _ => null,
        };
        return next is { } at ? (at > now ? at - now : TimeSpan.Zero) : null;
    }

    private DateTimeOffset HighWater()
    {
        try
        {
            return long.TryParse(_secrets.Get(LicenseStorage.HighWaterAccount), out var seconds)
                ? DateTimeOffset.FromUnixTimeSeconds(Math.Clamp(seconds, 0, 253402300799))
                : DateTimeOffset.MinValue;
        }
        catch (Exception)
        {
            return DateTimeOffset.MinValue;
        }
    }
}
