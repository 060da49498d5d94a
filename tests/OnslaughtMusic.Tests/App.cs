using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace OnslaughtMusic.Tests;

/// The program as stubs/start.sh joins it: the form with the WebView2 stand-in on a free port, the
/// site and LRCLIB stand-in, the browser and Explorer stand-ins, and a music folder of two songs,
/// scanned once "ready" is called. Calls and events go through the page's bridge.
public sealed class App : IDisposable
{
    public readonly string Data = Temp(), Music = Temp(), Web = "http://127.0.0.1:" + FreePort();
    public MainForm Form = null!;
    /// <summary>
    /// The data of the first "library" event after "ready", that is, the scan of Music.
    /// </summary>
    public readonly JsonNode Scanned;
    private readonly Process site;
    private readonly HttpClient http = new() { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// Messages from the event stream that no Wait has taken yet. The list is also the lock and the
    /// monitor that wakes waiters.
    /// </summary>
    private readonly List<JsonNode> messages = [];
    /// <summary>
    /// Gives each Call its own id. It is raised with Interlocked so that calls from parallel
    /// threads never share one.
    /// </summary>
    private int seq;

    public App()
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root)!;
        var sitePort = FreePort();
        site = Process.Start("python3", $"\"{root}/stubs/site.py\" {sitePort}");
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "update.json"), $"{{\"site\":\"http://127.0.0.1:{sitePort}\"}}");
        Environment.SetEnvironmentVariable("ONSLAUGHT_MUSIC_DATA", Data);
        Environment.SetEnvironmentVariable("ONSLAUGHT_MUSIC_WEB_PORT", Web.Split(':')[2]);
        Environment.SetEnvironmentVariable("ONSLAUGHT_MUSIC_LRCLIB", $"http://127.0.0.1:{sitePort}");
        Environment.SetEnvironmentVariable("BROWSER", root + "/stubs/bin/browser");
        // With no desktop files to read, xdg-open turns to $BROWSER even where a browser is installed.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        Environment.SetEnvironmentVariable("XDG_DATA_DIRS", root + "/stubs");
        // stubs/bin goes first on PATH, so its programs are found before any of the same name on
        // the system.
        Environment.SetEnvironmentVariable("PATH", root + "/stubs/bin:" + Environment.GetEnvironmentVariable("PATH"));

        // The tagged song runs 100 seconds and has a seven-byte cover. The untagged one runs one
        // second and has no tag, so its title comes from its file name.
        Song(Path.Combine(Music, "Paper Lanterns.wav"), 100, "Paper Lanterns", [137, 80, 78, 71, 1, 2, 3]);
        Song(Path.Combine(Music, "untagged.wav"), 1, null, null);
        // Saves the folder into library.json under Data before the form starts.
        new Library(Data).AddFolder(Music);

        // The form's message loop runs on a background STA thread, so the test thread can go on.
        // Form is set on that thread, so it is only read after the page has been served.
        var ui = new Thread(() => Application.Run(Form = new MainForm())) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        // Get turns a refused connection into 503, so this retries every half second. After 60
        // tries, about 30 seconds, it gives up.
        for (var i = 0; Get("/index.html").StatusCode != HttpStatusCode.OK; i++)
            if (i < 60) Thread.Sleep(500); else throw new TimeoutException("The page was never served.");
        var events = new StreamReader(http.GetStreamAsync(Web + "/webview/events").Result);
        events.ReadLine();
        Task.Run(() =>
        {
            // ReadLine gives null when the stream closes, which ends the reader. Lines without the
            // "data: " prefix, such as blank separators, are skipped.
            while (events.ReadLine() is { } line)
                if (line.StartsWith("data: "))
                    lock (messages) { messages.Add(JsonNode.Parse(line.Substring(6))!); Monitor.PulseAll(messages); }
        });
        Call("ready");
        Scanned = Wait(m => m["evt"]?.ToString() == "library")["data"]!;
    }

    /// Posts {id, method, args} as the page does and returns the reply's result, or throws its error.
    public JsonNode? Call(string method, object? args = null)
    {
        var id = Interlocked.Increment(ref seq);
        // args defaults to an empty object, so the posted JSON always carries an args object.
        var body = JsonSerializer.Serialize(new { id, method, args = args ?? new { } });
        http.PostAsync(Web + "/webview/post", new StringContent(body, Encoding.UTF8)).Result.EnsureSuccessStatusCode();
        // Events and replies share one stream, so the reply is picked out by its id.
        var reply = Wait(m => m["id"]?.GetValue<int>() == id);
        if (reply["error"] is { } error) throw new InvalidOperationException(error.ToString());
        return reply["result"];
    }

    /// Takes the first message from the page's event stream that matches.
    public JsonNode Wait(Func<JsonNode, bool> match)
    {
        lock (messages)
            while (true)
            {
                // The match is removed so that no later Wait takes it again. Messages that match
                // nothing stay for other waiters.
                if (messages.FirstOrDefault(match) is { } found) { messages.Remove(found); return found; }
                // Monitor.Wait releases the lock until a PulseAll or 60 seconds. It returns false
                // on a timeout.
                if (!Monitor.Wait(messages, TimeSpan.FromSeconds(60))) throw new TimeoutException();
            }
    }

    public HttpResponseMessage Get(string path, string? range = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, Web + path);
        if (range != null) request.Headers.Add("Range", range);
        // A failed send comes out of Result wrapped in an AggregateException, and it is answered
        // as 503.
        try { return http.SendAsync(request).Result; }
        catch (AggregateException) { return new HttpResponseMessage(HttpStatusCode.ServiceUnavailable); }
    }

    /// A silent 8 kHz mono WAV, tagged when a title is given.
    public static void Song(string path, int seconds, string? title, byte[]? cover)
    {
        // 8000 two-byte samples a second make 16000 bytes a second, so 100 seconds is 1,600,000
        // bytes.
        var samples = new byte[16000 * seconds];
        using (var w = new BinaryWriter(File.Create(path)))
        {
            // The RIFF size is 36 plus the data: 4 bytes for "WAVE", 8 for the fmt header, 16 for
            // its body and 8 for the data header.
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + samples.Length);
            w.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); w.Write(16); w.Write((short)1); w.Write((short)1);
            // 8000 Hz, 16000 bytes a second, 2-byte blocks, 16 bits a sample.
            w.Write(8000); w.Write(16000); w.Write((short)2); w.Write((short)16);
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(samples.Length); w.Write(samples);
        }
        if (title == null) return;
        using var file = TagLib.File.Create(path);
        // Creates an ID3v2 tag when the file has none.
        var tag = file.GetTag(TagLib.TagTypes.Id3v2, true);
        (tag.Title, tag.Performers, tag.Album) = (title, ["The Quiet Hours"], "Night Market");
        tag.Pictures = [new TagLib.Picture(new TagLib.ByteVector(cover)) { MimeType = "image/png" }];
        file.Save();
    }

    public static string Temp() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;

    public static int FreePort()
    {
        // Port 0 lets the system choose a free port. It is stopped again at once, so the caller
        // can bind it.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        site.Kill();
        // ExitThread has to run on the UI thread to end its message loop.
        Form.Invoke(Application.ExitThread);
    }
}
