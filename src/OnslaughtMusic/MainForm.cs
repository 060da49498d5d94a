/*
 * Hosts a WebView2 whose page loads from a mapped local origin, and answers every request to that
 * origin itself: UI files come from wwwroot, cover images from the library's cover folder, and
 * songs come in ranged chunks. The page calls native code by posting JSON messages with an id,
 * method and args. OnMessage parses each message, Dispatch runs the method, and Post sends back
 * the result or the error text under the same id. Emit pushes unrequested events such as scan
 * progress, library changes, update progress and mini-mode exits. Shared state includes the
 * library, the account, the picked map of dialog-chosen files that upload later resolves, and the
 * window bounds saved for mini mode.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace OnslaughtMusic;

/// <summary>
/// The player window. A WebView2 runs the UI from wwwroot; WebMessage (JSON keyed by
/// id) is the only bridge between UI and native code.
/// </summary>
public class MainForm : Form
{
    public const string AppName = "Onslaught Music";
    /// <summary>
    /// Every request under this origin is answered by OnResource, so the host only has to match the
    /// resource filter and the Navigate call.
    /// </summary>
    private const string Origin = "https://app.local";
    /// <summary>
    /// 1 &lt;&lt; 20 is 1,048,576 bytes, the most a single media response returns.
    /// </summary>
    private const int MediaChunk = 1 << 20;

    private static readonly Color Background = Color.FromArgb(10, 10, 14);
    /// <summary>
    /// One client with a 15-second timeout serves the lyrics lookups and is also handed to Account.
    /// </summary>
    private static readonly HttpClient Http = CreateHttp();
    // ONSLAUGHT_MUSIC_LRCLIB points lyrics lookups at another LRCLIB server.
    private static readonly string Lrclib =
        Environment.GetEnvironmentVariable("ONSLAUGHT_MUSIC_LRCLIB") is { Length: > 0 } lrclib
            ? lrclib.TrimEnd('/') : "https://lrclib.net";

    private readonly WebView2 web;
    private readonly string dataDir;
    private readonly string webRoot;
    private readonly string lyricsDir;
    private readonly Library library;
    private readonly Updater updater;
    private readonly Account account;
    /// <summary>
    /// Maps a 32-hex-digit GUID id to a full local path chosen in pickFile. The page only ever
    /// holds the id, and upload turns it back into a file.
    /// </summary>
    private readonly Dictionary<string, string> picked;
    /// <summary>
    /// Saved when entering mini mode and restored when leaving it; normalState holds the matching
    /// window state.
    /// </summary>
    private Rectangle normalBounds;
    private FormWindowState normalState;
    private bool mini;

    public MainForm()
    {
        web = new WebView2 { Dock = DockStyle.Fill, DefaultBackgroundColor = Background };

        var data = Environment.GetEnvironmentVariable("ONSLAUGHT_MUSIC_DATA");
        // An empty ONSLAUGHT_MUSIC_DATA counts as unset and falls back to the "Onslaught Music"
        // folder under the roaming AppData folder.
        dataDir = data != null && data.Length > 0
            ? data
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), AppName);
        webRoot = Path.Combine(AppContext.BaseDirectory, "wwwroot");
        updater = new();
        picked = new();

        // The folder is created up front because the lyrics cache, the state file and the WebView2
        // profile all write beneath it.
        Directory.CreateDirectory(dataDir);
        lyricsDir = Path.Combine(dataDir, "lyrics");
        Directory.CreateDirectory(lyricsDir);
        library = new Library(dataDir);
        // The updater must already exist here, because its Site is passed to the account.
        account = new Account(dataDir, updater.Site, Http);

        Text = AppName;
        BackColor = Background;
        Size = new Size(1400, 880);
        MinimumSize = new Size(380, 140);
        StartPosition = FormStartPosition.CenterScreen;
        // If the embedded icon resource is missing, the form keeps its default icon.
        using (var icon = typeof(MainForm).Assembly.GetManifestResourceStream("OnslaughtMusic.app.ico"))
            if (icon != null) Icon = new Icon(icon);

        Controls.Add(web);
        // Initialisation waits for Load so the WebView2 control is parented and sized before its
        // environment is created.
        Load += async (_, _) => await InitAsync();
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        // StyleTitleBar needs a native window handle, so it runs as soon as one exists.
        NativeMethods.StyleTitleBar(Handle, Background);
    }

    /// <summary>
    /// A signed-in user gets a state file named from a hash of the user id, and a signed-out user
    /// gets state.json. The property is evaluated on each use, so it follows sign-in and sign-out.
    /// </summary>
    private string StateFile => Path.Combine(dataDir, account.UserId is { } uid
        ? "state-" + Library.Hash(uid, 12) + ".json"
        : "state.json");

    private static HttpClient CreateHttp()
    {
        var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.ParseAdd("OnslaughtMusic/1.0 (music player)");
        return http;
    }

    private async Task InitAsync()
    {
        // Lets the page start audio without a click inside the page.
        var switches = "--autoplay-policy=no-user-gesture-required";
        var debug = Environment.GetEnvironmentVariable("ONSLAUGHT_MUSIC_DEBUG_PORT");
        // The remote debugging port is only added when the variable parses as an integer.
        if (debug != null && debug.Length > 0 && int.TryParse(debug, out _))
            switches += " --remote-debugging-port=" + debug;
        var options = new CoreWebView2EnvironmentOptions(switches);
        // The browser profile lives in the "webview" folder under the data folder.
        var env = await CoreWebView2Environment.CreateAsync(
            null, Path.Combine(dataDir, "webview"), options);
        await web.EnsureCoreWebView2Async(env);
        var core = web.CoreWebView2;

        // Strips browser features (context menus, status bar, zoom, accelerator keys, dev tools)
        // so the page behaves like an app window.
        core.Settings.AreDefaultContextMenusEnabled = false;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.IsZoomControlEnabled = false;
        core.Settings.AreBrowserAcceleratorKeysEnabled = false;
        core.Settings.AreDevToolsEnabled = false;
        core.AddWebResourceRequestedFilter(
            Origin + "/*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += OnResource;
        core.WebMessageReceived += OnMessage;
        // Links that would open a new window go to the external browser instead. OpenExternal
        // ignores anything that is not https.
        core.NewWindowRequested += (_, e) => { e.Handled = true; OpenExternal(e.Uri); };
        // Navigation comes last, so the first request for index.html already reaches OnResource
        // and the message handler is attached.
        core.Navigate(Origin + "/index.html");
    }

    // ---- Local media: songs go through the mapped web origin and are served in
    // 1 MB ranged chunks. ----

    private void OnResource(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        // The path is percent-decoded and excludes the query, so "/media/a%20b?x=1" becomes
        // "/media/a b".
        var abs = Uri.UnescapeDataString(new Uri(e.Request.Uri).AbsolutePath);
        try
        {
            // "/media/" is 7 characters, so abs[7..] is the track id. PathFor returns null for an
            // unknown id, which gives a 404.
            if (abs.StartsWith("/media/"))
            {
                var file = library.PathFor(abs[7..]);
                if (file == null)
                    e.Response = Status(404, "Not Found");
                else
                    ServeMedia(e, file);
                return;
            }
            if (abs.StartsWith("/cover/"))
            {
                // GetFileName keeps only the final name segment under CoverDir. Covers may be
                // cached for 31,536,000 seconds, which is one year.
                ServeWhole(e, Path.Combine(library.CoverDir, Path.GetFileName(abs[7..])),
                    "max-age=31536000");
                return;
            }
            // Any other path maps into wwwroot, and "/" becomes index.html. GetFullPath resolves
            // "." and ".." segments, and a result that does not begin with webRoot gets a 403.
            var rel = abs.TrimStart('/');
            if (rel.Length == 0) rel = "index.html";
            var path = Path.GetFullPath(Path.Combine(webRoot, rel));
            if (!path.StartsWith(webRoot, StringComparison.OrdinalIgnoreCase))
                e.Response = Status(403, "Forbidden");
            else
                ServeWhole(e, path, "no-cache");
        }
        catch
        {
            // Any exception still answers the request, with a 500.
            e.Response = Status(500, "Error");
        }
    }

    /// <summary>
    /// Builds a response with the given status, no body and no headers.
    /// </summary>
    private CoreWebView2WebResourceResponse Status(int code, string reason) =>
        web.CoreWebView2.Environment.CreateWebResourceResponse(null, code, reason, "");

    /// <summary>
    /// Reads the whole file into memory. The UI uses "no-cache" so edited files show on reload,
    /// while covers use a long max-age.
    /// </summary>
    private void ServeWhole(CoreWebView2WebResourceRequestedEventArgs e,
        string file, string cache)
    {
        if (!File.Exists(file)) { e.Response = Status(404, "Not Found"); return; }
        var bytes = File.ReadAllBytes(file);
        e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(
            new MemoryStream(bytes), 200, "OK",
            $"Content-Type: {Mime(file)}\r\nContent-Length: {bytes.Length}" +
            $"\r\nCache-Control: {cache}");
    }

    /// <summary>
    /// Always answers 206 with at most one chunk, even without a Range header. For a 5,000,000-byte
    /// file, "bytes=0-" gives 0-1048575/5000000, "bytes=-500" gives 4999500-4999999, and
    /// "bytes=2000000-" gives 2000000-3048575.
    /// </summary>
    private void ServeMedia(CoreWebView2WebResourceRequestedEventArgs e, string file)
    {
        if (!File.Exists(file)) { e.Response = Status(404, "Not Found"); return; }
        long length = new FileInfo(file).Length;
        long start = 0, end = length - 1;
        var range = e.Request.Headers.Contains("Range")
            ? e.Request.Headers.GetHeader("Range") : null;
        if (range != null && range.StartsWith("bytes="))
        {
            // Only the first range of a comma list is used. "-500".Split('-') gives ["", "500"],
            // which is the suffix form.
            var part = range[6..].Split(',')[0].Split('-');
            if (part[0].Length == 0 && long.TryParse(part[1], out long suffix))
                start = Math.Max(0, length - suffix);
            else
            {
                // If the start does not parse, TryParse leaves start at 0.
                long.TryParse(part[0], out start);
                if (part.Length > 1 && long.TryParse(part[1], out long last))
                    end = Math.Min(last, length - 1);
            }
        }
        // A start at or past the end, such as 5,000,000 for a 5,000,000-byte file, gets a 416. An
        // empty file always gets a 416.
        if (start >= length)
        {
            e.Response = Status(416, "Range Not Satisfiable");
            return;
        }
        // Caps the reply at one chunk, so the player has to request the rest with further ranges.
        end = Math.Min(end, start + MediaChunk - 1);
        var bytes = new byte[end - start + 1];
        // ReadWrite sharing lets the file be read while another process has it open for writing.
        using (var fs = new FileStream(
            file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            fs.Seek(start, SeekOrigin.Begin);
            fs.ReadExactly(bytes);
        }
        e.Response = web.CoreWebView2.Environment.CreateWebResourceResponse(
            new MemoryStream(bytes), 206, "Partial Content",
            $"Content-Type: {Mime(file)}\r\nContent-Length: {bytes.Length}" +
            $"\r\nContent-Range: bytes {start}-{end}/{length}\r\nAccept-Ranges: bytes");
    }

    /// <summary>
    /// Unknown extensions fall back to application/octet-stream, and .m4a and .aac are served as
    /// audio/mp4.
    /// </summary>
    private static string Mime(string file) => Path.GetExtension(file).ToLowerInvariant() switch
    {
        ".html" => "text/html; charset=utf-8",
        ".js" => "text/javascript; charset=utf-8",
        ".css" => "text/css; charset=utf-8",
        ".svg" => "image/svg+xml",
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".ico" => "image/x-icon",
        ".mp3" => "audio/mpeg",
        ".flac" => "audio/flac",
        ".m4a" or ".aac" => "audio/mp4",
        ".ogg" or ".oga" or ".opus" => "audio/ogg",
        ".wav" => "audio/wav",
        ".webm" => "audio/webm",
        _ => "application/octet-stream",
    };

    // ---- Message pump: UI -> native ----

    private async void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        // A message that is not valid JSON gets no reply at all.
        JsonNode? req;
        try { req = JsonNode.Parse(e.WebMessageAsJson); }
        catch { return; }
        // A missing id becomes 0. The reply echoes the id so the page can match it to its pending
        // call.
        int id = req?["id"]?.GetValue<int>() ?? 0;
        string method = req?["method"]?.GetValue<string>() ?? "";
        // Missing args become an empty object, so Str returns "" for every key.
        var args = req?["args"] as JsonObject ?? new JsonObject();
        try
        {
            // Any exception from a method reaches the page as { id, error } carrying only the
            // message text.
            object? result = await Dispatch(method, args);
            Post(new { id, result });
        }
        catch (Exception ex)
        {
            Post(new { id, error = ex.Message });
        }
    }

    private void Post(object payload)
    {
        // Event handlers and scan progress can call this from a background thread, so it marshals
        // to the UI thread. Before initialisation CoreWebView2 is null and nothing is sent.
        var json = JsonSerializer.Serialize(payload, Json.Options);
        if (InvokeRequired) BeginInvoke(() => web.CoreWebView2?.PostWebMessageAsJson(json));
        else web.CoreWebView2?.PostWebMessageAsJson(json);
    }

    /// <summary>
    /// Events carry "evt" instead of "id", which is how the page tells them apart from replies.
    /// </summary>
    private void Emit(string evt, object data) => Post(new { evt, data });

    /// <summary>
    /// A missing or null key gives "", never null.
    /// </summary>
    private static string Str(JsonObject a, string key) => a[key]?.ToString() ?? "";

    private async Task<object?> Dispatch(string method, JsonObject args)
    {
        switch (method)
        {
            case "init":
            {
                // The saved state goes back as raw text, or null when no file exists, for the page
                // to parse.
                string? state = null;
                if (File.Exists(StateFile))
                    state = await File.ReadAllTextAsync(StateFile);
                return new
                {
                    state,
                    library = library.Tracks,
                    folders = library.Folders,
                    app = AppName,
                    version = updater.CurrentVersion,
                    installed = updater.IsInstalled,
                    updates = updater.Configured
                };
            }

            case "account":
                // Refreshes the account first, so the returned user reflects the current sign-in.
                await account.Refresh();
                return account.User;

            case "signIn":
                return await account.SignIn();

            case "signOut":
                await account.SignOut();
                return true;

            case "cloudGet":
                return await account.Send(HttpMethod.Get, "/api/data");

            case "cloudPut":
                // DeepClone is required because a JsonNode can belong to only one parent, and args
                // still owns the original.
                return await account.Send(HttpMethod.Put, "/api/data", new JsonObject
                {
                    ["data"] = args["doc"]?.DeepClone()
                });

            case "api":
            {
                // Relayed to the service's API.
                var path = Str(args, "path");
                // The path must start with "/" and contain neither ".." nor "://". The method
                // defaults to GET and is upper-cased, and a null reply from Send becomes a "Sign
                // in again." error.
                if (!path.StartsWith('/') || path.Contains("..") || path.Contains("://"))
                    throw new InvalidOperationException("Bad path.");
                var m = new HttpMethod(Str(args, "method").Length > 0
                    ? Str(args, "method").ToUpperInvariant() : "GET");
                return await account.Send(m, "/api" + path,
                    args["body"]?.DeepClone()) ?? throw new InvalidOperationException("Sign in again.");
            }

            case "pickFile":
            {
                // Any kind other than "audio" or "lyrics" gets the image title and filter.
                var kind = Str(args, "kind");
                using var dialog = new OpenFileDialog
                {
                    Title = kind switch { "audio" => "Choose a song", "lyrics" => "Choose a lyrics file", _ => "Choose cover art" },
                    Filter = kind switch
                    {
                        "audio" => "Audio (*.mp3;*.flac;*.m4a;*.ogg;*.opus;*.wav)|*.mp3;*.flac;*.m4a;*.ogg;*.opus;*.wav",
                        "lyrics" => "Lyrics (*.lrc;*.txt)|*.lrc;*.txt",
                        _ => "Images (*.jpg;*.jpeg;*.png;*.webp)|*.jpg;*.jpeg;*.png;*.webp"
                    }
                };
                // Cancelling returns null to the page. Otherwise the chosen path is stored under a
                // new id.
                if (dialog.ShowDialog(this) != DialogResult.OK) return null;
                var id = Guid.NewGuid().ToString("N");
                picked[id] = dialog.FileName;
                double seconds = 0;
                if (kind == "audio")
                {
                    // Duration is read only for audio. A file TagLib cannot read leaves it at 0.
                    try { using var tag = TagLib.File.Create(dialog.FileName);
                        seconds = tag.Properties?.Duration.TotalSeconds ?? 0; } catch { }
                }
                return new { id, name = Path.GetFileName(dialog.FileName),
                    size = new FileInfo(dialog.FileName).Length, duration = seconds };
            }

            case "upload":
            {
                using var form = new MultipartFormDataContent();
                // Text fields are added first, then one file part per picked id. Empty or unknown
                // ids are skipped without an error.
                if (args["fields"] is JsonObject fields)
                    foreach (var (key, value) in fields)
                        form.Add(new StringContent(value?.ToString() ?? ""), key);
                // The file streams must stay open until SendContent has sent the body, so they are
                // disposed in the finally block only afterwards.
                var opened = new List<Stream>();
                try
                {
                    if (args["files"] is JsonObject files)
                        foreach (var (key, value) in files)
                        {
                            var id = value?.ToString();
                            if (id == null || id.Length == 0 || !picked.TryGetValue(id, out var p)) continue;
                            var stream = File.OpenRead(p);
                            opened.Add(stream);
                            form.Add(new StreamContent(stream), key, Path.GetFileName(p));
                        }
                    return await account.SendContent(HttpMethod.Post, "/api/songs", form)
                           ?? throw new InvalidOperationException("Sign in again.");
                }
                finally { opened.ForEach(s => s.Dispose()); }
            }

            // Spotify needs a loopback redirect even from a native app (RFC 8252):
            // listen for the code.
            case "spotifyAuth":
            {
                var url = Str(args, "url");
                // Only a URL beginning with the Spotify authorize endpoint is accepted. The
                // loopback port defaults to 43821.
                if (!url.StartsWith("https://accounts.spotify.com/authorize?"))
                    throw new InvalidOperationException("Bad Spotify URL.");
                return await SpotifyCallback.WaitForCode(url, args["port"]?.GetValue<int>() ?? 43821);
            }

            case "checkUpdate":
                return await updater.CheckAsync();
            case "installUpdate":
                // Installer progress reaches the page as "updateProgress" events while the call is
                // still pending.
                await updater.InstallAsync(p => Emit("updateProgress", p));
                return true;

            case "ready":
                // The page signals readiness before any scan runs, so scan events arrive after its
                // handlers exist. With no folders, nothing is scanned.
                if (library.Folders.Count > 0) StartScan();
                return true;

            case "saveState":
                // Writes the page's JSON text as given to the current user's state file.
                Json.WriteAtomic(StateFile, Str(args, "json"));
                return true;

            case "addFolder":
            {
                using var dialog = new FolderBrowserDialog
                {
                    Description = "Choose a folder with your music"
                };
                if (dialog.ShowDialog(this) != DialogResult.OK) return null;
                // Returns the folder list at once. Tracks arrive later through the "library" event
                // when the scan finishes.
                library.AddFolder(dialog.SelectedPath);
                StartScan();
                return library.Folders;
            }

            case "removeFolder":
                library.RemoveFolder(Str(args, "path"));
                // Removing a folder needs no scan, so the updated library is pushed straight away.
                Emit("library", new { tracks = library.Tracks, folders = library.Folders });
                return library.Folders;

            case "rescan":
                StartScan();
                return true;

            case "lyrics":
                return await FetchLyrics(Str(args, "title"), Str(args, "artist"),
                    Str(args, "album"), args["duration"]?.GetValue<double>() ?? 0,
                    args["force"]?.GetValue<bool>() ?? false);

            case "openImport":
            {
                using var dialog = new OpenFileDialog
                {
                    Title = "Import a playlist",
                    Filter = "Playlist exports (*.csv;*.txt;*.xml;*.m3u;*.m3u8)" +
                             "|*.csv;*.txt;*.xml;*.m3u;*.m3u8|All files (*.*)|*.*",
                    Multiselect = true
                };
                if (dialog.ShowDialog(this) != DialogResult.OK) return null;
                // ToList reads every selected file as text before the reply is sent.
                return dialog.FileNames.Select(f => new
                {
                    name = Path.GetFileNameWithoutExtension(f),
                    ext = Path.GetExtension(f).ToLowerInvariant(),
                    text = ReadText(f)
                }).ToList();
            }

            case "setMini":
                SetMini(args["on"]?.GetValue<bool>() ?? false);
                return true;

            case "showInFolder":
                // An unknown id does nothing. The quotes around the path keep spaces intact in the
                // /select argument.
                if (library.PathFor(Str(args, "id")) is { } target)
                    Process.Start("explorer.exe", $"/select,\"{target}\"");
                return true;

            case "openExternal":
                OpenExternal(Str(args, "url"));
                return true;

            default:
                // Becomes an error reply through OnMessage's catch.
                throw new InvalidOperationException("Unknown method " + method);
        }
    }

    /// <summary>
    /// Decodes the file as UTF-8.
    /// </summary>
    private static string ReadText(string file) => File.ReadAllText(file, Encoding.UTF8);

    private static void OpenExternal(string url)
    {
        // Only absolute https URLs are opened. Anything else is ignored without an error.
        if (Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
            uri.Scheme == Uri.UriSchemeHttps)
            NativeMethods.OpenUrl(uri.AbsoluteUri);
    }

    private void StartScan()
    {
        // The scan runs off the UI thread. Emit marshals each progress report, and the final
        // library list is sent when the scan ends.
        Task.Run(() =>
        {
            library.Scan((done, total) => Emit("scan", new { done, total }));
            Emit("library", new { tracks = library.Tracks, folders = library.Folders });
        });
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The X exits mini mode instead of killing the window; a real shutdown
        // (Windows ending the session) still goes through.
        if (mini && e.CloseReason == CloseReason.UserClosing)
        {
            e.Cancel = true;
            // Mini mode was left natively here, so the page is told through the "mini" event to
            // update itself.
            SetMini(false);
            Emit("mini", false);
            return;
        }
        base.OnFormClosing(e);
    }

    /// <summary>The taskbar miniplayer: a shrunk always-on-top window in the corner.</summary>
    private void SetMini(bool on)
    {
        // Returning early when nothing changes keeps a second "on" from overwriting normalBounds
        // with the mini bounds.
        if (on == mini) return;
        mini = on;
        if (on)
        {
            normalState = WindowState;
            // Restoring to Normal first means Bounds holds the restored size rather than the
            // maximized or minimized one.
            if (WindowState != FormWindowState.Normal) WindowState = FormWindowState.Normal;
            normalBounds = Bounds;
            var work = Screen.FromControl(this).WorkingArea;
            // At 144 DPI the scale is 1.5, so the window is 660×252 px. It sits 24 px from the
            // bottom-right of the working area, which excludes the taskbar.
            var scale = NativeMethods.Dpi(this) / 96f;
            var size = new Size((int)(440 * scale), (int)(168 * scale));
            Bounds = new Rectangle(work.Right - size.Width - 24,
                                   work.Bottom - size.Height - 24, size.Width, size.Height);
            TopMost = true;
        }
        else
        {
            TopMost = false;
            // The width check skips restoring when no bounds were ever saved. The state is set
            // after the bounds, so a window that was maximized maximizes again.
            if (normalBounds.Width > 0) Bounds = normalBounds;
            WindowState = normalState;
        }
    }

    // ---- Lyrics: fetched from LRCLIB and cached. A miss is retried after three
    // days; a network error is never cached. ----

    private async Task<JsonObject> FetchLyrics(string title, string artist, string album,
        double duration, bool force)
    {
        // The key uses only the lowercased "artist|title", so "Artist|Song" and "artist|song"
        // share one cache file whatever the album or duration.
        var key = Library.Hash((artist + "|" + title).ToLowerInvariant(), 16);
        var cache = Path.Combine(lyricsDir, key + ".json");
        if (!force && File.Exists(cache))
        {
            var cached = JsonNode.Parse(await File.ReadAllTextAsync(cache)) as JsonObject;
            // A cached hit is reused indefinitely, while a cached miss is reused only within three
            // days of being written. force skips the cache entirely.
            if (cached?["found"]?.GetValue<bool>() == true ||
                File.GetLastWriteTimeUtc(cache) > DateTime.UtcNow.AddDays(-3))
                return cached!;
        }
        JsonObject? hit = null;
        try
        {
            // The exact lookup adds the album and the rounded duration, for example 213.6 becomes
            // 214. Without a duration, that parameter is left out.
            var q = "track_name=" + Uri.EscapeDataString(title) +
                    "&artist_name=" + Uri.EscapeDataString(artist);
            var exact = Lrclib + "/api/get?" + q + "&album_name=" + Uri.EscapeDataString(album) +
                        (duration > 0 ? $"&duration={Math.Round(duration)}" : "");
            var response = await Http.GetAsync(exact);
            if (response.IsSuccessStatusCode)
                hit = JsonNode.Parse(await response.Content.ReadAsStringAsync()) as JsonObject;
            // When the exact lookup returns no lyrics, a search on title and artist runs. It
            // prefers synced entries, then the closest duration: for 200 s, candidates synced 230,
            // synced 198 and plain 200 pick synced 198.
            if (hit?["syncedLyrics"] == null && hit?["plainLyrics"] == null)
            {
                response = await Http.GetAsync(Lrclib + "/api/search?" + q);
                if (response.IsSuccessStatusCode &&
                    JsonNode.Parse(await response.Content.ReadAsStringAsync()) is JsonArray arr && arr.Count > 0)
                    hit = arr.OfType<JsonObject>().OrderBy(o => o["syncedLyrics"] == null ? 1 : 0)
                        .ThenBy(o => duration > 0 ? Math.Abs((o["duration"]?.GetValue<double>() ?? 0) - duration) : 0).First();
            }
        }
        catch (Exception)
        {
            // Any exception, including a timeout, returns an "offline" miss without writing the
            // cache, so the next request tries again.
            return new JsonObject { ["found"] = false, ["offline"] = true };
        }
        // "found" only records whether any record was obtained, so an instrumental or empty record
        // still counts as found.
        var result = new JsonObject
        {
            ["found"] = hit != null,
            ["synced"] = hit?["syncedLyrics"]?.ToString(),
            ["plain"] = hit?["plainLyrics"]?.ToString(),
            ["instrumental"] = hit?["instrumental"]?.GetValue<bool>() ?? false
        };
        // Hits and misses are both cached. The file's write time is what dates a miss for the
        // three-day retry.
        Json.WriteAtomic(cache, result.ToJsonString());
        return result;
    }
}
