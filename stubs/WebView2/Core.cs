// A stand-in for WebView2's core, which exists only on Windows. Navigate serves the app's origin
// on 127.0.0.1 (port from ONSLAUGHT_MUSIC_WEB_PORT, default 8710) to any browser: each request is
// raised as WebResourceRequested on the UI thread and answered with the Response that is set. HTML
// answers get a script that gives the page chrome.webview over /webview/post and /webview/events.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core;

public enum CoreWebView2WebResourceContext { All }

public class CoreWebView2EnvironmentOptions(string additionalBrowserArguments)
{
    public string AdditionalBrowserArguments { get; } = additionalBrowserArguments;
}

public class CoreWebView2Environment
{
    /// <summary>
    /// Every argument is ignored and no browser starts. The real WebView2 environment uses the
    /// given folders and browser arguments.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder,
        string userDataFolder, CoreWebView2EnvironmentOptions options) => Task.FromResult(new CoreWebView2Environment());

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode,
        string reasonPhrase, string headers) => new(content, statusCode, reasonPhrase, headers);
}

public class CoreWebView2WebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
{
    public Stream? Content { get; } = content;
    public int StatusCode { get; } = statusCode;
    public string ReasonPhrase { get; } = reasonPhrase;
    public string Headers { get; } = headers;
}

public class CoreWebView2HttpRequestHeaders(System.Collections.Specialized.NameValueCollection headers)
{
    public bool Contains(string name) => headers[name] != null;
    public string GetHeader(string name) => headers[name];
}

public class CoreWebView2WebResourceRequest(string uri, CoreWebView2HttpRequestHeaders headers)
{
    public string Uri { get; } = uri;
    public CoreWebView2HttpRequestHeaders Headers { get; } = headers;
}

public class CoreWebView2WebResourceRequestedEventArgs(CoreWebView2WebResourceRequest request) : EventArgs
{
    public CoreWebView2WebResourceRequest Request { get; } = request;
    public CoreWebView2WebResourceResponse? Response { get; set; }
}

public class CoreWebView2WebMessageReceivedEventArgs(string json) : EventArgs
{
    public string WebMessageAsJson { get; } = json;
}

public class CoreWebView2NewWindowRequestedEventArgs(string uri) : EventArgs
{
    public string Uri { get; } = uri;
    public bool Handled { get; set; }
}

/// <summary>
/// Nothing in this stub reads these settings. The real WebView2 applies them to the page.
/// </summary>
public class CoreWebView2Settings
{
    public bool AreDefaultContextMenusEnabled { get; set; } = true;
    public bool IsStatusBarEnabled { get; set; } = true;
    public bool IsZoomControlEnabled { get; set; } = true;
    public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    public bool AreDevToolsEnabled { get; set; } = true;
}

public class CoreWebView2(Control ui, CoreWebView2Environment environment)
{
    private const string Bridge = "<script>(()=>{const h=[],s=new EventSource('/webview/events')," +
        "o=new Promise(r=>s.onopen=r);s.onmessage=m=>{const data=JSON.parse(m.data);h.forEach(f=>f({data}))};" +
        "window.chrome={webview:{addEventListener:(t,f)=>t==='message'&&h.push(f),postMessage:m=>o.then(()=>" +
        "fetch('/webview/post',{method:'POST',body:JSON.stringify(m)}))}}})()</script>";

    private readonly HttpListener listener = new();
    private readonly List<HttpListenerResponse> pages = [];

    public CoreWebView2Environment Environment { get; } = environment;
    public CoreWebView2Settings Settings { get; } = new();
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
    public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
    /// <summary>
    /// This stub never raises NewWindowRequested. The real WebView2 raises it when the page asks
    /// for a new window.
    /// </summary>
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;

    /// Every relayed request is under the app's origin, so each one is raised.
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) { }

    public void Navigate(string uri)
    {
        var port = System.Environment.GetEnvironmentVariable("ONSLAUGHT_MUSIC_WEB_PORT") is { Length: > 0 } p ? p : "8710";
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        Console.WriteLine($"Open http://127.0.0.1:{port}{new Uri(uri).PathAndQuery}");
        _ = Task.Run(Serve);
    }

    public void PostWebMessageAsJson(string json)
    {
        var line = Encoding.UTF8.GetBytes("data: " + json + "\n\n");
        lock (pages)
            foreach (var page in pages.ToList())
                try { page.OutputStream.Write(line, 0, line.Length); page.OutputStream.Flush(); }
                catch (Exception e) when (e is IOException or HttpListenerException or ObjectDisposedException) { pages.Remove(page); }
    }

    private async Task Serve()
    {
        while (listener.IsListening)
        {
            var context = await listener.GetContextAsync();
            _ = Task.Run(() => Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        var (request, response) = (context.Request, context.Response);
        try
        {
            if (request.Url.AbsolutePath == "/webview/post")
            {
                var json = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();
                ui.BeginInvoke(() => WebMessageReceived?.Invoke(this, new(json)));
                response.StatusCode = 204;
            }
            else if (request.Url.AbsolutePath == "/webview/events")
            {
                // The page's event stream stays open; PostWebMessageAsJson writes to it.
                response.ContentType = "text/event-stream";
                response.SendChunked = true;
                var open = Encoding.UTF8.GetBytes(": open\n\n");
                response.OutputStream.Write(open, 0, open.Length);
                response.OutputStream.Flush();
                lock (pages) pages.Add(response);
                return;
            }
            else Relay(request, response);
        }
        catch (Exception e) when (e is IOException or HttpListenerException) { }
        response.Close();
    }

    private void Relay(HttpListenerRequest request, HttpListenerResponse response)
    {
        var args = new CoreWebView2WebResourceRequestedEventArgs(new(
            "https://app.local" + request.RawUrl, new(request.Headers)));
        ui.Invoke(() => WebResourceRequested?.Invoke(this, args));
        // A request that no handler answers gets 404 here. The real WebView2 would go on and load
        // it from the network.
        var answer = args.Response ?? Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
        response.StatusCode = answer.StatusCode;
        response.StatusDescription = answer.ReasonPhrase;
        var body = new MemoryStream();
        answer.Content?.CopyTo(body);
        foreach (var header in answer.Headers.Split(["\r\n"], StringSplitOptions.RemoveEmptyEntries))
        {
            var (name, value) = (header[..header.IndexOf(':')], header[(header.IndexOf(':') + 1)..].Trim());
            if (name == "Content-Type") response.ContentType = value;
            else if (name != "Content-Length") response.Headers[name] = value;
        }
        var bytes = body.ToArray();
        if (response.ContentType?.StartsWith("text/html") == true)
        {
            var html = Encoding.UTF8.GetString(bytes);
            var head = html.IndexOf("<head>", StringComparison.OrdinalIgnoreCase);
            bytes = Encoding.UTF8.GetBytes(html.Insert(head < 0 ? 0 : head + 6, Bridge));
        }
        response.ContentLength64 = bytes.Length;
        response.OutputStream.Write(bytes, 0, bytes.Length);
    }
}
