/*
 * Sorts a failed or withheld voice into a cause, a reason string for app_events and, where there
 * is one, an HTTP status, and turns a finished report into localized text. Classify sends a thrown
 * exception through FromException, which may hand off to FromProxy and OfStatus, and sends a
 * message-only failure through keyword matching in FromMessage. The offline probe can only replace
 * a result that nothing else explained. The report record calls back into NoticeText and
 * ErrorText, so the words the reader gets always follow from the same cause that is counted.
 */
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Settings;
using System.Globalization;
using System.Net.WebSockets;
using System.Net.Http;
using System.Net.Sockets;

namespace LorvoLix.Core.Tts;

/// <summary>
/// One spoken selection that moved off the voice the reader asked for. Carries the words the
/// user is shown (a notice, or the reason an utterance could not be read at all) and the
/// <c>app_events</c> metadata logged for it.
/// </summary>
/// <param name="From">The voice that could not be reached, as the reader asked for it.</param>
/// <param name="Cause">What went wrong, named so it can be counted.</param>
/// <param name="Reason">One of <see cref="TtsFallbackReasons"/>.</param>
/// <param name="HttpStatus">The HTTP status when the refusal was one, otherwise <see langword="null"/>.</param>
/// <param name="Stage">Whether the refusal was known before any audio or only once synthesis began.</param>
/// <param name="LocalVoiceSpoke">Whether a voice actually spoke.</param>
/// <param name="Failure">The failure behind it, for logging, or <see langword="null"/>.</param>
/// <param name="ToFreeVoice">
/// Whether the voice that took over is a free one. This does not change
/// <see cref="FromMetered"/>, which still describes the voice that could not be reached.
/// </param>
public sealed record TtsFallbackReport(
    TtsEngineKind From,
    TtsFallbackCause Cause,
    string Reason,
    int? HttpStatus,
    TtsFallbackStage Stage,
    bool LocalVoiceSpoke,
    Exception Failure = null,
    bool ToFreeVoice = false)
{
    /// <summary>Whether the refusal came from the metered-voice service, as opposed to the device.</summary>
    public bool FromMetered => From is TtsEngineKind.QuavolioCloud or TtsEngineKind.Delta;

    /// <summary>The short line the reader hears or sees, already in the user's language.</summary>
    public string NoticeText() => TtsFallbackClassifier.NoticeText(this);

    /// <summary>
    /// The line for the status area when the selection could not be read at all, or when the
    /// engine could not be built.
    /// </summary>
    public string ErrorText() => TtsFallbackClassifier.ErrorText(this);
}

/// <summary>
/// The values written as <c>reason</c> on an <c>app_events</c> row, kept in one place.
/// </summary>
public static class TtsFallbackReasons
{
    /// <summary>
    /// Classify, OfRefusal and OfStatus return these as Reason. A status without a constant of its
    /// own is written through Http, for example 500 becomes "http_500".
    /// </summary>
    public const string Unauthorized = "unauthorized";
    public const string InsufficientCredits = "insufficient_credits";
    public const string RateLimited = "rate_limited";
    public const string Timeout = "timeout";
    public const string Offline = "offline";
    public const string NotEntitled = "not_entitled";
    public const string NotConfigured = "not_configured";
    public const string Other = "other";

    /// <summary>An HTTP status that has no name of its own - <c>http_<em>status</em></c>.</summary>
    public static string Http(int status) => "http_" + status.ToString(CultureInfo.InvariantCulture);
}

/// <summary>
/// Turns a refusal into the one structured <see cref="TtsFallbackReport"/>, and a report into
/// the words the user is shown. One place, because the notice a reader hears for "credit ran
/// out" and the metadata counted for it have to be the same event.
/// </summary>
public static class TtsFallbackClassifier
{
    /// <summary>The status a rejected websocket upgrade carries in its message.</summary>
    private static readonly System.Text.RegularExpressions.Regex UpgradeStatus = new(
        "status code '(\\d{3})'", System.Text.RegularExpressions.RegexOptions.Compiled
            | System.Text.RegularExpressions.RegexOptions.CultureInvariant);

    /// <summary>
    /// Classifies a failure of one voice.
    /// </summary>
    /// <param name="from">The voice that failed.</param>
    /// <param name="failure">What it threw, when it threw something; <see langword="null"/> on
    /// the message-only path the local voices use.</param>
    /// <param name="message">What it said, already shaped for the user.</param>
    /// <param name="online">Whether the connectivity probe says the network is up.</param>
    public static (TtsFallbackCause Cause, string Reason, int? Http) Classify(
        TtsEngineKind from, Exception failure, string message, bool online)
    {
        // This is the same rule as TtsFallbackReport.FromMetered. If the two differ, the counted
        // cause and the notice wording can disagree about which voice failed.
        var metered = from is TtsEngineKind.QuavolioCloud or TtsEngineKind.Delta;

        // A null failure means the caller only has a message to go on, so keyword matching
        // replaces reading the exception.
        (TtsFallbackCause Cause, string Reason, int? Http) classified = failure is null
            ? FromMessage(metered, message)
            : FromException(metered, failure);

        // No signal from the failure itself and no network: the call failed because it never
        // left the machine, which is what the reader needs to be told.
        if (!online && classified.Reason == TtsFallbackReasons.Other)
        {
            // For example, an InvalidOperationException that FromException leaves as (Unavailable,
            // "other") becomes (Offline, "offline") when online is false. No HTTP status is
            // reported.
            return (TtsFallbackCause.Offline, TtsFallbackReasons.Offline, null);
        }

        return classified;
    }

    /// <summary>The user-facing state of a selection withheld before any candidate could be weighed.</summary>
    public static (TtsFallbackCause Cause, string Reason) OfRefusal(
        TtsEngineKind from, TtsSelectionRefusal refusal)
    {
        // NotEntitled wins whatever the voice is. Any other refusal means signed out for a metered
        // voice and not configured for a local one.
        if (refusal == TtsSelectionRefusal.NotEntitled)
        {
            return (TtsFallbackCause.NotEntitled, TtsFallbackReasons.NotEntitled);
        }

        var metered = from is TtsEngineKind.QuavolioCloud or TtsEngineKind.Delta;
        return metered
            ? (TtsFallbackCause.SignedOut, TtsFallbackReasons.Unauthorized)
            : (TtsFallbackCause.Unavailable, TtsFallbackReasons.NotConfigured);
    }

    private static (TtsFallbackCause, string, int?) FromException(bool metered, Exception failure)
    {
        // A proxy failure is checked first, so its own status, timeout flag and Kind decide the
        // result before the generic exception checks can.
        if (failure is ProxyException proxy)
        {
            return FromProxy(proxy);
        }

        // Only the outermost exception is tested here. TaskCanceledException derives from
        // OperationCanceledException, so any cancellation is also counted as a timeout.
        if (failure is TimeoutException or OperationCanceledException)
        {
            return (TtsFallbackCause.TimedOut, TtsFallbackReasons.Timeout, null);
        }

        // A rejected upgrade on the hosted websocket surfaces as a WebSocketException whose text
        // carries the status, while the streamed POST names its status on an
        // HttpRequestException, so read the exception tree for both kinds.
        for (var walk = failure; walk is not null; walk = walk.InnerException)
        {
            // The outermost matching level wins. An HttpRequestException that has a status is read
            // here, before the check further down that treats one without a status as offline.
            if (walk is HttpRequestException { StatusCode: { } status })
            {
                return OfStatus(metered, (int)status);
            }

            // For example, a message containing "status code '401'" yields group "401", and
            // OfStatus(metered, 401) gives SignedOut for a metered voice. The pattern only
            // captures exactly three digits.
            if (walk is WebSocketException
                && UpgradeStatus.Match(walk.Message) is { Success: true } m
                && int.TryParse(m.Groups[1].Value, NumberStyles.None,
                    CultureInfo.InvariantCulture, out var upgradeStatus))
            {
                return OfStatus(metered, upgradeStatus);
            }

            if (walk is TimeoutException)
            {
                return (TtsFallbackCause.TimedOut, TtsFallbackReasons.Timeout, null);
            }

            // A socket error, or an HTTP failure that never got a status back, means the request
            // did not reach the service.
            if (walk is SocketException or HttpRequestException)
            {
                return (TtsFallbackCause.Offline, TtsFallbackReasons.Offline, null);
            }
        }

        // Nothing in the chain was recognised. Classify may still turn this result into Offline.
        return (TtsFallbackCause.Unavailable, TtsFallbackReasons.Other, null);
    }

    private static (TtsFallbackCause, string, int?) FromProxy(ProxyException proxy)
    {
        if (proxy.StatusCode is { } status)
        {
            // A status from the proxy is always read as a metered refusal, so 401, 403 and 402
            // keep their sign-in and credit meaning whatever the voice kind.
            return OfStatus(metered: true, status);
        }

        // A known status takes precedence over the timed-out flag.
        if (proxy.TimedOut)
        {
            return (TtsFallbackCause.TimedOut, TtsFallbackReasons.Timeout, null);
        }

        switch (proxy.Kind)
        {
            // A network failure, and a sign-in that could not be renewed because the network
            // is down, are the same offline notice.
            case ProxyFailure.Network:
            // This guarded case has to come before the plain NotSignedIn case below. Otherwise a
            // renewal that failed only for lack of network would be shown as signed out.
            case ProxyFailure.NotSignedIn when proxy.InnerException is SupabaseAuthException
                { Kind: AuthFailure.Network }:
                return (TtsFallbackCause.Offline, TtsFallbackReasons.Offline, null);

            case ProxyFailure.NotSignedIn:
            case ProxyFailure.Unauthorized:
                return (TtsFallbackCause.SignedOut, TtsFallbackReasons.Unauthorized, null);

            case ProxyFailure.InsufficientCredits:
                return (TtsFallbackCause.OutOfCredit, TtsFallbackReasons.InsufficientCredits, null);

            default:
                return (TtsFallbackCause.Unavailable, TtsFallbackReasons.Other, null);
        }
    }

    private static (TtsFallbackCause, string, int?) OfStatus(bool metered, int status)
    {
        // The sign-in and credit meanings apply only to metered voices. For example, a 403 from a
        // local voice falls to the last arm as (Unavailable, "http_403"). A 504 has the TimedOut
        // cause but keeps reason "http_504", and 429 is always "rate_limited". The status is
        // returned in every arm.
        return status switch
        {
            401 or 403 when metered =>
                (TtsFallbackCause.SignedOut, TtsFallbackReasons.Unauthorized, status),
            402 when metered =>
                (TtsFallbackCause.OutOfCredit, TtsFallbackReasons.InsufficientCredits, status),
            429 =>
                (TtsFallbackCause.Unavailable, TtsFallbackReasons.RateLimited, status),
            408 or 504 =>
                (TtsFallbackCause.TimedOut, TtsFallbackReasons.Http(status), status),
            _ =>
                (TtsFallbackCause.Unavailable, TtsFallbackReasons.Http(status), status),
        };
    }

    private static (TtsFallbackCause, string, int?) FromMessage(bool metered, string message)
    {
        // A null message is read as empty, so it matches no keyword and ends as Other.
        message ??= string.Empty;

        if (metered)
        {
            // Credit words are checked before sign-in words. A message that mentions both, such as
            // "sign in to add credit", is therefore counted as OutOfCredit. Local voices never
            // reach either check.
            if (Mentions(message, "credit") || Mentions(message, "402")
                || Mentions(message, "insufficient"))
            {
                return (TtsFallbackCause.OutOfCredit, TtsFallbackReasons.InsufficientCredits, null);
            }

            if (Mentions(message, "sign in") || Mentions(message, "signedin")
                || Mentions(message, "signedout") || Mentions(message, "401")
                || Mentions(message, "unauthor"))
            {
                return (TtsFallbackCause.SignedOut, TtsFallbackReasons.Unauthorized, null);
            }
        }

        // Timeout words are checked before "offline", so a message that contains both is counted
        // as a timeout.
        if (Mentions(message, "timed out") || Mentions(message, "timeout"))
        {
            return (TtsFallbackCause.TimedOut, TtsFallbackReasons.Timeout, null);
        }

        if (Mentions(message, "offline"))
        {
            return (TtsFallbackCause.Offline, TtsFallbackReasons.Offline, null);
        }

        return (TtsFallbackCause.Unavailable, TtsFallbackReasons.Other, null);
    }

    /// <summary>
    /// This is an ordinal, case-insensitive substring test, so "Timeout" and "TIMED OUT" both
    /// match.
    /// </summary>
    private static bool Mentions(string haystack, string needle)
        => haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);

    /// <summary>The line the reader hears or sees when a selection moved off the metered voice.</summary>
    internal static string NoticeText(TtsFallbackReport report)
    {
        // The free-voice flag is checked before the cause. When a free voice takes over, the
        // reader never gets the Windows-voice wording, even for a local source.
        if (report.ToFreeVoice)
        {
            return FreeVoiceNotice(report);
        }

        // Offline is named for any source. Credit and sign-in causes are named only when the
        // metered voice failed. Any other cause from a metered voice gets the premium line, and
        // anything else gets the generic line.
        return report.Cause switch
        {
            TtsFallbackCause.Offline =>
                Loc.L("No internet connection. Continuing with the voice built into Windows."),

            TtsFallbackCause.OutOfCredit when report.FromMetered =>
                Loc.L("Your reading credit ran out. Continuing with the voice built into Windows."),

            TtsFallbackCause.SignedOut when report.FromMetered =>
                Loc.L("You are signed out. Continuing with the voice built into Windows."),

            _ when report.FromMetered =>
                Loc.L("The premium voice could not be reached. Continuing with the voice built into Windows."),

            _ =>
                Loc.L("The voice could not be reached. Continuing with the voice built into Windows."),
        };
    }

    /// <summary>The notice for when a free voice - rather than Windows' own - takes over.</summary>
    private static string FreeVoiceNotice(TtsFallbackReport report)
    {
        // No FromMetered check is made here. TimedOut, NotEntitled and Unavailable all get the
        // premium-voice line.
        return report.Cause switch
        {
            TtsFallbackCause.Offline =>
                Loc.L("No internet connection. Continuing with the free voice, on this computer."),

            TtsFallbackCause.OutOfCredit =>
                Loc.L("Your reading credit ran out. Continuing with the free voice."),

            TtsFallbackCause.SignedOut =>
                Loc.L("You are signed out. Continuing with the free voice."),

            _ => Loc.L("The premium voice could not be reached. Continuing with the free voice."),
        };
    }

    /// <summary>The message for when a selection cannot be read by any voice at all.</summary>
    internal static string ErrorText(TtsFallbackReport report)
    {
        // FromMetered is not consulted, so every cause gets the same wording whatever voice
        // failed. The trial arm sits above the general credit arm and reads CreditAdvice.IsTrial
        // at the time the text is built. Unavailable and any other cause fall to the last arm.
        return report.Cause switch
        {
            TtsFallbackCause.SignedOut =>
                Loc.L("You are signed out, so the premium voice can't read. "
                    + "Sign in again in Settings ▸ Account."),

            TtsFallbackCause.OutOfCredit when CreditAdvice.IsTrial =>
                Loc.L("The free trial's premium-voice words are used up. Choose another voice "
                    + "in Settings, or choose a plan on the website."),

            TtsFallbackCause.OutOfCredit =>
                Loc.L("Your reading credit ran out, so the premium voice can't read. "
                    + "You can top up in Settings ▸ Account."),

            TtsFallbackCause.Offline =>
                Loc.L("There is no internet connection, and the voice needs one. "
                    + "Check your connection and try again."),

            TtsFallbackCause.TimedOut =>
                Loc.L("The voice service timed out. Check your connection and try again."),

            TtsFallbackCause.NotEntitled =>
                Loc.L("Your plan doesn't include this voice. Choose another voice in Settings."),

            _ =>
                Loc.L("The online voice is unavailable right now. Try again in a few minutes."),
        };
    }
}
