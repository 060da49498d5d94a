/*
 * Drives one Library through two scans and a folder removal on real files. It checks that a
 * changed file is read again under its old id and Added time, that a deleted file drops out, and
 * that library.json follows each change.
 */
namespace OnslaughtMusic.Tests;

public class LibraryTests
{
    [Fact]
    public void RescansKeepAddedRereadChangedFilesAndDropGoneOnes()
    {
        string data = App.Temp(), music = App.Temp(), song = Path.Combine(music, "a.wav"), gone = Path.Combine(music, "b.wav");
        App.Song(song, 1, "First", [1, 2, 3]);
        App.Song(gone, 1, null, null);
        var library = new Library(data);
        library.AddFolder(music);
        library.Scan((_, _) => { });
        var first = library.Tracks.Single(t => t.Path == song);
        Assert.Equal([1, 2, 3], File.ReadAllBytes(Path.Combine(library.CoverDir, first.Cover)));

        App.Song(song, 1, "Second", [4, 5]);
        // Scan reads a file again only when its write time changed, so the time is moved a minute
        // ahead to force that.
        File.SetLastWriteTimeUtc(song, DateTime.UtcNow.AddMinutes(1));
        File.Delete(gone);
        var progress = new List<(int, int)>();
        library.Scan((done, total) => progress.Add((done, total)));
        var second = Assert.Single(library.Tracks);
        // One file is left, so progress is reported once, as (1, 1).
        Assert.Equal([(1, 1)], progress);
        Assert.Equal(("Second", first.Id, first.Added), (second.Title, second.Id, second.Added));
        Assert.NotEqual(first.Cover, second.Cover);
        // A fresh Library reads library.json, which shows that Scan saved the new list.
        Assert.Equal(song, new Library(data).PathFor(first.Id));

        library.RemoveFolder(music);
        Assert.Empty(library.Tracks);
        Assert.Null(library.PathFor(first.Id));
        // RemoveFolder saves too, so a new Library sees no folders.
        Assert.Empty(new Library(data).Folders);
    }
}
