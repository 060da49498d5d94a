/*
 * Tests the running program through one App shared by every test in this class. xUnit builds the
 * App once for the class and runs these tests one at a time. Each test makes bridge calls or plain
 * HTTP requests and checks the replies, the events and the files written under Data. Some calls,
 * such as saveState and signIn, change state that later tests in the class see.
 */
using System.Net;
using System.Net.Sockets;

namespace OnslaughtMusic.Tests;

public class PlayerTests(App app) : IClassFixture<App>
{
    [Fact]
    public void ThePageIsServedFromWwwrootOnly()
    {
        Assert.True((bool)app.Form.Invoke(() => app.Form.Visible));
        var page = app.Get("/index.html");
        Assert.Contains("chrome.webview", page.Content.ReadAsStringAsync().Result);
        Assert.Equal("no-cache", page.Headers.CacheControl?.ToString());
        // "%2f" hides a slash, so this path reaches above the web root. It must be refused with
        // 403, while a missing file inside the root gives 404.
        Assert.Equal(HttpStatusCode.Forbidden, app.Get("/..%2fOnslaughtMusic.exe.config").StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, app.Get("/missing.js").StatusCode);
    }

    [Fact]
    public void ReadyScansTheFolderAndEachTrackPlaysInRangedChunksWithItsCover()
    {
        var tracks = app.Scanned["tracks"]!.AsArray();
        var tagged = tracks.Single(t => t!["title"]!.ToString() == "Paper Lanterns")!;
        Assert.Equal("The Quiet Hours", tagged["artist"]!.ToString());
        // With precision 0, both durations are rounded to whole seconds before they are compared.
        Assert.Equal(100, tagged["duration"]!.GetValue<double>(), 0);
        Assert.Contains(tracks, t => t!["title"]!.ToString() == "untagged" && t["cover"]!.ToString() == "");
        Assert.Equal(HttpStatusCode.OK, app.Get("/cover/" + tagged["cover"]).StatusCode);

        var media = "/media/" + tagged["id"];
        var length = new FileInfo(tagged["path"]!.ToString()).Length;
        // The file is 1,600,044 bytes of WAV plus its tag. An open range from 0 is answered with
        // 1,048,576 bytes, ending at 1048575, not the whole file.
        var first = app.Get(media, "bytes=0-");
        Assert.Equal(HttpStatusCode.PartialContent, first.StatusCode);
        Assert.Equal($"bytes 0-1048575/{length}", first.Content.Headers.ContentRange?.ToString());
        // A suffix range of -10 means the last ten bytes: length-10 to length-1.
        Assert.Equal($"bytes {length - 10}-{length - 1}/{length}", app.Get(media, "bytes=-10").Content.Headers.ContentRange?.ToString());
        // A start at the file length lies past the last byte, so it is refused with 416.
        Assert.Equal(HttpStatusCode.RequestedRangeNotSatisfiable, app.Get(media, $"bytes={length}-").StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, app.Get("/media/unknown").StatusCode);
    }

    [Fact]
    public void InitReturnsTheSavedStateAndTheAppDetails()
    {
        app.Call("saveState", new { json = "{\"volume\":0.25}" });
        var init = app.Call("init")!;
        Assert.Equal("{\"volume\":0.25}", init["state"]?.ToString());
        Assert.Equal("Onslaught Music", init["app"]?.ToString());
        Assert.False(init["updates"]!.GetValue<bool>());
        Assert.Null(app.Call("checkUpdate"));
        Assert.Equal("Unknown method nope", Assert.Throws<InvalidOperationException>(() => app.Call("nope")).Message);
    }

    [Fact]
    public void LyricsComeFromSearchAreCachedAndAMissIsRetriedAfterThreeDays()
    {
        var hit = app.Call("lyrics", new { title = "Paper Lanterns", artist = "The Quiet Hours", album = "Night Market", duration = 100 });
        Assert.StartsWith("[00:05.00] Paper lanterns", hit?["synced"]?.ToString());
        var miss = new { title = "Unknown Song", artist = "Nobody", album = "", duration = 0, force = false };
        Assert.False(app.Call("lyrics", miss)?["found"]?.GetValue<bool>());
        // The cache file is named by a 16-character hash of the lowercased "artist|title".
        var cache = Path.Combine(app.Data, "lyrics", Library.Hash("nobody|unknown song", 16) + ".json");
        // Ages the cache file by daysOld, asks again, and reports whether the file was rewritten
        // within the last day.
        bool Refetched(object args, int daysOld)
        {
            File.SetLastWriteTimeUtc(cache, DateTime.UtcNow.AddDays(-daysOld));
            app.Call("lyrics", args);
            return File.GetLastWriteTimeUtc(cache) > DateTime.UtcNow.AddDays(-1);
        }
        // A two-day-old miss is kept, a four-day-old one is fetched again, and force fetches even
        // at two days.
        Assert.False(Refetched(miss, 2));
        Assert.True(Refetched(miss with { }, 4));
        Assert.True(Refetched(new { miss.title, miss.artist, miss.album, miss.duration, force = true }, 2));
    }

    [Fact]
    public void SignInKeepsTheUsersStateCloudAndApiUntilSignOutOrA401()
    {
        Assert.Equal("local-user", app.Call("signIn")?["id"]?.ToString());
        Assert.Equal("Local User", app.Call("account")?["name"]?.ToString());
        app.Call("saveState", new { json = "{}" });
        // The user's state file is named by a 12-character hash of the user id.
        Assert.True(File.Exists(Path.Combine(app.Data, "state-" + Library.Hash("local-user", 12) + ".json")));
        app.Call("cloudPut", new { doc = new { volume = 0.5 } });
        Assert.Equal(0.5, app.Call("cloudGet")?["data"]?["volume"]?.GetValue<double>());
        Assert.NotNull(app.Call("api", new { path = "/songs" })?["songs"]);
        Assert.Equal("Bad path.", Assert.Throws<InvalidOperationException>(() => app.Call("api", new { path = "/../me" })).Message);

        // The site forgets the token behind the program's back: its next call gets a 401 and signs out.
        app.Call("api", new { path = "/logout", method = "post" });
        // After the logout, the next api call fails with "Sign in again.", and the account and
        // account.bin are gone.
        Assert.Equal("Sign in again.", Assert.Throws<InvalidOperationException>(() => app.Call("api", new { path = "/me" })).Message);
        Assert.Null(app.Call("account"));
        Assert.False(File.Exists(Path.Combine(app.Data, "account.bin")));

        app.Call("signIn");
        app.Call("signOut");
        Assert.Null(app.Call("account"));
    }

    [Fact]
    public void SpotifyAuthReturnsTheCodeOrPortBusy()
    {
        var port = App.FreePort();
        // The redirect goes to /spotify-callback on a loopback port, and the state "s1" must come
        // back with the code.
        var url = $"https://accounts.spotify.com/authorize?client_id=x&response_type=code&redirect_uri=http%3A%2F%2F127.0.0.1%3A{port}%2Fspotify-callback&state=s1";
        var reply = app.Call("spotifyAuth", new { url, port })!;
        Assert.Equal("s1", reply["state"]?.ToString());
        Assert.NotEmpty(reply["code"]!.ToString());

        // While the port is held, the reply is a port_busy error rather than a thrown error.
        var busy = new TcpListener(IPAddress.Loopback, port);
        busy.Start();
        try { Assert.Equal("port_busy", app.Call("spotifyAuth", new { url, port })?["error"]?.ToString()); }
        finally { busy.Stop(); }
        // An authorize URL on another host is refused with an error.
        Assert.Throws<InvalidOperationException>(() => app.Call("spotifyAuth", new { url = "https://example.com/authorize?", port }));
    }

    [Fact]
    public void MiniModeShrinksTheWindowAndClosingLeavesIt()
    {
        app.Call("setMini", new { on = true });
        Assert.Equal((new Size(440, 168), true), app.Form.Invoke(() => (app.Form.Size, app.Form.TopMost)));
        // Closing the form while mini sends a "mini" event of false and drops TopMost.
        app.Form.Invoke(app.Form.Close);
        Assert.False(app.Wait(m => m["evt"]?.ToString() == "mini")["data"]!.GetValue<bool>());
        Assert.False((bool)app.Form.Invoke(() => app.Form.TopMost));
    }
}
