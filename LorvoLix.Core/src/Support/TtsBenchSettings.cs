/*
 * Builds the benchmark settings from a caller-supplied lookup function, so tests can pass a
 * dictionary instead of the real environment. The token is checked first, then the proxy, and
 * either failure returns null with an error message. Tier, flags and speed never fail;
 * unrecognised values fall back to their defaults.
 */
using LorvoLix.Core.Cloud;
using LorvoLix.Core.Tts.Cloud;

namespace LorvoLix.Core.Support;

/// <summary>
/// Settings for the text-to-speech benchmark, read once from the environment
/// before anything runs.
///
/// Env surface:
/// <list type="bullet">
/// <item><c>QUAVOLIO_BENCH_TOKEN</c> — the token (required).</item>
/// <item><c>QUAVOLIO_BENCH_PROXY</c> — a URL the proxy allowlist permits (see
///   <c>CloudConfig.AllowedProxyUrl</c>); wins over <c>QUAVOLIO_PROXY_URL</c>.</item>
/// <item><c>QUAVOLIO_BENCH_TIER=best</c> — the Best tier; otherwise Default.</item>
/// <item><c>QUAVOLIO_BENCH_LEGACY=1</c> — sets Legacy.</item>
/// <item><c>QUAVOLIO_BENCH_PREWARM=1</c> — sets Prewarm (default off).</item>
/// <item><c>QUAVOLIO_BENCH_SPEED</c> — read-speed multiplier; default 1.0.</item>
/// </list>
/// </summary>
public sealed record TtsBenchSettings(
    string Token,
    ProxyTtsTier Tier,
    bool Legacy,
    Uri ProxyUrl,
    bool Prewarm,
    double Speed)
{
    /// <summary>
    /// Reads and validates the environment. Returns null with
    /// <paramref name="error"/> set when the token is missing or
    /// <c>QUAVOLIO_BENCH_PROXY</c> is not an allow-listed host.
    /// </summary>
    public static TtsBenchSettings? FromEnvironment(Func<string, string?> env, out string? error)
    {
        error = null;
        var token = env("QUAVOLIO_BENCH_TOKEN");
        // Only null or empty is rejected here; this is the one required variable.
        if (string.IsNullOrEmpty(token)) { error = "QUAVOLIO_BENCH_TOKEN is not set"; return null; }
        var proxyRaw = env("QUAVOLIO_BENCH_PROXY");
        Uri proxy;
        // A blank or whitespace-only QUAVOLIO_BENCH_PROXY counts as unset, and the URL then comes from
        // QUAVOLIO_PROXY_URL through CloudConfig.ProxyUrlFrom.
        if (string.IsNullOrWhiteSpace(proxyRaw))
            proxy = CloudConfig.ProxyUrlFrom(env("QUAVOLIO_PROXY_URL"));
        else
        {
            // A null result means the URL was refused; per the error text, allowLocal lets plain
            // http through for localhost.
            var allowed = CloudConfig.AllowedProxyUrl(proxyRaw, allowLocal: true);
            if (allowed is null) { error = "QUAVOLIO_BENCH_PROXY is not one of our proxy hosts over https (or http on localhost)"; return null; }
            proxy = allowed;
        }
        // An exact, case-sensitive match, so "Best" or "BEST" give the Default tier; Legacy and
        // Prewarm likewise need exactly "1", so "true" leaves them off.
        var tier = env("QUAVOLIO_BENCH_TIER") == "best" ? ProxyTtsTier.Best : ProxyTtsTier.Default;
        // Speed is parsed with the invariant culture, so "1.5" gives 1.5 while "1,5" fails and
        // gives 1.0. Zero, negative values, NaN and Infinity all fall back to 1.0.
        return new TtsBenchSettings(
            token,
            tier,
            Legacy: env("QUAVOLIO_BENCH_LEGACY") == "1",
            proxy,
            Prewarm: env("QUAVOLIO_BENCH_PREWARM") == "1",
            Speed: double.TryParse(env("QUAVOLIO_BENCH_SPEED"), System.Globalization.NumberStyles.Float,
                       System.Globalization.CultureInfo.InvariantCulture, out var sp) && sp > 0 && double.IsFinite(sp)
                ? sp : 1.0);
    }

    /// <summary>
    /// Replaces the default record ToString, which would list every property, so that Token stays
    /// out of anything that prints the settings; Speed uses the invariant culture so it always
    /// prints with a dot.
    /// </summary>
    public override string ToString() =>
        $"TtsBenchSettings {{ Tier = {Tier}, Legacy = {Legacy}, ProxyUrl = {ProxyUrl}, " +
        $"Prewarm = {Prewarm}, Speed = {Speed.ToString(System.Globalization.CultureInfo.InvariantCulture)} }}";
}
