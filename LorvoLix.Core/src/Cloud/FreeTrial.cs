/*
 * The free trial as the service reports it. The trial's end travels as ISO 8601 text, in the
 * activation answer and in the secret store, and ParseEndsAt and FormatEndsAt read and write it. A
 * refusal rides on the no-subscription answer and ParseRefusal reads it. The rest turns the end and
 * the remaining credit into the lines the tray, the account panel and setup show, and picks the
 * subscription wall and its face from the account's trial facts. Nothing here grants a trial: the
 * end comes only from the service.
 */
using System.Globalization;
using System.Text.Json;
using LorvoLix.Core.Localization;
using LorvoLix.Core.Tts.Cloud;

namespace LorvoLix.Core.Cloud;

public static class FreeTrial
{
    /// <summary>Characters in an average word with its space, for counting premium-voice words.</summary>
    public const int CharactersPerWord = 6;

    /// <summary>The trial's end from its stored or transmitted text; null when absent or unreadable.</summary>
    public static DateTimeOffset? ParseEndsAt(string? text) =>
        DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var ends)
            ? ends
            : null;

    /// <summary>The round-trip UTC form ParseEndsAt reads back.</summary>
    public static string FormatEndsAt(DateTimeOffset endsAt) =>
        endsAt.ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);

    /// <summary>A trial runs until its end, which is excluded.</summary>
    public static bool IsActive(DateTimeOffset? endsAt, DateTimeOffset now) => endsAt is { } ends && now < ends;

    /// <summary>
    /// The trial refusal a no-subscription body names in <c>trialRefusal</c>: null when it names
    /// none, <see cref="TrialRefusal.Other"/> for a reason this build does not know.
    /// </summary>
    public static TrialRefusal? ParseRefusal(string? body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body ?? "");
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("trialRefusal", out var reason)
                || reason.ValueKind != JsonValueKind.String)
                return null;
            return reason.GetString() switch
            {
                "used" => TrialRefusal.Used,
                "mailbox_used" => TrialRefusal.MailboxUsed,
                "device_used" => TrialRefusal.DeviceUsed,
                "not_eligible" => TrialRefusal.NotEligible,
                "daily_cap" => TrialRefusal.DailyCap,
                "unconfirmed" => TrialRefusal.Unconfirmed,
                "disposable_email" => TrialRefusal.DisposableEmail,
                _ => TrialRefusal.Other,
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>The words the trial's remaining credit reads in the premium voice; never negative.</summary>
    public static int PremiumWords(decimal credits) =>
        CreditPricing.ToInt(Math.Floor(CreditPricing.CharactersFor(credits, ProxyTtsTier.Best) / CharactersPerWord));

    /// <summary>A count as the reader sees it: grouped, and rounded to hundreds above a thousand.</summary>
    public static string Number(int count) =>
        (count >= 1000 ? count / 100 * 100 : count).ToString("N0", CultureInfo.CurrentCulture);

    public static string PremiumWordsLeftPhrase(decimal credits) =>
        Loc.L("About {0} words left in the premium voice", Number(PremiumWords(credits)));

    /// <summary>The tray's line: the time left, or that the trial has ended.</summary>
    public static string ShortLine(DateTimeOffset endsAt, DateTimeOffset now) =>
        IsActive(endsAt, now) ? Loc.L("Free trial: {0} left", TimeLeft(endsAt - now)) : Loc.L("Free trial ended");

    /// <summary>The account panel's plan line, in the same words as the tray.</summary>
    public static string BannerLine(DateTimeOffset endsAt, DateTimeOffset now) => ShortLine(endsAt, now);

    /// <summary>The day the trial ends, in the reader's own date format.</summary>
    public static string EndDescription(DateTimeOffset endsAt) =>
        endsAt.ToLocalTime().ToString("D", CultureInfo.CurrentCulture);

    /// <summary>
    /// "2 days and 3 hours", "5 hours", "40 minutes": the largest unit and, under a week, the next
    /// one when it is not zero.
    /// </summary>
    public static string TimeLeft(TimeSpan left)
    {
        if (left.TotalDays >= 1)
        {
            var days = (int)left.TotalDays;
            var daysText = Count(days, "1 day", "2 days", "{0} days");
            return days < 7 && left.Hours > 0 ? Loc.L("{0} and {1}", daysText, Hours(left.Hours)) : daysText;
        }
        if (left.TotalHours >= 1) return Hours((int)left.TotalHours);
        var minutes = Math.Max(1, (int)Math.Ceiling(left.TotalMinutes));
        return minutes == 1 ? Loc.L("1 minute") : Loc.L("{0} minutes", minutes);
    }

    private static string Hours(int hours) => Count(hours, "1 hour", "2 hours", "{0} hours");

    private static string Count(int n, string one, string two, string many) =>
        n == 1 ? Loc.L(one) : n == 2 ? Loc.L(two) : Loc.L(many, n);

    /// <summary>
    /// Opens the plans page once for an ended trial: after its end, while the wall stands, and
    /// only if this end was not noticed before.
    /// </summary>
    public static bool ShouldOpenPlansPage(DateTimeOffset? endsAt, DateTimeOffset now, bool gateAllows, string? lastNoticed) =>
        endsAt is { } ends && !IsActive(ends, now) && !gateAllows && lastNoticed != FormatEndsAt(ends);

    /// <summary>
    /// Which wall to show: the ended trial's once there was one, the trial offer while the service
    /// offers one this account and machine can still take, and the plain wall otherwise.
    /// <paramref name="resolved"/> is false while a signed-in account's activation has not answered.
    /// </summary>
    public static SubscriptionWallKind ChooseWall(DateTimeOffset? trialEndsAt, bool trialOffered, bool trialUsedHere,
        TrialRefusal? refusal, bool resolved)
    {
        if (trialEndsAt is not null) return SubscriptionWallKind.TrialEnded;
        return resolved && trialOffered && !trialUsedHere && refusal is null
            ? SubscriptionWallKind.TrialOffer
            : SubscriptionWallKind.Standard;
    }

    /// <summary>The face the wall opens on: the ended trial, sign-in for a signed-out person, else subscribe.</summary>
    public static SubscriptionWallFace ChooseFace(SubscriptionWallKind kind, bool signedIn, TrialRefusal? refusal) =>
        kind == SubscriptionWallKind.TrialEnded || refusal == TrialRefusal.Used ? SubscriptionWallFace.TrialEnded
        : !signedIn ? SubscriptionWallFace.SignIn
        : SubscriptionWallFace.Subscribe;

    /// <summary>Why no trial was given, in the reader's words; null when none was refused.</summary>
    public static string? RefusalNote(TrialRefusal? refusal) => refusal switch
    {
        null => null,
        TrialRefusal.Used or TrialRefusal.MailboxUsed or TrialRefusal.DeviceUsed =>
            Loc.L("The free trial has already been used. To keep reading, choose a plan on the website."),
        TrialRefusal.NotEligible =>
            Loc.L("The free trial is for new accounts. To keep reading, choose a plan on the website."),
        TrialRefusal.DailyCap =>
            Loc.L("No more free trials can start today. Try again tomorrow, or choose a plan on the website."),
        TrialRefusal.Unconfirmed =>
            Loc.L("Confirm your email address first (we sent you a link), then check again."),
        TrialRefusal.DisposableEmail =>
            Loc.L("The free trial needs a permanent email address. Sign in with another address, or choose a plan on the website."),
        _ => Loc.L("If you have already used the free trial, you can choose a plan on the website."),
    };
}
