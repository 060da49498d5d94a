/*
 * Wraps a Velopack UpdateManager built from update.json beside the executable. A githubRepo entry
 * wins over a url, and a site entry overrides the default site. Any read or parse failure leaves
 * the updater unconfigured. CheckAsync stores the update it finds in pending, and InstallAsync
 * requires that, so a check must come first.
 */
using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;

namespace OnslaughtMusic;

public class Updater
{
    private readonly UpdateManager? manager;
    private UpdateInfo? pending;

    public string CurrentVersion { get; }
    public string Site { get; }

    public Updater()
    {
        // update.json sits next to the exe and tells the app where
        // updates live and which site to use.
        Site = "https://music-site.example";
        CurrentVersion = typeof(Updater).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
        try
        {
            var cfg = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "update.json")));
            var repo = cfg?["githubRepo"]?.ToString() ?? "";
            var url = cfg?["url"]?.ToString() ?? "";
            var site = cfg?["site"]?.ToString();
            if (!string.IsNullOrEmpty(site)) Site = site!;
            if (repo.Length > 0) {
                // No access token is passed, and prereleases are excluded.
                manager = new UpdateManager(new GithubSource(repo, null, false));
            } else if (url.Length > 0) {
                manager = new UpdateManager(new SimpleWebSource(url));
            }
            if (manager?.CurrentVersion != null) CurrentVersion = manager.CurrentVersion.ToString();
        }
        catch { manager = null; }
    }

    public bool Configured => manager != null;
    public bool IsInstalled => manager?.IsInstalled ?? false;

    /// <summary>
    /// A published update,
    /// or null when current (or unconfigured / not running installed).
    /// </summary>
    public async Task<object?> CheckAsync()
    {
        // Only an installed app can update; a run from a build folder returns null.
        if (manager is null || !manager.IsInstalled) return null;
        // A null result also clears pending, so a later InstallAsync throws.
        pending = await manager.CheckForUpdatesAsync();
        if (pending is null) return null;
        return new
        {
            version = pending.TargetFullRelease.Version.ToString(),
            notes = pending.TargetFullRelease.NotesMarkdown ?? "",
        };
    }

    public async Task InstallAsync(Action<int> progress)
    {
        if (manager is null || pending is null) throw new InvalidOperationException("No update is ready.");
        // Progress receives the download percentage before the release is applied and the app
        // restarts.
        await manager.DownloadUpdatesAsync(pending, progress);
        manager.ApplyUpdatesAndRestart(pending.TargetFullRelease);
    }
}
