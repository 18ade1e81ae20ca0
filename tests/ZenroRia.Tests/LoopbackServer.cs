/*
 * Runs a small HTTP server on a loopback port for tests, handing each request to a handler on its
 * own task. FreePort is also used on its own to get a loopback port that nobody is listening on.
 */
using System.Net;
using System.Net.Sockets;

namespace ZenroRia.Tests;

/// <summary>An HttpListener on a free loopback port that answers each request with the handler.</summary>
public sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();

    public LoopbackServer(Func<HttpListenerContext, Task> handler)
    {
        Port = FreePort();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(async () =>
        {
            while (_listener.IsListening)
            {
                var context = await _listener.GetContextAsync();
                _ = Task.Run(async () =>
                {
                    // Errors from the handler are swallowed, and the response is closed either way
                    // so the client always gets an answer.
                    try { await handler(context); } catch { }
                    try { context.Response.Close(); } catch { }
                });
            }
        });
    }

    public int Port { get; }

    /// <summary>
    /// Binding to port 0 lets the system choose a free port; the socket is closed on return, so the
    /// port is then unused.
    /// </summary>
    public static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }

    public void Dispose() => _listener.Close();
}
