/*
 * Serves a one-shot login redirect on the loopback address. WaitForCode owns a TcpListener for up
 * to ten minutes and reads only the first line of each request. Every reply goes through Respond,
 * which writes a complete HTTP/1.1 response whose page closes itself. Results are anonymous
 * objects that callers read by name as code, state and error. A busy port or a timeout comes back
 * as an error value rather than an exception.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace OnslaughtMusic;

/// <summary>
/// Starts a loopback listener, opens the authorize URL in the browser,
/// answers the first /spotify-callback request with a small "you can
/// close this tab" page, then shuts the listener down and returns the
/// code, state and error from that request.
/// </summary>
static class SpotifyCallback
{
    public static async Task<object> WaitForCode(string authorizeUrl, int port)
    {
        var listener = new TcpListener(IPAddress.Loopback, port);
        // If the port is taken, port_busy is returned before the browser opens, so no authorize
        // page is shown.
        try { listener.Start(); }
        catch (SocketException) { return new { error = "port_busy" }; }

        try
        {
            NativeMethods.OpenUrl(authorizeUrl);
            // One ten-minute token bounds the whole wait across every accepted connection, not
            // each request.
            using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            while (true)
            {
                using var client = await listener.AcceptTcpClientAsync().WaitAsync(cts.Token);
                using var stream = client.GetStream();
                var buffer = new byte[8192];
                // Only one read is made, and the request line is taken from whatever bytes it
                // returned.
                var n = await stream.ReadAsync(buffer, cts.Token);
                // For example, "GET /spotify-callback?code=abc&state=xyz HTTP/1.1" splits into
                // three parts, with the path and query at index 1.
                var firstLine = Encoding.ASCII.GetString(buffer, 0, n).Split("\r\n")[0].Split(' ');
                // Other paths get a 404 and the loop keeps listening for the callback.
                if (firstLine.Length < 2 || !firstLine[1].StartsWith("/spotify-callback")) {
                    await Respond(stream, 404, "Not found");
                    continue;
                }
                // The request target has no scheme or host, so prepending a loopback origin makes
                // it an absolute URI whose Query can be parsed.
                var query = HttpUtility.ParseQueryString(new Uri("http://127.0.0.1" + firstLine[1]).Query);
                var hasCode = query["code"] != null;
                await Respond(stream, 200, hasCode
                    ? "<h1>Spotify connected</h1><p>Go back to Onslaught Music to pick what to import. You can close this tab.</p>"
                    : "<h1>Spotify didn't connect</h1><p>Go back to Onslaught Music and try again.</p>");
                // Any request to the callback path ends the wait, even without a code; absent keys
                // come back null.
                return new {
                    code = query["code"],
                    state = query["state"],
                    error = query["error"],
                };
            }
        }
        catch (OperationCanceledException) { return new { error = "timeout" }; }
        finally { listener.Stop(); }
    }

    /// <summary>
    /// Content-Length counts UTF-8 bytes rather than characters, and Connection: close matches the
    /// client being disposed right after.
    /// </summary>
    static async Task Respond(NetworkStream stream, int status, string body) {
        var html = "<!doctype html><meta charset=utf-8><title>Onslaught Music</title>"
            + "<body style=\"font:16px system-ui;background:#0c090f;color:#ece5d9;display:grid;place-items:center;height:100vh;margin:0;text-align:center\"><div>"
            + body + "</div><script>setTimeout(()=>window.close(),1500)</script>";
        var bytes = Encoding.UTF8.GetBytes(html);
        var header = $"HTTP/1.1 {status} {(status == 200 ? "OK" : "Not Found")}\r\n"
            + "Content-Type: text/html; charset=utf-8\r\n"
            + $"Content-Length: {bytes.Length}\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(header));
        await stream.WriteAsync(bytes);
    }
}
