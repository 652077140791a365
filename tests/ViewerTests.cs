/*
 * Opens the viewer on files in a fresh temporary folder through its non-public string constructor,
 * and checks its info label, title, zoom and picture through reflection. The constructor writes
 * three images: a 320×200 PNG, a 30×20 JPEG and a 50×40 WebP made by ffmpeg; Dispose deletes the
 * folder. Keys go straight to ProcessCmdKey rather than through the X server. Most tests first
 * wait for "px" in the info label, which shows the image has loaded.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

public class ViewerTests : IDisposable
{
    /// <summary>
    /// The "N" format gives 32 hex digits without dashes, and xUnit builds a new instance for each
    /// test, so every test gets its own folder.
    /// </summary>
    private readonly string folder = Path.Combine(Path.GetTempPath(), "viewer-" + Guid.NewGuid().ToString("N"));

    public ViewerTests()
    {
        Directory.CreateDirectory(folder);
        // The names photo2 and photo10 test natural order, where 2 comes before 10 although
        // "photo10" sorts first character by character.
        using (var image = new Bitmap(320, 200)) image.Save(Path.Combine(folder, "photo2.png"));
        using (var image = new Bitmap(30, 20)) image.Save(Path.Combine(folder, "photo10.jpg"));
        // WebP is a kind GDI+ cannot read: the viewer hands it to ffmpeg.
        Process.Start(new ProcessStartInfo(Files.Ffmpeg, "-v error -f lavfi -i color=red:s=50x40 -frames:v 1 \"" + Path.Combine(folder, "a.webp") + "\"") { UseShellExecute = false }).WaitForExit();
    }

    public void Dispose() { Directory.Delete(folder, true); }

    internal static Viewer Open(string path)
    {
        var viewer = (Viewer)typeof(Viewer).GetConstructor(BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(string) }, null).Invoke(new object[] { path });
        viewer.Show();
        return viewer;
    }

    internal static string Info(Viewer viewer) { return Ui.Get<Label>(viewer, "info").Text; }

    /// <summary>
    /// ProcessCmdKey is called with an empty Message; its bool result tells whether the viewer
    /// handled the key.
    /// </summary>
    internal static bool Key(Viewer viewer, Keys key)
    {
        var message = new Message();
        var arguments = new object[] { message, key };
        return (bool)typeof(Viewer).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(viewer, arguments);
    }

    [Fact]
    public void ShowsTheImageWithItsPlaceAndSize()
    {
        using (var viewer = Open(Path.Combine(folder, "photo2.png")))
        {
            Assert.True(Ui.Until(() => Info(viewer).Contains("px")), Info(viewer));
            // In natural order the folder reads a.webp, photo2.png, photo10.jpg, so photo2.png is
            // 2 / 3.
            Assert.StartsWith("photo2.png   2 / 3   ·   320 × 200 px", Info(viewer));
        }
    }

    [Fact]
    public void WebPIsDecodedByFfmpeg()
    {
        using (var viewer = Open(Path.Combine(folder, "a.webp")))
            Assert.True(Ui.Until(() => Info(viewer).Contains("50 × 40 px")), Info(viewer));
    }

    [Fact]
    public void RTurnsThePictureAQuarterTurn()
    {
        // One file loaded by GDI+ and one decoded by ffmpeg, so rotation is checked on both paths.
        foreach (string name in new[] { "photo2.png", "a.webp" })
            using (var viewer = Open(Path.Combine(folder, name)))
            {
                Assert.True(Ui.Until(() => Info(viewer).Contains("px")), Info(viewer));
                Func<Bitmap> picture = () => Ui.Get<Bitmap>(Ui.Get<View>(viewer, "view"), "picture");
                Size before = picture().Size;
                Key(viewer, Keys.R);
                Ui.Until(() => false, 300);
                // A quarter turn swaps the sides, so 320×200 becomes 200×320.
                Assert.Equal(new Size(before.Height, before.Width), picture().Size);
            }
    }

    [Fact]
    public void KeysStepThroughTheFolderInNaturalOrder()
    {
        using (var viewer = Open(Path.Combine(folder, "photo2.png")))
        {
            Ui.Until(() => Info(viewer).Contains("px"));
            Assert.True(Key(viewer, Keys.Right));
            Assert.StartsWith("photo10.jpg — Ranger View", viewer.Text);
            // From photo10.jpg, the last file, Space wraps round to a.webp.
            Key(viewer, Keys.Space);
            Assert.StartsWith("a.webp", viewer.Text);
            // Back wraps from a.webp to photo10.jpg, then Prior steps on to photo2.png.
            Key(viewer, Keys.Back);
            Key(viewer, Keys.Prior);
            Assert.StartsWith("photo2.png", viewer.Text);
        }
    }

    [Fact]
    public void ASingleFileDisablesTheStepButtonsAndEscCloses()
    {
        // A subfolder with one file, so the info has no "n / m" position part.
        string alone = Path.Combine(folder, "alone");
        Directory.CreateDirectory(alone);
        using (var image = new Bitmap(8, 8)) image.Save(Path.Combine(alone, "one.bmp"), System.Drawing.Imaging.ImageFormat.Bmp);
        using (var viewer = Open(Path.Combine(alone, "one.bmp")))
        {
            Assert.True(Ui.Until(() => Info(viewer).StartsWith("one.bmp   ·   8 × 8 px")), Info(viewer));
            foreach (Control button in Ui.Get<Label>(viewer, "info").Parent.Controls)
                if (button is Button) Assert.Equal(button.Text.StartsWith("✕"), button.Enabled);
            // Escape is handled and hides the viewer.
            Assert.True(Key(viewer, Keys.Escape));
            Assert.False(viewer.Visible);
        }
    }

    [Fact]
    public void ZoomChangesTheScale()
    {
        using (var viewer = Open(Path.Combine(folder, "photo2.png")))
        {
            var view = Ui.Get<View>(viewer, "view");
            Ui.Until(() => Info(viewer).Contains("px"));
            // D1 sets the zoom to 1, Add raises it by a quarter to 1.25, and D0 stores 0.
            Key(viewer, Keys.D1);
            Assert.Equal(1f, Ui.Get<float>(view, "zoom"));
            Key(viewer, Keys.Add);
            Assert.Equal(1.25f, Ui.Get<float>(view, "zoom"));
            Key(viewer, Keys.D0);
            Assert.Equal(0f, Ui.Get<float>(view, "zoom"));
        }
    }

    [Fact]
    public void EditWithoutTheEditorSaysSoAndStays()
    {
        using (var viewer = Open(Path.Combine(folder, "photo2.png")))
        {
            Ui.Until(() => Info(viewer).Contains("px"));
            // Return starts editing; with no editor present the info label says so and the viewer
            // stays open.
            Key(viewer, Keys.Return);
            Assert.Contains("The editor is not installed.", Info(viewer));
            Assert.True(viewer.Visible);
        }
    }

    // Runs the steps with the editor stand-in installed beside the tests and gives back what it was started with.
    internal static string Editor(Action steps, int starts = 1)
    {
        // Copies pythonw.exe from ../../bin/runtime into a runtime folder beside the tests, where
        // the viewer finds the editor; its log in that folder gains a line for each start.
        string runtime = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime"), log = Path.Combine(runtime, "pythonw.log");
        Directory.CreateDirectory(runtime);
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../bin/runtime/pythonw.exe"), Path.Combine(runtime, "pythonw.exe"), true);
        try
        {
            steps();
            // Waits until the log holds exactly starts lines, then returns all of it.
            Assert.True(Ui.Until(() => File.Exists(log) && File.ReadAllLines(log).Length == starts));
            return File.ReadAllText(log);
        }
        finally { Directory.Delete(runtime, true); }
    }

    [Fact]
    public void EditStartsTheEditorAndCloses()
    {
        string log = Editor(() =>
        {
            using (var viewer = Open(Path.Combine(folder, "photo2.png")))
            {
                Ui.Until(() => Info(viewer).Contains("px"));
                Key(viewer, Keys.Return);
                Assert.False(viewer.Visible);
            }
        });
        // The editor is launched with app.pyw, the word crop and the image's full path.
        Assert.Contains("app.pyw crop " + Path.Combine(folder, "photo2.png"), log);
    }
}
