/*
 * Sends the feedback form's message to the control plane's contact endpoint and lists why sending
 * it failed: no answer (Network), too many messages (429, RateLimited) or any other refusal
 * (Server), with the server's own message when its reply carries one. It also names which
 * subscription wall to show and which face it opens on, where both enums have a TrialEnded member.
 */
using System.Net.Http.Json;
using System.Text.Json;

namespace LorvoLix.Core.Cloud;

/// <summary>
/// Posts one contact message, <c>{name, email, subject, message}</c>, to <c>api/contact</c> on the
/// control plane. No sign-in is needed: the reply address is the way back.
/// </summary>
public sealed class ContactClient
{
    private readonly Uri _baseUrl;
    private readonly HttpClient _http;

    public ContactClient(Uri? baseUrl = null, HttpClient? http = null)
    {
        _baseUrl = baseUrl ?? CloudConfig.ControlPlaneUrl;
        _http = http ?? new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
    }

    /// <summary>Sends the message; throws <see cref="ContactException"/> when it was not taken.</summary>
    public async Task SendAsync(string name, string email, string subject, string message, CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Post, new Uri(_baseUrl, "api/contact"))
        {
            Content = JsonContent.Create(new Dictionary<string, string>
            {
                ["name"] = name, ["email"] = email, ["subject"] = subject, ["message"] = message,
            }),
        };
        HttpResponseMessage resp;
        try
        {
            resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            throw new ContactException(ContactFailure.Network, null, ex);
        }
        using (resp)
        {
            if (resp.IsSuccessStatusCode) return;
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            throw new ContactException(
                (int)resp.StatusCode == 429 ? ContactFailure.RateLimited : ContactFailure.Server,
                ServerMessage(body));
        }
    }

    /// <summary>The reply's <c>message</c> string, or null for a body that is not such JSON.</summary>
    private static string? ServerMessage(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                ? m.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>Thrown by <see cref="ContactClient.SendAsync"/> when the message was not taken.</summary>
public sealed class ContactException(ContactFailure kind, string? serverMessage = null, Exception? inner = null)
    : Exception(serverMessage ?? kind.ToString(), inner)
{
    public ContactFailure Kind { get; } = kind;

    /// <summary>What the server said about the refusal, shown as it is; null when it said nothing.</summary>
    public string? ServerMessage { get; } = serverMessage;
}

public enum ContactFailure
{
    Network,
    RateLimited,
    Server,
}

/// <summary>
/// Which subscription wall is shown.
/// </summary>
public enum SubscriptionWallKind
{
    /// <summary>The plain subscription wall.</summary>
    Standard,
    /// <summary>The wall that offers the trial.</summary>
    TrialOffer,
    /// <summary>The wall shown once the trial has ended.</summary>
    TrialEnded,

    // The same walls under the names the app gives them.
    TridentSubscriptionRequired = Standard,
    TridentSubscriptionRequiredTrialAvailable = TrialOffer,
}

/// <summary>
/// Which face the subscription wall opens on.
/// </summary>
public enum SubscriptionWallFace
{
    SignIn,
    Subscribe,
    TrialEnded,

    SubscriptionRequired = Subscribe,
}
