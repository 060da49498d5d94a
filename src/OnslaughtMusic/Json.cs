using System.Text.Json;

namespace OnslaughtMusic;

/// The serializer settings of every reply and event, and the one way files are written.
public static class Json
{
    /// camelCase names, so the page reads track.title and track.no.
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    /// Writes beside the target, then swaps it in, so a crash never leaves a half-written file.
    public static void WriteAtomic(string path, string text)
    {
        var temp = path + ".tmp";
        File.WriteAllText(temp, text);
        if (File.Exists(path)) File.Replace(temp, path, null);
        else File.Move(temp, path);
    }
}
