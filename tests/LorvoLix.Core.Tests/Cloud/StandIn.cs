/*
 * What the account, licence and AI tests share: an in-memory secret store, a clock they set, and
 * the two moves of a loopback stand-in for the sign-in service, the control plane or the proxy
 * (read the request, write the answer).
 */
using System.Net;
using System.Text;
using LorvoLix.Core.Abstractions;
using LorvoLix.Core.Licensing;

namespace LorvoLix.Core.Tests;

sealed class MemorySecrets : ISecretStore
{
    public readonly Dictionary<string, string> Values = new();

    public string? Get(string account) { lock (Values) return Values.GetValueOrDefault(account); }

    public void Set(string? value, string account)
    {
        lock (Values)
        {
            if (value is null) Values.Remove(account);
            else Values[account] = value;
        }
    }
}

sealed class FixedClock(DateTimeOffset now) : IClock
{
    public DateTimeOffset UtcNow { get; set; } = now;
}

static class StandIn
{
    public static async Task<string> BodyOf(HttpListenerContext context)
    {
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    public static async Task Reply(HttpListenerContext context, int status, string body,
        string contentType = "application/json")
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        context.Response.StatusCode = status;
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = bytes.Length;
        await context.Response.OutputStream.WriteAsync(bytes);
    }
}
