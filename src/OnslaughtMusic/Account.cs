using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OnslaughtMusic;

/// A signed-in account: browser sign-in hands back a token this app stores and sends
/// as Bearer.
public class Account
{
    private const string Base = "/onslaught-music-web-player";

    private readonly string file;
    private readonly HttpClient http;
    // Requests go through a client with no fixed deadline; each call sets its own
    // deadline, so minutes-long PUTs succeed while /api traffic keeps a short one.
    private readonly HttpClient uploads = new() { Timeout = Timeout.InfiniteTimeSpan };
    private string? token;

    public string Site { get; }
    public JsonObject? User { get; private set; }
    public string? UserId => User?["id"]?.ToString();

    public Account(string dataDir, string site, HttpClient http)
    {
        file = Path.Combine(dataDir, "account.bin");
        Site = site.TrimEnd('/');
        this.http = http;
        Load();
    }

    private void Load()
    {
        try
        {
            // A missing file means nobody is signed in, leaving token and User null.
            if (!File.Exists(file)) return;
            // CurrentUser scope means only the same Windows user can decrypt this file; a corrupt
            // or foreign file throws and falls through to signed out.
            JsonObject? store = JsonNode.Parse(
                    Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser))
                ) as JsonObject;
            token = store?["token"]?.ToString();
            // Cloned because a JSON node can belong to only one parent.
            User = store?["user"]?.DeepClone() as JsonObject;
        }
        catch
        {
            token = null;
            User = null;
        }
    }

    private void Persist()
    {
        // Signing out or losing the token removes the stored file rather than writing an empty
        // record.
        if (token == null)
        {
            File.Delete(file);
            return;
        }
        // User is cloned so the live object is not reparented into this temporary store.
        string json = new JsonObject { ["token"] = token, ["user"] = User?.DeepClone() }.ToJsonString();
        File.WriteAllBytes(file, ProtectedData.Protect(Encoding.UTF8.GetBytes(json), null, DataProtectionScope.CurrentUser));
    }

    private HttpRequestMessage Request(HttpMethod method, string path, JsonNode? body = null)
    {
        // Every path is relative to Site + Base, e.g. "/api/me" becomes Site +
        // "/onslaught-music-web-player/api/me".
        HttpRequestMessage req = new(method, Site + Base + path);
        req.Headers.Add("X-Onslaught", "1");
        if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null) req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");
        return req;
    }

    /// <summary>
    /// While signed out this returns null without touching the network.
    /// </summary>
    public Task<JsonNode?> Send(HttpMethod method, string path, JsonNode? body = null)
        => SendRaw(token == null ? null : Request(method, path, body));

    /// A content-carrying request (e.g. a PUT upload) under its own 15-minute deadline;
    /// the 30s default is too short for large uploads.
    public Task<JsonNode?> SendContent(HttpMethod method, string path, HttpContent content)
    {
        if (token == null) return Task.FromResult<JsonNode?>(null);
        HttpRequestMessage req = Request(method, path);
        req.Content = content;
        return SendRaw(req, TimeSpan.FromMinutes(15));
    }

    private async Task<JsonNode?> SendRaw(HttpRequestMessage? req, TimeSpan? timeout = null)
    {
        if (req == null) return null;
        using CancellationTokenSource cts = new(timeout ?? TimeSpan.FromSeconds(30));
        using HttpResponseMessage res = await uploads.SendAsync(req, cts.Token);
        // A 401 drops the stored sign-in, so the caller sees null just as if signed out.
        if (res.StatusCode == HttpStatusCode.Unauthorized)
        {
            token = null;
            User = null;
            Persist();
            return null;
        }
        string text = await res.Content.ReadAsStringAsync();
        // The server's "error" text is preferred; the status code is the fallback message, also for
        // a body that is not JSON (an HTML error page or nothing).
        if (!res.IsSuccessStatusCode)
            throw new InvalidOperationException(ErrorText(text) ?? $"music-site.example answered {(int)res.StatusCode}");
        return JsonNode.Parse(text);
    }

    /// The "error" text of a failed call's body, or null when it has none or is not JSON.
    private static string? ErrorText(string text)
    {
        try { return JsonNode.Parse(text)?["error"]?.ToString(); }
        catch (JsonException) { return null; }
    }

    /// Re-read the user record (e.g. to pick up a grown storage quota).
    public async Task Refresh()
    {
        try
        {
            JsonNode? res = await Send(HttpMethod.Get, "/api/me");
            // Only a response carrying a user object replaces the cached one; any failure keeps
            // the old record.
            if (res?["user"] is JsonObject user)
            {
                User = (JsonObject)user.DeepClone();
                Persist();
            }
        }
        catch { }
    }

    /// Sign in through the browser: open signin?app_port= on a loopback listener, wait
    /// for the handoff, then trade it for a token. Throws if the user never completes it.
    public async Task<JsonObject?> SignIn()
    {
        // The port is only reserved briefly, so another process could take it before the listener
        // starts.
        int port = FreePort();
        // Browser-flow CSRF defense: sign-in opens in the *system* browser, a
        // cross-origin surface ambient CORS doesn't cover. A 16-byte per-flow state makes
        // the handoff un-forgeable by another local process: reject unless it returns.
        string state = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        using HttpListener listener = new();
        listener.Prefixes.Add($"http://localhost:{port}/");
        listener.Start();
        NativeMethods.OpenUrl($"{Site}{Base}/signin?app_port={port}&app_state={state}");
        Task<HttpListenerContext> getContext = listener.GetContextAsync();
        // Only the first request to the loopback listener is handled; waiting ends after ten
        // minutes.
        if (await Task.WhenAny(getContext, Task.Delay(TimeSpan.FromMinutes(10))) != getContext)
            throw new TimeoutException("Sign-in timed out. Try again.");
        HttpListenerContext ctx = await getContext;
        string? code = ctx.Request.QueryString["code"];
        // A failed handoff returns null so the caller can let the user try again.
        bool ok = code != null && ctx.Request.QueryString["state"] == state;
        string page = ok
            ? "<h1>You're signed in</h1><p>Go back to Onslaught Music. You can close this tab.</p>"
            : "<h1>Sign-in didn't finish</h1><p>Go back to Onslaught Music and try again.</p>";
        byte[] bytes = Encoding.UTF8.GetBytes("<!doctype html><meta charset=utf-8><title>Onslaught Music</title><body style=\"font:16px system-ui;background:#0a0a0e;color:#f4f3f7;display:grid;place-items:center;height:100vh;margin:0;text-align:center\"><div>" + page + "</div><script>setTimeout(()=>window.close(),1500)</script>");
        ctx.Response.ContentType = "text/html; charset=utf-8";
        await ctx.Response.OutputStream.WriteAsync(bytes);
        // The browser gets its page before the token exchange, so a later failure still leaves it
        // answered.
        ctx.Response.Close();
        if (!ok) return null;

        using HttpResponseMessage res = await http.SendAsync(
            Request(HttpMethod.Post, "/api/app-token", new JsonObject { ["code"] = code }));
        string text = await res.Content.ReadAsStringAsync();
        if (!res.IsSuccessStatusCode)
            throw new InvalidOperationException(ErrorText(text) ?? "Sign-in failed.");
        JsonNode? result = JsonNode.Parse(text);
        token = result?["token"]?.ToString();
        User = result?["user"]?.DeepClone() as JsonObject;
        Persist();
        return User;
    }

    public async Task SignOut()
    {
        // Logout is best effort; local sign-in state is cleared even if the server call fails.
        try { await Send(HttpMethod.Post, "/api/logout"); } catch { }
        token = null;
        User = null;
        Persist();
    }

    private static int FreePort()
    {
        // Port 0 asks the OS for any unused loopback port.
        TcpListener listener = new(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
