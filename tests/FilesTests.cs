/*
 * Checks how Files classifies and groups paths. KindOf maps a known extension, in any letter case,
 * to a Kind, and gives null when there is no extension or it is unknown. Neighbours lists the
 * files of the same Kind in the folder in natural order.
 */
using System.IO;
using Xunit;

public class FilesTests
{
    [Fact]
    public void KindIgnoresCaseAndNeedsAnExtension()
    {
        Assert.Equal(Kind.Video, Files.KindOf("clip.MP4"));
        Assert.Equal(Kind.Model, Files.KindOf("part.Stl"));
        Assert.Null(Files.KindOf("README"));
        Assert.Null(Files.KindOf("notes.txt"));
    }

    [Fact]
    public void NeighboursAreInNaturalOrderAndIncludeTheFile()
    {
        string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        Directory.CreateDirectory(folder);
        try
        {
            foreach (string name in new[] { "clip10.mp4", "Clip2.mp4", "clip1.mp4", "song.mp3" }) File.WriteAllText(Path.Combine(folder, name), "");
            var list = Files.Neighbours(Path.Combine(folder, "clip10.mp4"), Kind.Video);
            // Natural order compares digit runs as numbers and ignores case, giving clip1, Clip2,
            // clip10; song.mp3 is another Kind and is left out.
            Assert.Equal(new[] { "clip1.mp4", "Clip2.mp4", "clip10.mp4" }, list.ConvertAll(Path.GetFileName));
        }
        finally { Directory.Delete(folder, true); }
        // A folder that cannot be read still lists the file itself.
        Assert.Equal(new[] { "/nowhere/x.png" }, Files.Neighbours("/nowhere/x.png", Kind.Image));
    }
}
