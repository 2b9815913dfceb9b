/*
 * Turns engine fallbacks, credit exhaustion and subscription activation outcomes into telemetry
 * events sent through TelemetryService.Capture. Each event is built inside Guard, so an exception
 * is logged by type name and then swallowed. Failures are sorted into fixed cause or reason
 * strings, either from the exception (FallbackCause, ActivationReason) or from a reason string and
 * an HTTP status. Four dedupe sets decide whether an event is published. ReadingStarted clears the
 * two fallback sets, so callers must call it at each reading start. The credit and
 * background-activation sets are never cleared, so they last as long as this instance.
 */
using System.Globalization;
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Settings;
using LorvoLix.Core.Tts;
using LorvoLix.Core.Tts.Cloud;

namespace LorvoLix.Core.Telemetry;

/// <summary>
/// Bridges a detected failure into telemetry intent, deduping per reading. Never throws into the
/// local fallback path; the enum payload is the contract below.
/// </summary>
public sealed class PricingTelemetry {
    public const string FromEdge = "edge";
    public const string FromLocal = "local";
    /// <summary>
    /// Cause values make up the vocabulary of the "cause" property. Several share their text with
    /// Reason constants (unauthorized, network, timeout, other), which is why SessionReason can
    /// return Cause constants for an activation reason.
    /// </summary>
    public const string CauseInsufficientCredits = "insufficient_credits";
    public const string CauseUnauthorized = "unauthorized";
    public const string CauseRateLimited = "rate_limited";
    public const string CauseProviderError = "provider_error";
    public const string CauseNetwork = "network";
    public const string CauseTimeout = "timeout";
    public const string CauseOther = "other";

    // Reasons for activation_failed, kept apart from engine fallback causes so a dashboard can
    // tell a timeout, a server fault and a rejected token apart.
    public const string ReasonNoActiveSubscription = "no_active_subscription";
    /// <summary>
    /// These first three reasons also serve as the server error codes that ReasonOfResponse
    /// matches, so changing their text changes which responses are recognised.
    /// </summary>
    public const string ReasonUnknownTier = "unknown_tier";
    public const string ReasonUnauthorized = "unauthorized";
    public const string ReasonServerError = "server_error";
    public const string ReasonInvalidToken = "invalid_token";
    public const string ReasonNetwork = "network";
    public const string ReasonTimeout = "timeout";
    public const string ReasonOther = "other";

    private readonly TelemetryService _telemetry;
    private readonly Action<string>? _log;

    /// <summary>
    /// Shared by Fallback and the report-based TtsFallback; the report path puts "reason/outcome"
    /// in the Cause slot. ReadingStarted clears it.
    /// </summary>
    private readonly TelemetryDedupe<(string Kind, string Engine, string Cause)> _fallbacksThisReading = new();
    /// <summary>
    /// Keyed by (from, reason) and cleared by ReadingStarted, so each pair is sent at most once per
    /// reading.
    /// </summary>
    private readonly TelemetryDedupe<(string From, string Reason)> _cloudFallbacksThisReading = new();
    /// <summary>
    /// Never reset, so each (kind, engine) pair is sent at most once for the life of this instance.
    /// </summary>
    private readonly TelemetryDedupe<(string Kind, string Engine)> _exhaustedThisRun = new();
    /// <summary>
    /// Holds "succeeded" or "failed:" plus a reason. Only background triggers consult it, and it is
    /// never reset.
    /// </summary>
    private readonly TelemetryDedupe<string> _backgroundActivationsThisRun = new();

    /// <summary>
    /// With a null log, Guard still swallows failures but records nothing.
    /// </summary>
    public PricingTelemetry(TelemetryService telemetry, Action<string>? log = null) {
        _telemetry = telemetry;
        _log = log;
    }

    /// <summary>Call at every reading start. Re-arms the per-reading fallback dedupe.</summary>
    public void ReadingStarted() {
        // Only the per-reading sets are cleared; the exhaustion and background-activation sets
        // keep their claims.
        _fallbacksThisReading.Reset();
        _cloudFallbacksThisReading.Reset();
    }

    /// <summary>
    /// A cloud engine fell back to another cloud path. Both values must be valid payload values;
    /// deduped per reading. Never throws into the caller.
    /// </summary>
    public void CloudFallback(string from, string reason) {
        Guard(() => {
            // Invalid values return before TryClaim, so a rejected call does not use up the dedupe
            // key for that reading.
            if (!TelemetryContract.IsPayloadValue(from) || !TelemetryContract.IsPayloadValue(reason)) {
                return;
            }
            if (!_cloudFallbacksThisReading.TryClaim((from, reason))) {
                return;
            }
            _telemetry.Capture(
                "engine_fallback_cloud",
                new Dictionary<string, string> {
                    ["from"] = from,
                    ["reason"] = reason
                });
        });
    }

    /// <summary>The proxy TTS tier could not produce audio and the reading continued on the local voice.</summary>
    public void TtsFallback(ProxyTtsTier tier, Exception failure) {
        // The engine token comes from the tier; the cause and status come from FallbackCause.
        Fallback("tts", TelemetryTokens.ProxyEngine(tier), failure);
    }

    /// <summary>
    /// The reading fell back from the proxy TTS tier to the local voice, with the copy-modal reason
    /// constant as the stable enum. Deduped once per reading so two chunks that both fail do not
    /// count twice.
    /// </summary>
    public void TtsFallback(TtsFallbackReport report) {
        Guard(() => {
            // Cloud engine kinds are mapped to the same proxy engine tokens the tier-based
            // overload uses, so both paths report "engine" alike.
            string engine = report.From switch {
                TtsEngineKind.CloudMedium => TelemetryTokens.ProxyEngine(ProxyTtsTier.Medium),
                TtsEngineKind.CloudBest => TelemetryTokens.ProxyEngine(ProxyTtsTier.Best),
                _ => TelemetryTokens.Engine(report.From)
            };
            // false means the reading was left with no local voice to continue on.
            string outcome = report.LocalVoiceSpoke ? "fell_back" : "no_local_voice";

            // Dedupe on the visible outcome as well as the reason, so an offline or signed-out
            // install is counted once per reading instead of once per chunk, whether it ends up
            // degrading to the local voice or being left with no usable voice at all.
            if (!_fallbacksThisReading.TryClaim(("tts", TelemetryTokens.Engine(report.From), report.Reason + "/" + outcome))) {
                return;
            }

            int? status;
            string cause;
            // Only a ProxyException is classified from the exception; its status may be null.
            if (report.Failure is ProxyException) {
                // The cause names the wire condition even when it did not become the reason, because
                // a server_error from overload and one from a bad key mean different things.
                (cause, status) = FallbackCause(report.Failure);
            } else {
                // Other failures are classified from the reason text, and the status comes
                // straight from the report.
                cause = CauseOfReason(report.Reason, report.FromMetered);
                status = report.HttpStatus;
            }

            Dictionary<string, string> properties = new() {
                ["kind"] = "tts",
                ["engine"] = engine,
                ["from_engine"] = TelemetryTokens.Engine(report.From),
                ["cause"] = cause,
                ["reason"] = report.Reason,
                ["stage"] = report.Stage switch {
                    TtsFallbackStage.Selection => "selection",
                    TtsFallbackStage.BeforeAudio => "before_audio",
                    _ => "mid_read"
                },
                ["outcome"] = outcome
            };
            // Fills in the report's status when the ProxyException carried none. For example, a
            // timed-out proxy call gives null, and with report.HttpStatus 504 the event gets
            // http_status "504".
            status ??= report.HttpStatus;
            if (status != null) {
                properties["http_status"] = Status(status.Value);
            }

            _telemetry.Capture("engine_fallback_local", properties);
        });
    }

    /// <summary>
    /// Names the failure the copy modal already turned into words, so the stream stalls and the
    /// rate-limit noise show up as causes rather than as mystery fallbacks.
    /// </summary>
    private static string CauseOfReason(string reason, bool fromProxy) {
        // Named reasons win first. For "http_" reasons, fromProxy (passed report.FromMetered)
        // picks the mapping: "http_402" becomes insufficient_credits from a proxy but other
        // otherwise, while "http_503" becomes provider_error either way.
        switch (reason) {
            case "unauthorized":
                return CauseUnauthorized;
            case "insufficient_credits":
                return CauseInsufficientCredits;
            case "rate_limited":
                return CauseRateLimited;
            case "timeout":
                return CauseTimeout;
            case "offline":
                return CauseNetwork;
        }

        // NumberStyles.None rejects a sign, whitespace and an empty suffix, so "http_" or
        // "http_+5" falls through to other.
        if (reason.StartsWith("http_", StringComparison.Ordinal) && int.TryParse(reason.AsSpan(5), NumberStyles.None, CultureInfo.InvariantCulture, out int status)) {
            return fromProxy
                ? CauseOfStatus(status)
                : status is >= 500 and <= 599
                    ? CauseProviderError
                    : CauseOther;
        }

        return CauseOther;
    }

    /// <summary>OCR could not run and the reading used the local OCR instead.</summary>
    public void OcrFallback(Exception failure) {
        // OCR fallbacks are always reported against the "best" engine token.
        Fallback("ocr", "best", failure);
    }

    private void Fallback(string kind, string engine, Exception failure) {
        Guard(() => {
            (string cause, int? status) = FallbackCause(failure);
            // Because the cause is part of the key, two different causes in one reading are each
            // sent once.
            if (!_fallbacksThisReading.TryClaim((kind, engine, cause))) {
                return;
            }
            Dictionary<string, string> properties = new() {
                ["kind"] = kind,
                ["engine"] = engine,
                ["cause"] = cause
            };
            if (status != null) {
                properties["http_status"] = Status(status.Value);
            }
            _telemetry.Capture("engine_fallback_local", properties);
        });
    }

    /// <summary>The credit gate stopped a proxy engine. Deduped once per kind per app run.</summary>
    public void TtsCreditsExhausted(ProxyTtsTier tier) {
        CreditsExhausted("tts", TelemetryTokens.ProxyEngine(tier));
    }

    public void OcrCreditsExhausted() {
        CreditsExhausted("ocr", "best");
    }

    /// <summary>
    /// Shared by the TTS and OCR entry points; the dedupe means repeated credit-gate hits within a
    /// run send one event per kind and engine.
    /// </summary>
    private void CreditsExhausted(string kind, string engine) {
        Guard(() => {
            if (!_exhaustedThisRun.TryClaim((kind, engine))) {
                return;
            }
            _telemetry.Capture(
                "credits_exhausted",
                new Dictionary<string, string> { ["kind"] = kind, ["engine"] = engine });
        });
    }

    /// <summary>
    /// A background refresh that confirms the cached subscription still exists is not an activation;
    /// background successes are captured once per app run.
    /// </summary>
    public void ActivationSucceeded(string? plan, ActivationTrigger trigger) {
        Guard(() => {
            // Only background triggers are deduped; every other trigger is always captured. The
            // single "succeeded" key ignores plan, so a later background success with another plan
            // is dropped.
            if (trigger == ActivationTrigger.Background && !_backgroundActivationsThisRun.TryClaim("succeeded")) {
                return;
            }
            Dictionary<string, string> properties = new() {
                ["trigger"] = TelemetryTokens.Trigger(trigger)
            };
            // A plan that fails the payload check is left out rather than blocking the event.
            if (TelemetryContract.IsPayloadValue(plan)) {
                properties["plan"] = plan!;
            }
            _telemetry.Capture("activation_succeeded", properties);
        });
    }

    /// <summary>
    /// Classification happens outside Guard, so an exception thrown by ActivationReason reaches the
    /// caller.
    /// </summary>
    public void ActivationFailed(Exception failure, ActivationTrigger trigger) {
        (string reason, int? status) = ActivationReason(failure);
        ActivationFailed(reason, status, trigger);
    }

    public void ActivationTokenRejected(ActivationTrigger trigger) {
        // Reported with status 200 because the response itself succeeded while the token was
        // rejected; the reason is set directly, without ReasonOfResponse.
        ActivationFailed(ReasonInvalidToken, 200, trigger);
    }

    private void ActivationFailed(string reason, int? status, ActivationTrigger trigger) {
        Guard(() => {
            // Background attempts retry on every later refresh; only publish the first failure
            // of each reason per app run.
            if (trigger == ActivationTrigger.Background && !_backgroundActivationsThisRun.TryClaim("failed:" + reason)) {
                return;
            }
            Dictionary<string, string> properties = new() {
                ["reason"] = reason,
                ["trigger"] = TelemetryTokens.Trigger(trigger)
            };
            if (status != null) {
                properties["http_status"] = Status(status.Value);
            }
            _telemetry.Capture("activation_failed", properties);
        });
    }

    /// <summary>
    /// HTTP statuses are exact; a transport failure with no status is split into a timeout or a
    /// network loss because a stalled edge and an absent edge point at different causes. A missing
    /// session has a real cause, so it is sent through to <see cref="SessionCause"/> instead of
    /// being buried in "other".
    /// </summary>
    public static (string Cause, int? HttpStatus) FallbackCause(Exception failure) {
        // Order matters. A ProxyException carrying a status is classified by that status even if
        // it also timed out or has a Kind. Kind cases apply only when there is no status and no
        // timeout.
        switch (failure) {
            case ProxyException proxy when proxy.StatusCode is int status:
                return (CauseOfStatus(status), status);
            case ProxyException proxy when proxy.TimedOut:
                return (CauseTimeout, null);
            // NotSignedIn is classified from its inner exception via SessionCause.
            case ProxyException { Kind: ProxyFailure.NotSignedIn } proxy:
                return (SessionCause(proxy.InnerException), null);
            case ProxyException { Kind: ProxyFailure.InsufficientCredits }:
                return (CauseInsufficientCredits, null);
            case ProxyException { Kind: ProxyFailure.Unauthorized }:
                return (CauseUnauthorized, null);
            case ProxyException { Kind: ProxyFailure.ProviderError }:
                return (CauseProviderError, null);
            case ProxyException { Kind: ProxyFailure.Network }:
                return (CauseNetwork, null);
            // OperationCanceledException also matches TaskCanceledException, which derives from
            // it.
            case OperationCanceledException or TimeoutException:
                // Deadlines that are not the proxy client surface as cancellation/timeouts rarely,
                // but naming them keeps `other` from hiding a real class of stalled engine.
                return (CauseTimeout, null);
            default:
                return (CauseOther, null);
        }
    }

    /// <summary>
    /// Buckets a proxy status so a dashboard can group retryable overload apart from a bad key
    /// without reading raw wire bodies.
    /// </summary>
    public static string CauseOfStatus(int status) {
        // Examples: 402 gives insufficient_credits, 403 gives unauthorized, 503 gives
        // provider_error, and 404 gives other.
        return status switch {
            402 => CauseInsufficientCredits,
            401 or 403 => CauseUnauthorized,
            429 => CauseRateLimited,
            >= 500 and <= 599 => CauseProviderError,
            _ => CauseOther
        };
    }

    /// <summary>
    /// Pairs every activation failure with its stable reason and HTTP status. A server that returns
    /// a `{"error"}` body still has a real status; the transport is what lost the request.
    /// </summary>
    public static (string Reason, int? HttpStatus) ActivationReason(Exception failure) {
        switch (failure) {
            // Timeout is checked before status, so a timed-out activation reports timeout with a
            // null status even if a status was recorded.
            case ActivationException activation when activation.TimedOut:
                return (ReasonTimeout, null);
            case ActivationException { StatusCode: int status } activation:
                return (ReasonOfResponse(status, activation.ServerCode), status);
            case ActivationException { Kind: ActivationFailure.Network }:
                return (ReasonNetwork, null);
            // SessionReason returns Cause constants whose text equals ReasonNetwork,
            // ReasonUnauthorized and ReasonOther.
            case SupabaseAuthException auth:
                return (SessionReason(auth), null);
            case OperationCanceledException or TimeoutException:
                return (ReasonTimeout, null);
            default:
                return (ReasonOther, null);
        }
    }

    private static string ReasonOfResponse(int status, string? errorCode) {
        // A recognised server code wins over the status, so 500 with "unknown_tier" reports
        // unknown_tier.
        switch (errorCode) {
            case ReasonNoActiveSubscription: return ReasonNoActiveSubscription;
            case ReasonUnknownTier: return ReasonUnknownTier;
            case ReasonUnauthorized: return ReasonUnauthorized;
        }
        if (status is >= 500 and <= 599) {
            return ReasonServerError;
        }
        // A 2xx status without a recognised code means the body was not a usable activation, so
        // 200 gives invalid_token. 401 gives unauthorized and 404 gives other.
        return status switch {
            >= 200 and <= 299 => ReasonInvalidToken,
            401 => ReasonUnauthorized,
            _ => ReasonOther
        };
    }

    /// <summary>
    /// Starting activation has to have the user's own session, so a missing or expired cloud
    /// account is the cause rather than "other". <c>tokenFailure</c> is the
    /// <c>ProxyException.InnerException</c> that carries why.
    /// </summary>
    private static string SessionCause(Exception? tokenFailure) {
        // A NotSignedIn failure with no inner exception counts as unauthorized.
        if (tokenFailure == null) {
            return CauseUnauthorized;
        }
        return tokenFailure is SupabaseAuthException auth ? SessionReason(auth) : CauseOther;
    }

    private static string SessionReason(SupabaseAuthException auth) {
        // Network loss stays network; credential and session failures collapse to unauthorized.
        return auth.Kind switch {
            AuthFailure.Network => CauseNetwork,
            AuthFailure.InvalidCredentials or AuthFailure.NotSignedIn or AuthFailure.SessionRevoked => CauseUnauthorized,
            _ => CauseOther
        };
    }

    /// <summary>
    /// Invariant culture keeps http_status digits the same on every locale.
    /// </summary>
    private static string Status(int code) {
        return code.ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Catches every exception and logs only its type name. A dedupe claim made before a throwing
    /// Capture stays claimed, so that event is not sent again for the same key.
    /// </summary>
    private void Guard(Action capture) {
        try {
            capture();
        }
        catch (Exception ex) {
            _log?.Invoke($"Pricing telemetry skipped: {ex.GetType().Name}");
        }
    }
}
