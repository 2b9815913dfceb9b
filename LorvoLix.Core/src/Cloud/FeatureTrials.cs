/*
 * Tracks per-account free-trial counters for premium features, fed from two sources: the JSON body
 * of a 403 refusal, which PlanRequired.Parse reads and FeatureTrialCounts.Note applies, and the
 * remaining-count header on a 200 response, which NoteResponse passes to NoteRemaining.
 * FeatureTrialCounts guards all of its state with one lock. Changing the account or calling Reset
 * clears that state and advances an epoch. A background read should take Epoch before it starts
 * and then store through the epoch-checked Replace, so that counts fetched for an earlier account
 * are dropped.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using LorvoLix.Core.Licensing;
using LorvoLix.Core.Tts.Cloud;

namespace LorvoLix.Core.Cloud;

/// <summary>One premium feature's per-account trial counter, as the proxy last reported it. <paramref name="Included"/>
/// is the flag the proxy sets when the feature's calls are not metered for the account.</summary>
public sealed record FeatureTrial(bool Included, int Used, int Cap, int Remaining)
{
    /// <summary>
    /// The arguments run used, cap, remaining, then included, unlike the primary constructor, and
    /// each count is raised to zero, so a used of -3 is stored as 0.
    /// </summary>
    public FeatureTrial(int used, int cap, int remaining, bool included = false)
        : this(included, Math.Max(0, used), Math.Max(0, cap), Math.Max(0, remaining)) { }

    /// <summary>Reads one counter out of a <c>trial</c> object.</summary>
    public static FeatureTrial? Parse(global::System.Text.Json.JsonElement element)
    {
        // A trial value that is not an object yields no counter, so the refusal carries a null
        // Trial.
        if (element.ValueKind != global::System.Text.Json.JsonValueKind.Object) return null;

        var used = Int(element, "used");
        var cap = Int(element, "cap");
        var remaining = Int(element, "remaining");
        // All three counts are required: if any one is missing or is not a number, the whole
        // counter is dropped rather than filled in.
        if (used is null || cap is null || remaining is null) return null;

        // Strict true: any other shape is treated as metered.
        var included = element.TryGetProperty("included", out var flag) && flag.ValueKind == global::System.Text.Json.JsonValueKind.True;
        // Because the arguments are ints, this resolves to the clamping constructor, so negative
        // counts from the proxy are stored as zero.
        return new(used.Value, cap.Value, remaining.Value, included);
    }

    /// <summary>A whole count, or null if the name is absent or the value is not a finite number.</summary>
    private static int? Int(global::System.Text.Json.JsonElement element, string name)
    {
        // The value is read as a double, so a fractional count such as 2.6 is accepted and rounded
        // rather than rejected.
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != global::System.Text.Json.JsonValueKind.Number
            || !value.TryGetDouble(out var number) || !double.IsFinite(number)) return null;

        // Math.Round rounds halves to even, so 2.5 becomes 2 and 3.5 becomes 4. The value is
        // clamped before the cast so that a value such as 1e12 becomes int.MaxValue.
        return (int)Math.Clamp(Math.Round(number), int.MinValue, int.MaxValue);
    }
}

/// <summary>
/// A `403 plan_required` refusal, which is what a premium call the account is not entitled to comes back as.
/// </summary>
/// <param name="Feature">The feature the refusal is about, or null when the body does not name one this client knows
/// about.</param>
/// <param name="RequiredPlan">The plan read from the proxy's own `required_plan` field.</param>
/// <param name="Trial">The body's `trial` counter, or null when the body carries none.</param>
public sealed record PlanRequired(PremiumFeature? Feature, SubscriptionPlan? RequiredPlan, FeatureTrial? Trial)
{
    /// <summary>The <c>error</c> value of this body.</summary>
    public const string ErrorName = "plan_required";

    /// <summary>
    /// Reads a refusal out of a completed response. Only a <c>403</c> body whose <c>error</c> is <c>plan_required</c>
    /// counts.
    /// </summary>
    public static PlanRequired? Parse(int status, string body)
    {
        // Any status other than 403, or a blank body, returns null without parsing.
        if (status != 403 || string.IsNullOrWhiteSpace(body)) return null;

        try
        {
            // The document is disposed when the method returns, so every value needed is copied
            // out into the record before then.
            using var document = global::System.Text.Json.JsonDocument.Parse(body);
            var root = document.RootElement;
            if (root.ValueKind != global::System.Text.Json.JsonValueKind.Object) return null;
            // The error value must equal plan_required exactly, by ordinal comparison. Any other
            // error, or a non-string error, means this is not a refusal.
            if (!root.TryGetProperty("error", out var error)
                || error.ValueKind != global::System.Text.Json.JsonValueKind.String || error.GetString() != ErrorName)
            {
                return null;
            }

            // A feature name this client does not know gives a refusal with a null Feature rather
            // than no refusal at all. Note then ignores such a refusal.
            return new(
                Feature: FeatureTrials.FeatureNamed(Text(root, "feature")),
                RequiredPlan: SubscriptionPlans.Tier(Text(root, "required_plan")),
                Trial: root.TryGetProperty("trial", out var trial) ? FeatureTrial.Parse(trial) : null);
        }
        catch (global::System.Text.Json.JsonException)
        {
            // Malformed JSON is treated the same as a body that is not a refusal.
            return null;
        }
    }

    /// <summary>A string field's value, or null when the name is absent or the value is not a string.</summary>
    internal static string? Text(global::System.Text.Json.JsonElement root, string name)
        => root.TryGetProperty(name, out var value) && value.ValueKind == global::System.Text.Json.JsonValueKind.String ? value.GetString() : null;
}

/// <summary>
/// A <c>403 plan_required</c> response, surfaced as an exception. It carries the refusal read from the response,
/// ready to be handed to <see cref="FeatureTrialCounts.Note(PlanRequired)"/>.
/// </summary>
public sealed class PlanRequiredException(PlanRequired refusal) : Exception("plan_required")
{
    /// <summary>The refusal exactly as the proxy wrote it.</summary>
    public PlanRequired Refusal { get; } = refusal;
}

/// <summary>
/// The premium features the per-feature free trial covers, the headers involved, and the `/healthz` feature that says
/// the proxy supports the trial.
/// </summary>
public static class FeatureTrials
{
    /// <summary>
    /// The feature name a <c>/healthz</c> body lists when the proxy carries the per-feature trial.
    /// </summary>
    public const string HealthzFeature = "feature_trials";

    /// <summary>The header carrying the remaining count after a successful premium call.</summary>
    public const string RemainingHeader = "x-trial-remaining";

    /// <summary>The header naming the trial run of a call.</summary>
    public const string RunHeader = "x-trial-run";

    /// <summary>
    /// The premium feature a trial key names, or null for anything else. Case-sensitive.
    /// </summary>
    public static PremiumFeature? FeatureNamed(string? name) =>
        name is { Length: > 0 } && char.IsLetter(name[0])
        && Enum.TryParse<PremiumFeature>(name, ignoreCase: false, out var feature)
        && Enum.IsDefined(feature)
            ? feature
            : null;

    /// <summary>
    /// Whether a <c>/healthz</c> body advertises the per-feature trial. False on a null or unreadable body.
    /// </summary>
    public static bool AdvertisesTrials(string? healthzBody)
    {
        var features = ProxyCapabilities.FeaturesOf(healthzBody);
        // The match is ordinal and exact, so a differently cased name does not count as
        // advertising the trial.
        return features is not null && features.Contains(HealthzFeature, StringComparer.Ordinal);
    }

    /// <summary>
    /// The premium features the trial counts.
    /// </summary>
    public static readonly IReadOnlyList<PremiumFeature> Features =
    [
        PremiumFeature.DictationCleanup,
        PremiumFeature.Summary,
        PremiumFeature.Proofread,
        PremiumFeature.DocumentImport,
        PremiumFeature.SaveToAudio,
    ];
}

/// <summary>
/// Per-feature free-trial counters. Each premium feature has its own counter, and the remaining count comes back on
/// successful responses, so these numbers stay current without a separate request.
/// </summary>
public sealed class FeatureTrialCounts
{
    /// <summary>
    /// Guards every field below. The methods whose names end in Locked expect the caller to already
    /// hold it.
    /// </summary>
    private readonly object _lock = new();
    private readonly Dictionary<PremiumFeature, FeatureTrial> _counts = [];
    /// <summary>
    /// Features whose cap was derived locally from FeatureGate.FreeTries, not reported by the
    /// proxy. KnowsCap reports false for these.
    /// </summary>
    private readonly HashSet<PremiumFeature> _capGuessed = [];
    private bool? _supportsTrials;
    /// <summary>
    /// Null until the first UseAccount call, so that first call always counts as a change and
    /// advances the epoch.
    /// </summary>
    private string? _account;
    /// <summary>
    /// Increases by one on every forget and is never reset, so an epoch taken before a forget never
    /// matches again.
    /// </summary>
    private long _epoch;
    private SubscriptionPlan? _serverTier;

    /// <summary>The current account epoch. <see cref="Reset"/> and a change of account each advance it; a read
    /// snapshots it first and may store its result only if it still holds.</summary>
    public long Epoch { get { lock (_lock) return _epoch; } }

    /// <summary>
    /// Forgets everything held about the counts and advances the epoch, so a fetch still in flight when this runs
    /// cannot store its counts afterwards.
    /// </summary>
    public void Reset() { lock (_lock) ForgetLocked(); }

    /// <summary>
    /// Adopts a signed-in name as the account the counts belong to, forgetting what was known when that name differs
    /// from the one already held. Returns whether anything was forgotten.
    /// </summary>
    public bool UseAccount(string account)
    {
        lock (_lock)
        {
            // The comparison is ordinal, so names that differ only in case are treated as
            // different accounts.
            if (string.Equals(_account, account, StringComparison.Ordinal)) return false;
            _account = account;
            ForgetLocked();
            return true;
        }
    }

    /// <summary>Forgets what the counts knew. The caller holds <see cref="_lock"/>.</summary>
    private void ForgetLocked()
    {
        _capGuessed.Clear();
        _counts.Clear();
        _supportsTrials = null;
        _serverTier = null;
        // Advancing the epoch here is what makes a Replace carrying an older epoch return false.
        _epoch++;
    }

    /// <summary>Whether a feature's count is known and its cap was not guessed locally.</summary>
    public bool KnowsCap(PremiumFeature feature) { lock (_lock) return _counts.ContainsKey(feature) && !_capGuessed.Contains(feature); }

    /// <summary>The counter last recorded for a feature, or null when nothing has been learned about it yet.</summary>
    public FeatureTrial? this[PremiumFeature feature] { get { lock (_lock) return _counts.GetValueOrDefault(feature); } }

    /// <summary>Whether the proxy supports the trial. Null means unknown.</summary>
    public bool? SupportsTrials
    {
        get { lock (_lock) return _supportsTrials; }
        set { lock (_lock) _supportsTrials = value; }
    }

    /// <summary>Records counts, replacing any guessed cap for the features they cover.</summary>
    public void Replace(IReadOnlyDictionary<PremiumFeature, FeatureTrial> fresh)
    {
        // This overload does not check the epoch and does not touch the server tier.
        lock (_lock) foreach (var (feature, trial) in fresh) SetLocked(feature, trial);
    }

    /// <summary>Records one feature's counter. The caller holds <see cref="_lock"/>.</summary>
    private void SetLocked(PremiumFeature feature, FeatureTrial trial)
    {
        // The whole counter is overwritten, including its Included flag.
        _counts[feature] = trial;
        // Once a cap has been stored this way, KnowsCap reports true for the feature.
        _capGuessed.Remove(feature);
    }

    /// <summary>Like <see cref="Replace(IReadOnlyDictionary{PremiumFeature, FeatureTrial})"/>, but only if the account
    /// epoch still holds; `false` otherwise, leaving things untouched.</summary>
    public bool Replace(IReadOnlyDictionary<PremiumFeature, FeatureTrial> fresh, long epoch)
        => Replace(fresh, epoch, null);

    /// <summary>The tier the proxy last reported for the account, or null when unknown.</summary>
    public SubscriptionPlan? ServerTier { get { lock (_lock) return _serverTier; } }

    /// <summary>Records counts together with the tier they were read beside, as one atomic step, but only if the
    /// account epoch still holds. A null tier leaves the known tier as it is.</summary>
    public bool Replace(IReadOnlyDictionary<PremiumFeature, FeatureTrial> fresh, long epoch, SubscriptionPlan? tier)
    {
        lock (_lock)
        {
            // When the epoch no longer matches, nothing is written, not even the tier.
            if (epoch != _epoch) return false;
            foreach (var (feature, trial) in fresh) SetLocked(feature, trial);
            // A null tier keeps the previously known tier, so one read that omits the tier does
            // not erase it.
            if (tier is not null) _serverTier = tier;
            return true;
        }
    }

    /// <summary>Applies a remaining-count header (see <see cref="FeatureTrials.RemainingHeader"/>). It says what is
    /// left, not what has been used, so the used half is rebuilt against the known cap, or a guessed one the first
    /// time the feature is seen.</summary>
    public void NoteRemaining(string? header, PremiumFeature feature)
    {
        // A missing or non-integer header is ignored. Surrounding whitespace is trimmed first, so
        // " 3 " parses as 3, and a negative value also parses.
        if (!int.TryParse(header?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var remaining)) return;
        lock (_lock)
        {
            _supportsTrials = true; // only the proxy writes this header
            // On the first sighting of a feature, with FreeTries 5 and a header of 3, the guessed
            // cap is 5 and used is 2. With no FreeTries, the cap is 3 and used is 0. A header of 7
            // against FreeTries 5 raises the guessed cap to 7.
            if (!_counts.TryGetValue(feature, out var known))
            {
                // The guessed cap is the feature's free tries, never below what this header alone implies.
                var cap = Math.Max(remaining, FeatureGate.FreeTries(feature) ?? remaining);
                known = new FeatureTrial(cap - remaining, cap, remaining);
                _capGuessed.Add(feature);
            }

            // A negative header, such as -2, is recorded as 0 remaining.
            var clamped = Math.Max(0, remaining);
            // Included is forced false because a remaining count means the call was metered. For
            // example, with known Used 1 and Cap 5, a header of 2 gives Used max(1, 3) = 3.
            _counts[feature] = known with
            {
                Included = false,
                Remaining = clamped,

                // Never lowers the used count already known.
                Used = Math.Max(known.Used, known.Cap - clamped),
            };
        }
    }

    /// <summary>
    /// Applies the counter a refusal reported. When the refusal carries no counter, the feature is recorded as used
    /// up against the cap already known, or zero.
    /// </summary>
    public void Note(PlanRequired refusal)
    {
        // A refusal for a feature this client does not know changes nothing, not even
        // SupportsTrials.
        if (refusal.Feature is not { } feature) return;

        lock (_lock)
        {
            _supportsTrials = true;
            // The cap is taken first from the refusal's counter, then from the counter already
            // known for the feature, and otherwise is 0.
            var cap = refusal.Trial?.Cap ?? _counts.GetValueOrDefault(feature)?.Cap ?? 0;
            // With no counter in the refusal and a known cap of 5, the feature is stored as 5
            // used, cap 5, 0 remaining.
            _counts[feature] = refusal.Trial ?? new(used: cap, cap: cap, remaining: 0);
            // When the refusal carries no counter, any guessed-cap mark for the feature stays as
            // it was.
            if (refusal.Trial is not null) _capGuessed.Remove(feature);
        }
    }

    /// <summary>Whether a feature's last recorded counter is metered and at zero.</summary>
    public bool IsUsedUp(PremiumFeature feature) => this[feature] is var t && t is { Included: false } && t.Remaining == 0;

    /// <summary>
    /// Applies the remaining-count header of a successful response.
    /// </summary>
    public void NoteResponse(HttpResponseMessage response, PremiumFeature feature)
    {
        // Only status 200 is read. Other success codes such as 201 or 204 leave the counts alone.
        if (response.StatusCode != System.Net.HttpStatusCode.OK) return;
        // Only the first value of the header is used. A missing header passes null, which
        // NoteRemaining ignores.
        NoteRemaining(response.Headers.TryGetValues(FeatureTrials.RemainingHeader, out var values) ? values.FirstOrDefault() : null, feature);
    }
}

/// <summary>
/// The decision at the start of one premium call: whether it counts against the feature's trial or is included.
/// </summary>
public abstract record TrialUseDecision
{
    /// <summary>The call counts against the feature's free trial.</summary>
    public sealed record Trial(FeatureTrial Count) : TrialUseDecision;

    /// <summary>The call does not spend the trial.</summary>
    public sealed record Included : TrialUseDecision;
}

/// <summary>A failure of a premium call related to the free trial.</summary>
public sealed class TrialsException(TrialsFailure kind, string? message = null, Exception? inner = null)
    : Exception(message ?? kind.ToString(), inner)
{
    /// <summary>
    /// The property is get-only, so it can be assigned only while the exception is being
    /// constructed.
    /// </summary>
    public TrialsFailure Kind { get; } = kind;
}
