/*
 * A small HTTP server on 127.0.0.1 for the tests that need the network: each request goes to the
 * handler the test gives, which writes the answer itself (or cuts it off); requests are answered side
 * by side, as a real server answers them.
 */
using System.Net;
using System.Net.Sockets;

namespace LorvoLix.Core.Tests;

sealed class LoopbackServer : IDisposable
{
    readonly HttpListener _listener = new();
    readonly Func<HttpListenerContext, Task> _handle;

    public LoopbackServer(Func<HttpListenerContext, Task> handle)
    {
        _handle = handle;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = new Uri($"http://127.0.0.1:{port}/");
        _listener.Prefixes.Add(BaseUrl.ToString());
        _listener.Start();
        _ = Task.Run(LoopAsync);
    }

    public Uri BaseUrl { get; }

    async Task LoopAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); }
            catch { return; }
            _ = Task.Run(async () =>
            {
                try { await _handle(context); context.Response.Close(); }
                catch { try { context.Response.Abort(); } catch { } }
            });
        }
    }

    public void Dispose() => _listener.Close();
}
