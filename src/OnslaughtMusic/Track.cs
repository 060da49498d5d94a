namespace OnslaughtMusic;

/// One track in the library, with its tags and file details.
public record Track(
    string Id, string Path, string Title, string Artist, string Album, string AlbumArtist,
    string Genre, int Year, int No, int Disc, double Duration, string Cover, long Added, long Mtime);
