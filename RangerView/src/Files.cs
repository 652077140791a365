/*
 * Classifies paths by lowercased extension into four kinds, lists a file's same-kind siblings in
 * natural order, and locates ffmpeg.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

// The kinds of file the app knows, told apart by extension, and where ffmpeg is found.
internal static class Files
{
    public static readonly string[] Images = (".jpg .jpeg .jpe .jfif .png .webp .avif .bmp .dib .gif .tif .tiff .ico .tga .psd .jp2 .j2k .ppm .pgm .pbm .pcx .dds .qoi .heic .heif .hif .jxr .wdp .hdp" +
        " .3fr .arw .cr2 .cr3 .crw .dcr .dng .erf .kdc .mef .mos .mrw .nef .nrw .orf .pef .raf .raw .rw2 .rwl .sr2 .srf .srw .x3f").Split(' ');
    public static readonly string[] Models = { ".stl", ".obj", ".3mf", ".ply", ".off", ".glb", ".gltf", ".step", ".stp", ".iges", ".igs" };
    public static readonly string[] Videos = ".mp4 .m4v .mov .mkv .avi .wmv .webm .flv .mpg .mpeg .m2ts .mts .3gp .vob .ogv .asf .mxf".Split(' ');
    public static readonly string[] Audios = ".mp3 .wav .flac .m4a .aac .ogg .oga .opus .wma .aiff .aif .amr .ape .ac3 .mka .wv".Split(' ');

    [DllImport("shlwapi.dll", EntryPoint = "StrCmpLogicalW", CharSet = CharSet.Unicode)]
    private static extern int StrCmpLogicalW(string a, string b);

    public static Kind? KindOf(string path)
    {
        // Case does not matter, so ".MP4" matches ".mp4"; a name with no extension, or one in no
        // list, gives null.
        string extension = Path.GetExtension(path).ToLowerInvariant();
        if (Array.IndexOf(Images, extension) >= 0) return Kind.Image;
        if (Array.IndexOf(Models, extension) >= 0) return Kind.Model;
        if (Array.IndexOf(Videos, extension) >= 0) return Kind.Video;
        if (Array.IndexOf(Audios, extension) >= 0) return Kind.Audio;
        return null;
    }

    // The files of the same kind in the same folder, in the order Explorer sorts names,
    // with the file itself always among them even if the folder cannot be read.
    public static List<string> Neighbours(string path, Kind kind)
    {
        var list = new List<string>();
        try
        {
            // A folder that cannot be listed leaves the list empty, and the file is then added
            // alone.
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(path)))
                if (KindOf(file) == kind) list.Add(file);
        }
        catch (Exception) { }
        // The comparison ignores case, so the file is not listed twice under differently cased
        // paths.
        if (!list.Exists(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase))) list.Add(path);
        // StrCmpLogicalW compares runs of digits as numbers, so clip2 sorts before clip10.
        list.Sort(StrCmpLogicalW);
        return list;
    }

    // The copy shipped beside the app, or else the one named in the environment.
    public static string Ffmpeg
    {
        get
        {
            string bundled = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ffmpeg\\ffmpeg.exe");
            if (File.Exists(bundled)) return bundled;
            // If the environment variable is unset, the bundled path is returned even though no
            // file exists there.
            return Environment.GetEnvironmentVariable("RANGER_FFMPEG") ?? bundled;
        }
    }
}
