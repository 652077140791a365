/*
 * Drives a Tray inside the test process, and one RangerCapture.exe under mono, and checks the
 * results on disk. Screenshots are PNG files in a new temporary folder, and cues are counted by
 * the size of the file named in RANGER_WAVE_FILE, which each cue is expected to grow by 800 bytes.
 * The tray's private fields are reached by name. Steps that must answer the modal picker run on a
 * worker through Meanwhile, and menu clicks are posted to the UI thread. Settings live in the
 * registry and outlast each test, so the constructor resets them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Ranger Capture through its tray, with keys and the mouse going through the X server to its hooks.
public class CaptureTests : IDisposable
{
    /// <summary>
    /// A new folder for each instance; xUnit builds a new instance for each test, so no test sees
    /// another's shots or sound file.
    /// </summary>
    internal readonly string folder = Path.Combine(Path.GetTempPath(), "capture-" + Guid.NewGuid().ToString("N"));
    private readonly string wave;
    private readonly List<Form> forms = new List<Form>();

    public CaptureTests()
    {
        Directory.CreateDirectory(folder);
        wave = Path.Combine(folder, "played.raw");
        Environment.SetEnvironmentVariable("RANGER_WAVE_FILE", wave);
        // Options write to the user's registry key and outlive the test, so every toggle is set
        // here; the shots subfolder does not exist yet.
        Options.Folder = Path.Combine(folder, "shots");
        Options.Intercept = true;
        Options.ShotSound = true;
        Options.LayoutSounds = false;
        Options.AutoSwitch = false;
        X.Layouts("us,ru,br");
    }

    public void Dispose()
    {
        // Copied to a list first, because disposing forms changes Application.OpenForms while it
        // is being enumerated; this takes in previews and red forms alike.
        foreach (Form form in Application.OpenForms.Cast<Form>().Concat(forms).ToList()) form.Dispose();
        Environment.SetEnvironmentVariable("RANGER_WAVE_FILE", null);
        Directory.Delete(folder, true);
    }

    internal static Tray Start()
    {
        var tray = new Tray();
        Assert.True(Ui.Until(() => Ui.Get<IntPtr>(tray, "hook") != IntPtr.Zero && Ui.Get<IntPtr>(tray, "mouseHook") != IntPtr.Zero));
        Thread.Sleep(300);
        return tray;
    }

    internal static ToolStripItem Item(Tray tray, string text)
    {
        Ui.Call(tray, "BuildMenu");
        var menu = Ui.Get<NotifyIcon>(tray, "icon").ContextMenuStrip;
        // Flattens the top-level items together with their direct drop-down items, one level deep;
        // First throws when no text starts with the prefix, and that exception fails the test.
        var items = menu.Items.Cast<ToolStripItem>().SelectMany(i => new[] { i }.Concat((i as ToolStripMenuItem)?.DropDownItems.Cast<ToolStripItem>() ?? new ToolStripItem[0]));
        return items.First(i => i.Text != null && i.Text.StartsWith(text));
    }

    // Oldest first.
    private string[] Shots() { return Directory.Exists(Options.Folder) ? Directory.GetFiles(Options.Folder, "*.png").OrderBy(File.GetLastWriteTimeUtc).ToArray() : new string[0]; }

    internal long Played() { return File.Exists(wave) ? new FileInfo(wave).Length : 0; }

    private Form Red()
    {
        // 200×150 at (100,100), so the points (150,150), (120,110) to (220,160) and (110,105) used
        // below all fall on it, and its size is what window shots must have.
        var form = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(100, 100, 200, 150), BackColor = Color.Red };
        forms.Add(form);
        form.Show();
        Ui.Until(() => false, 500);
        return form;
    }

    // The steps run on another thread while this one pumps messages, so that they can answer the
    // picker while it sits in its modal loop; when they fail, the picker is closed and the failure
    // comes back here.
    internal static void Meanwhile(Tray tray, Action steps)
    {
        Exception failed = null;
        var thread = new Thread(() =>
        {
            try { steps(); }
            catch (Exception e)
            {
                failed = e;
                // The picker is closed through BeginInvoke on its own thread, which ends its modal
                // loop so that the pumping thread can finish and rethrow.
                Picker open = Ui.Get<Picker>(tray, "picker");
                if (open != null) open.BeginInvoke((Action)open.Close);
            }
        });
        thread.Start();
        Assert.True(Ui.Until(() => !thread.IsAlive, 30000));
        if (failed != null) throw failed;
    }

    // Starts the menu item on the UI thread from the steps' thread.
    private static void Click(Tray tray, string item)
    {
        ToolStripItem found = Item(tray, item);
        // PerformClick is posted to the UI thread because the menu items belong to it and this
        // code runs on the steps' worker.
        Ui.Get<Control>(tray, "ui").BeginInvoke((Action)found.PerformClick);
    }

    internal static void WhenPicking(Tray tray)
    {
        // SpinWait.SpinUntil pumps no messages, which is fine because it runs on the worker; the
        // limit is 10 s, followed by a 400 ms pause before any input.
        Assert.True(SpinWait.SpinUntil(() => { Picker p = Ui.Get<Picker>(tray, "picker"); return p != null && p.Visible; }, 10000));
        Thread.Sleep(400);
    }

    /// <summary>
    /// Image.FromFile keeps the file open until it is disposed, so the pixels are copied into a new
    /// Bitmap and the file is freed for later listings and for the delete in Dispose.
    /// </summary>
    private static Bitmap Load(string file) { using (var image = Image.FromFile(file)) return new Bitmap(image); }

    [Fact]
    public void StartShowsTheIconAndItsMenuAndQuitEndsTheLoop()
    {
        using (Tray tray = Start())
        {
            NotifyIcon icon = Ui.Get<NotifyIcon>(tray, "icon");
            Assert.True(icon.Visible);
            // PrtSc because the constructor turned Intercept on; with it off, the text names
            // Ctrl+Alt+S instead.
            Assert.Equal("Ranger Capture — PrtSc", icon.Text);
            var texts = icon.ContextMenuStrip.Items.Cast<ToolStripItem>().Select(i => i.Text).ToList();
            Assert.Equal("Take screenshot\tPrtSc", texts[0]);
            Assert.Equal("Quit Ranger Capture", texts.Last());
            // Quit is clicked from within the loop that it ends, as Main runs it.
            Ui.Get<Control>(tray, "ui").BeginInvoke((Action)(() => icon.ContextMenuStrip.Items.Cast<ToolStripItem>().Last().PerformClick()));
            using (var guard = new System.Windows.Forms.Timer { Interval = 10000 })
            {
                guard.Tick += delegate { guard.Stop(); Application.ExitThread(); };
                guard.Start();
                Application.Run();
                // The guard stops itself before it ends the loop, so Enabled still being true
                // means Quit ended Application.Run within 10 s, not the guard.
                Assert.True(guard.Enabled);
            }
        }
    }

    [Fact]
    public void StartedAsAProgramItTakesTheScreenOnShiftPrintScreen()
    {
        // A separate process under mono, so the program's own Main and its Tray run; it is killed
        // in finally, since nothing else ends it.
        using (var capture = Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../bin/RangerCapture.exe") + "\"") { UseShellExecute = false }))
        {
            try
            {
                Ui.Until(() => false, 4000);
                X.Keys("Shift_L", "Print");
                Assert.True(Ui.Until(() => Shots().Length == 1));
            }
            finally { capture.Kill(); }
        }
    }

    [Fact]
    public void TogglesChangeTheIconTextAndLastAcrossARestart()
    {
        using (Tray tray = Start())
        {
            // Each click flips one toggle from its constructor value: Intercept and ShotSound to
            // off, LayoutSounds and AutoSwitch to on; the second Tray must read them back from the
            // registry.
            Item(tray, "Use the Print Screen key").PerformClick();
            Item(tray, "Sound on keyboard layout change").PerformClick();
            Item(tray, "Auto-switch layout").PerformClick();
            Item(tray, "Sound on screenshot").PerformClick();
            Ui.Call(tray, "BuildMenu");
            Assert.Equal("Ranger Capture — Ctrl+Alt+S", Ui.Get<NotifyIcon>(tray, "icon").Text);
        }
        using (Tray tray = Start())
        {
            Assert.False(((ToolStripMenuItem)Item(tray, "Use the Print Screen key")).Checked);
            Assert.True(((ToolStripMenuItem)Item(tray, "Sound on keyboard layout change")).Checked);
            Assert.True(((ToolStripMenuItem)Item(tray, "Auto-switch layout")).Checked);
            Assert.False(((ToolStripMenuItem)Item(tray, "Sound on screenshot")).Checked);
            Assert.Equal("Ranger Capture — Ctrl+Alt+S", Ui.Get<NotifyIcon>(tray, "icon").Text);
        }
    }

    [Fact]
    public void ScreenAndWindowShotsHoldTheRealPixelsAndOpenAPreview()
    {
        Form red = Red();
        using (Tray tray = Start())
        {
            X.Move(new Point(150, 150));
            X.Keys("Shift_L", "Print");
            Assert.True(Ui.Until(() => Shots().Length == 1));
            using (Bitmap screen = Load(Shots()[0]))
            {
                Assert.Equal(Screen.PrimaryScreen.Bounds.Size, screen.Size);
                Assert.Equal(Color.Red.ToArgb(), screen.GetPixel(150, 150).ToArgb());
            }
            Assert.Contains(Application.OpenForms.Cast<Form>(), f => f.Text == Path.GetFileName(Shots()[0]));
            // 800 bytes: exactly one cue, the shot sound.
            Assert.True(Ui.Until(() => Played() == 800));
            // Preview titles its window with the file name, so ".png" picks out the previews; they
            // are closed before the next shot.
            foreach (Form preview in Application.OpenForms.Cast<Form>().Where(f => f.Text.EndsWith(".png")).ToList()) preview.Close();
            Ui.Until(() => false, 300);

            // Alt+Print Screen takes the window under the pointer (the X focus follows it here).
            X.Keys("Alt_L", "Print");
            Assert.True(Ui.Until(() => Shots().Length == 2));
            using (Bitmap window = Load(Shots()[1]))
            {
                // The red form's size, 200×150, with (100,75) at its middle.
                Assert.Equal(red.Size, window.Size);
                Assert.Equal(Color.Red.ToArgb(), window.GetPixel(100, 75).ToArgb());
            }
        }
    }

    [Fact]
    public void AScreenTakenFromTheMenuLeavesTheMenuOut()
    {
        Red();
        using (Tray tray = Start())
        {
            ContextMenuStrip menu = Ui.Get<NotifyIcon>(tray, "icon").ContextMenuStrip;
            // Shown over the red form, so the item's left end lies on red pixels whenever the menu
            // is not in the capture.
            menu.Show(new Point(110, 105));
            Ui.Until(() => false, 500);
            ToolStripItem screen = menu.Items.Cast<ToolStripItem>().First(i => i.Text.StartsWith("Screen"));
            // A click on the item's left end, over the red form.
            var at = new Point(menu.Left + 10, menu.Top + screen.Bounds.Top + screen.Height / 2);
            X.Drag(at, at);
            Assert.True(Ui.Until(() => Shots().Length == 1));
            // Red at the click point proves the menu was gone before the screen was copied; this
            // takes the image origin to be screen (0,0).
            using (Bitmap shot = Load(Shots()[0])) Assert.Equal(Color.Red.ToArgb(), shot.GetPixel(at.X, at.Y).ToArgb());
        }
    }

    [Fact]
    public void ThePickerTakesADragAWindowOrAScreenAndEscapeTakesNothing()
    {
        Red();
        using (Tray tray = Start())
        {
            Meanwhile(tray, () => { X.Keys("Print"); WhenPicking(tray); X.Keys("Escape"); });
            Assert.Empty(Shots());
            Assert.Equal(0, Played());

            // The Area item asks for a drag; one smaller than 2×2 gives nothing.
            Meanwhile(tray, () => { Click(tray, "Area"); WhenPicking(tray); X.Drag(new Point(300, 300), new Point(301, 301)); });
            Assert.Empty(Shots());

            Meanwhile(tray, () => { X.Keys("Print"); WhenPicking(tray); X.Drag(new Point(120, 110), new Point(220, 160)); });
            Assert.True(Ui.Until(() => Shots().Length == 1));
            // The picker's drag rectangle runs from the minimum to the maximum of both corners:
            // 220−120 by 160−110 gives 100×50.
            using (Bitmap area = Load(Shots()[0])) Assert.Equal(new Size(100, 50), area.Size);
            Assert.True(Ui.Until(() => Played() == 800));

            // In Auto a click takes the window under it.
            Meanwhile(tray, () => { X.Keys("Control_L", "Alt_L", "s"); WhenPicking(tray); X.Drag(new Point(150, 150), new Point(150, 150)); });
            // A click that moves less than 2 pixels takes WindowAt, so one of the two files is the
            // red form's 200×150.
            Assert.True(Ui.Until(() => Shots().Length == 2));
            Assert.Contains(Shots(), f => { using (Bitmap b = Load(f)) return b.Size == new Size(200, 150); });

            // Picker.Command maps D1 to index 0, so 1 takes the bounds of Screen.AllScreens[0].
            Meanwhile(tray, () => { Click(tray, "Area"); WhenPicking(tray); X.Keys("1"); });
            Assert.True(Ui.Until(() => Shots().Length == 3));
            Assert.Contains(Shots(), f => { using (Bitmap b = Load(f)) return b.Size == Screen.AllScreens[0].Bounds.Size; });
        }
    }

    [Fact]
    public void WithTheInterceptOffPrintScreenPassesAndCtrlAltSStillWorks()
    {
        // Intercept off lets Print Screen pass to the system; ShotSound off keeps Played at 0
        // through both picker runs.
        Options.Intercept = false;
        Options.ShotSound = false;
        using (Tray tray = Start())
        {
            X.Keys("Shift_L", "Print");
            Ui.Until(() => false, 1500);
            Assert.Empty(Shots());
            // Enter takes whatever rectangle is marked; the test expects one file in all, after
            // the run that 1 ends.
            Meanwhile(tray, () => { X.Keys("Control_L", "Alt_L", "s"); WhenPicking(tray); X.Keys("KP_Enter"); });
            Meanwhile(tray, () => { X.Keys("Control_L", "Alt_L", "s"); WhenPicking(tray); X.Keys("1"); });
            Assert.True(Ui.Until(() => Shots().Length == 1));
            Assert.Equal(0, Played());
        }
    }

    [Fact]
    public void TheHookRoutesKeysByCodeRepeatAndPicker()
    {
        Options.ShotSound = false;
        using (Tray tray = Start())
        {
            // OnKey reads its lParam as a pointer, so the struct goes to unmanaged memory, freed
            // in finally.
            IntPtr key = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Native.KBDLLHOOKSTRUCT)));
            Func<int, int, uint, IntPtr> send = (code, message, vk) =>
            {
                // Only vkCode is set; flags 0 means the key counts as not injected. 0x2C is Print
                // Screen.
                Marshal.StructureToPtr(new Native.KBDLLHOOKSTRUCT { vkCode = vk }, key, false);
                return (IntPtr)Ui.Call(tray, "OnKey", code, (IntPtr)message, key);
            };
            try
            {
                // A negative code passes untouched; so does a key nobody wants.
                Assert.Equal(IntPtr.Zero, send(-1, Native.WM_KEYDOWN, 0x2C));
                Assert.Equal(IntPtr.Zero, send(0, Native.WM_KEYDOWN, 0x35));
                // Print Screen held down repeats its key-down: one capture, and the key-up is swallowed too.
                Meanwhile(tray, () =>
                {
                    // 1 means swallowed: the repeated key-down must not start a second capture,
                    // and the key-up is kept from the system along with its press.
                    Assert.Equal((IntPtr)1, send(0, Native.WM_KEYDOWN, 0x2C));
                    Assert.Equal((IntPtr)1, send(0, Native.WM_KEYDOWN, 0x2C));
                    Assert.Equal((IntPtr)1, send(0, Native.WM_KEYUP, 0x2C));
                    WhenPicking(tray);
                    Picker picker = Ui.Get<Picker>(tray, "picker");
                    // With the picker open, 5 passes while numpad 4 and Esc go to it, down and up.
                    Assert.Equal(IntPtr.Zero, send(0, Native.WM_KEYDOWN, 0x35));
                    Assert.Equal((IntPtr)1, send(0, Native.WM_KEYUP, 0x64));
                    Assert.Equal((IntPtr)1, send(0, Native.WM_KEYDOWN, 0x1B));
                    // SpinUntil is used because this runs on the worker; the picker field turning
                    // null shows that Esc closed the picker, and no file follows.
                    Assert.True(SpinWait.SpinUntil(() => Ui.Get<Picker>(tray, "picker") == null, 5000));
                });
                Ui.Until(() => false, 1000);
                Assert.Null(Ui.Get<Picker>(tray, "picker"));
                Assert.Empty(Shots());
            }
            finally { Marshal.FreeHGlobal(key); }
        }
    }

    [Fact]
    public void CropClampsToTheScreensAndKeepsNegativeOrigins()
    {
        // A lime 10×10 square at image (100,50); with Area starting at (−100,−50), that is screen
        // (0,0).
        var image = new Bitmap(300, 200);
        using (Graphics g = Graphics.FromImage(image)) { g.Clear(Color.Blue); g.FillRectangle(Brushes.Lime, 100, 50, 10, 10); }
        using (var shot = new Shot { Image = image, Area = new Rectangle(-100, -50, 300, 200) })
        {
            // Screen (0,0) to (10,10) maps to image (100,50), so (5,5) of the crop is lime.
            using (Bitmap at = shot.Crop(new Rectangle(0, 0, 10, 10)))
                Assert.Equal(Color.Lime.ToArgb(), at.GetPixel(5, 5).ToArgb());
            // Area spans screen x −100 to 200 and y −50 to 150, so 150–650 by 100–600 is clamped
            // to 50×50.
            using (Bitmap clamped = shot.Crop(new Rectangle(150, 100, 500, 500)))
                Assert.Equal(new Size(50, 50), clamped.Size);
            // The rectangle starts at x 400, past the area's right edge at 200: no overlap, so
            // null.
            Assert.Null(shot.Crop(new Rectangle(400, 0, 10, 10)));
        }
    }

    [Fact]
    public void EachCueOfTheListPlays()
    {
        using (Tray tray = Start())
        {
            foreach (string cue in new[] { "Russian", "English", "Portuguese", "Print Screen" })
            {
                long before = Played();
                Item(tray, cue).PerformClick();
                // Each menu cue must add exactly 800 bytes; the cue name labels any failure.
                Assert.True(Ui.Until(() => Played() == before + 800), cue);
            }
        }
    }

    [Fact]
    public void TheFolderOpensInExplorerAndAFailingStartShowsABalloon()
    {
        // The log is expected to hold the opened path; it is deleted first so that a stale file
        // cannot pass the test.
        string log = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../bin/path/explorer.log");
        File.Delete(log);
        using (Tray tray = Start())
        {
            Item(tray, "Open screenshots folder").PerformClick();
            Assert.True(Directory.Exists(Options.Folder));
            Assert.True(Ui.Until(() => File.Exists(log)));
            Assert.Equal(Options.Folder, File.ReadAllText(log).Trim());
            // A start that fails, here for a missing file, gives null instead of an exception.
            Assert.Null(Ui.Call(tray, "Open", new ProcessStartInfo(Path.Combine(folder, "missing.exe")) { UseShellExecute = false }));
        }
    }

    [Fact]
    public void CompanionProgramsStartWithTheirModeAndOneUpdateCheckAtATime()
    {
        // Mono turns the backslash of runtime\pythonw.exe into a slash, so the stand-in in runtime/ answers.
        string here = AppDomain.CurrentDomain.BaseDirectory, log = Path.Combine(here, "runtime", "pythonw.log");
        ViewerTests.Editor(() =>
        {
            using (Tray tray = Start())
            {
                Item(tray, "Settings").PerformClick();
                Item(tray, "About").PerformClick();
                Assert.True(Ui.Until(() => File.Exists(log) && File.ReadAllLines(log).Length == 2));
                // While a check still runs, another one does not start.
                Process running = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false });
                // An updater that has not exited must block a new check, so the log stays at two
                // lines.
                typeof(Tray).GetField("updater", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(tray, running);
                Item(tray, "Check for updates").PerformClick();
                Ui.Until(() => false, 1000);
                Assert.Equal(2, File.ReadAllLines(log).Length);
                running.Kill();
                running.WaitForExit();
                Item(tray, "Check for updates").PerformClick();
                var updates = Ui.Get<System.Windows.Forms.Timer>(tray, "updates");
                // After a check from the menu, the timer waits 60000 ms, one minute.
                Assert.Equal(60000, updates.Interval);
                Assert.True(Ui.Until(() => Ui.Get<Process>(tray, "updater").HasExited));
                // OnTick is protected, so reflection raises one tick without waiting; afterwards
                // the interval is 4 hours, 14,400,000 ms.
                typeof(System.Windows.Forms.Timer).GetMethod("OnTick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(updates, new object[] { EventArgs.Empty });
                Assert.Equal(4 * 60 * 60 * 1000, updates.Interval);
                Assert.True(Ui.Until(() => File.ReadAllLines(log).Length == 4));
                string app = "-I -B " + Path.Combine(here, "app.pyw") + " ";
                // The pythonw program appends its arguments joined by spaces: -I -B, the app.pyw
                // path and the mode; sorting keeps the check independent of the order of the four
                // starts.
                Assert.Equal(new[] { app + "about", app + "settings", app + "update", app + "update-auto" }, File.ReadAllLines(log).OrderBy(l => l));
            }
        }, 4);
    }
}
