using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace OnslaughtMusic;

/// The music folders and the tracks found in them, saved as library.json in the data folder.
/// Scan runs on a pool thread while the UI thread reads, so each change swaps in new lists.
public class Library
{
    private static readonly string[] AudioTypes =
        [".mp3", ".flac", ".m4a", ".aac", ".ogg", ".oga", ".opus", ".wav", ".webm"];

    private record Saved(List<string> Folders, List<Track> Tracks);

    private readonly string file;
    private readonly object scanning = new(), saving = new();
    private List<string> folders = [];
    private List<Track> tracks = [];
    private Dictionary<string, Track> byId = [];

    public IReadOnlyList<string> Folders => folders;
    public IReadOnlyList<Track> Tracks => tracks;
    public string CoverDir { get; }

    public Library(string dataDir)
    {
        file = Path.Combine(dataDir, "library.json");
        CoverDir = Path.Combine(dataDir, "covers");
        Directory.CreateDirectory(CoverDir);
        // A missing or unreadable file starts an empty library.
        try
        {
            var saved = JsonSerializer.Deserialize<Saved>(File.ReadAllText(file), Json.Options);
            folders = saved?.Folders ?? [];
            SetTracks(saved?.Tracks ?? []);
        }
        catch (Exception e) when (e is IOException or JsonException) { }
    }

    /// The file of a library track, or null for an unknown id.
    public string? PathFor(string id) => byId.TryGetValue(id, out var track) ? track.Path : null;

    /// Lowercase hex of the text's SHA-256, cut to length characters.
    public static string Hash(string text, int length) => Hex(Encoding.UTF8.GetBytes(text), length);

    private static string Hex(byte[] data, int length)
    {
        using var sha = SHA256.Create();
        return Convert.ToHexString(sha.ComputeHash(data)).ToLowerInvariant()[..length];
    }

    public void AddFolder(string path)
    {
        if (!folders.Contains(path)) folders = [.. folders, path];
        Save();
    }

    public void RemoveFolder(string path)
    {
        folders = folders.Where(f => f != path).ToList();
        SetTracks(tracks.Where(t => InFolders(t.Path)).ToList());
        Save();
    }

    /// Reads every audio file under the folders, reporting progress(done, total). A file is read
    /// again only when its Mtime changed; files that are gone drop out.
    public void Scan(Action<int, int> progress)
    {
        lock (scanning)
        {
            var known = byId;
            var files = folders.Where(Directory.Exists)
                .SelectMany(f => Directory.EnumerateFiles(f, "*", SearchOption.AllDirectories))
                .Where(f => AudioTypes.Contains(Path.GetExtension(f).ToLowerInvariant()))
                .Distinct().ToList();
            var found = new List<Track>();
            for (int i = 0; i < files.Count; i++)
            {
                var id = Hash(files[i], 16);
                var mtime = new DateTimeOffset(File.GetLastWriteTimeUtc(files[i])).ToUnixTimeMilliseconds();
                known.TryGetValue(id, out var old);
                found.Add(old != null && old.Mtime == mtime ? old
                    : Read(files[i], id, mtime, old?.Added ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
                progress(i + 1, files.Count);
            }
            // A folder removed while the scan ran keeps its tracks out.
            SetTracks(found.Where(t => InFolders(t.Path)).ToList());
            Save();
        }
    }

    private Track Read(string path, string id, long mtime, long added)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        try
        {
            using var media = TagLib.File.Create(path);
            var tag = media.Tag;
            return new Track(id, path, string.IsNullOrWhiteSpace(tag.Title) ? name : tag.Title,
                tag.FirstPerformer ?? "", tag.Album ?? "", tag.FirstAlbumArtist ?? "", tag.FirstGenre ?? "",
                (int)tag.Year, (int)tag.Track, (int)tag.Disc, media.Properties?.Duration.TotalSeconds ?? 0,
                WriteCover(tag.Pictures.FirstOrDefault()), added, mtime);
        }
        // A file TagLib cannot read is still listed, under its file name.
        catch (Exception e) when (e is TagLib.CorruptFileException or TagLib.UnsupportedFormatException)
        {
            return new Track(id, path, name, "", "", "", "", 0, 0, 0, 0, "", added, mtime);
        }
    }

    /// Covers are named by their content, since they are served as cacheable for a year.
    private string WriteCover(TagLib.IPicture? picture)
    {
        if (picture == null || picture.Data.Count == 0) return "";
        var bytes = picture.Data.Data;
        var name = Hex(bytes, 16) + (picture.MimeType == "image/png" ? ".png" : ".jpg");
        var path = Path.Combine(CoverDir, name);
        if (!File.Exists(path)) File.WriteAllBytes(path, bytes);
        return name;
    }

    private bool InFolders(string path) => folders.Any(f =>
        path.StartsWith(f.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar));

    private void SetTracks(List<Track> list)
    {
        byId = list.ToDictionary(t => t.Id);
        tracks = list;
    }

    // A scan saves from its pool thread while folder changes save from the UI thread.
    private void Save()
    {
        lock (saving) Json.WriteAtomic(file, JsonSerializer.Serialize(new Saved(folders, tracks), Json.Options));
    }
}
