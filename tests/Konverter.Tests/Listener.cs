/*
 * Gives each test an HTTP peer on a free loopback port. A background loop takes one request at a
 * time, reads its whole body, passes the path with query, the content type and the body to the
 * handler, and writes back the status, type and bytes it returns. Dispose closes the listener,
 * which ends the loop.
 */
using System.Net;
using System.Net.Sockets;

namespace Konverter;

/// <summary>An HTTP peer on 127.0.0.1 for the tests: answers every request with the handler's reply.</summary>
public sealed class Listener : IDisposable
{
    public delegate (int Status, string Type, byte[] Body) Handler(string path, string contentType, byte[] body);

    private readonly HttpListener _http = new();
    public string Url { get; }

    public Listener(Handler handler)
    {
        // The port comes from FreePort, and the same address is what tests hand to the client as
        // its server.
        Url = $"http://127.0.0.1:{FreePort()}/";
        _http.Prefixes.Add(Url);
        _http.Start();
        _ = Task.Run(async () =>
        {
            while (_http.IsListening)
            {
                HttpListenerContext context;
                // Once Dispose closes the listener, waiting for a context throws, and the loop
                // returns on that.
                try { context = await _http.GetContextAsync(); }
                catch (Exception) { return; }
                using var body = new MemoryStream();
                await context.Request.InputStream.CopyToAsync(body);
                // A handler that throws answers 500 rather than leaving the client waiting.
                (int, string, byte[]) reply;
                // PathAndQuery keeps the query, so a site route such as "/index.php?route=…"
                // reaches the handler whole.
                try { reply = handler(context.Request.Url!.PathAndQuery, context.Request.ContentType ?? "", body.ToArray()); }
                catch (Exception) { reply = (500, "text/plain", []); }
                var (status, type, bytes) = reply;
                context.Response.StatusCode = status;
                context.Response.ContentType = type;
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
        });
    }

    /// <summary>
    /// Binding to port 0 lets the system pick a free port; the socket is released when disposed,
    /// leaving the number free for the caller.
    /// </summary>
    public static int FreePort()
    {
        using var socket = new TcpListener(IPAddress.Loopback, 0);
        socket.Start();
        return ((IPEndPoint)socket.LocalEndpoint).Port;
    }

    public void Dispose() => _http.Close();
}
