/*
 * Drives the tray program's layout switcher with real X key events typed into a borderless text
 * box, then checks the text left in the box and which keyboard layout is active. A layout is
 * chosen by posting WM_INPUTLANGCHANGEREQUEST with the installed layout handle whose cue matches
 * the language. The text box is built on the first Type call and reused for the rest of the test.
 * Dispose closes it, disposes the capture helper and removes the Toggle Hotkey registry value that
 * one test sets. The last two tests call SwitchKeys and the private static Switcher.Text directly,
 * with no window.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// Layout sounds and the auto-switch, with the X server's keyboard groups as the layouts.
public class SwitcherTests : IDisposable
{
    /// <summary>
    /// The sound test reads its Played() count; it is disposed together with this instance.
    /// </summary>
    private readonly CaptureTests capture = new CaptureTests();
    private Form form;
    private TextBox box;

    public void Dispose()
    {
        if (form != null) form.Dispose();
        capture.Dispose();
        // Passing false to DeleteValue means tests that never set Hotkey don't throw here, and the
        // value one test writes cannot reach later tests.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Keyboard Layout\Toggle")) key.DeleteValue("Hotkey", false);
    }

    /// <summary>
    /// Reads at most three installed layouts and returns the first whose cue matches; First throws
    /// when none does, for example when only "us" is loaded.
    /// </summary>
    private static IntPtr Layout(Cue language)
    {
        IntPtr[] layouts = new IntPtr[3];
        Native.GetKeyboardLayoutList(3, layouts);
        return layouts.First(l => LayoutWatcher.CueOf(l) == language);
    }

    private static void Use(Cue language) { Native.PostMessage(IntPtr.Zero, Native.WM_INPUTLANGCHANGEREQUEST, IntPtr.Zero, Layout(language)); }

    // A text box under the pointer: with no window manager the X focus follows the pointer.
    private void Type(string keys, string expected)
    {
        if (form == null)
        {
            // Bounds span 50 to 450 across and 50 to 150 down, so the point (200, 100) used below
            // lies inside the text box.
            form = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(50, 50, 400, 100) };
            form.Controls.Add(box = new TextBox { Dock = DockStyle.Fill, Multiline = true });
            form.Show();
            box.Focus();
            // The half-second pump lets the form appear on the X server before the pointer moves
            // onto it and the X focus follows.
            Ui.Until(() => false, 500);
            X.Move(new Point(200, 100));
        }
        // Cleared on every call so that expected is compared against this word only.
        box.Text = "";
        foreach (string key in keys.Split(' '))
        {
            // A drag from a point to itself is a left click in place, which breaks the word being
            // typed.
            if (key == "click") X.Drag(new Point(200, 100), new Point(200, 100));
            // held while the switcher retypes
            else if (key.StartsWith("held:")) { X.Key(key.Substring(5), true); Ui.Until(() => false, 300); X.Key(key.Substring(5), false); }
            else X.Keys(key);
            // The short pause keeps each key apart so the hook sees them in order.
            Ui.Until(() => false, 50);
        }
        // The switcher retypes after the word ends, so this polls for up to five seconds and shows
        // the box's text on failure.
        Assert.True(Ui.Until(() => box.Text == expected, 5000), box.Text);
    }

    [Fact]
    public void AWordTypedInTheWrongLayoutIsRetypedAndTheLayoutSwitched()
    {
        Options.AutoSwitch = true;
        Use(Cue.English);
        using (Tray tray = CaptureTests.Start())
        {
            Assert.True(Ui.Get<Switcher>(tray, "switcher").Available);
            Type("g h b d t n space", "привет ");
            Assert.Equal(Cue.Russian, LayoutWatcher.CueOf(Native.Layout()));
            Type("c a s a space", "casa ");
            Assert.Equal(Cue.Portuguese, LayoutWatcher.CueOf(Native.Layout()));
            // A word of the layout's own language is left alone; so is one broken by a click.
            Type("c a s a space", "casa ");
            Use(Cue.Russian);
            Type("v b h space", "мир ");
            Use(Cue.English);
            Type("g h b d click t n space", "ghbdtn ");
            // With the option off, the same keys stay as typed and the layout stays English.
            Options.AutoSwitch = false;
            Type("g h b d t n space", "ghbdtn ");
            Assert.Equal(Cue.English, LayoutWatcher.CueOf(Native.Layout()));
        }
    }

    [Fact]
    public void EnterAndAHeldSpaceEndTheWordAndCtrlAltSTypesNothing()
    {
        Options.AutoSwitch = true;
        using (Tray tray = CaptureTests.Start())
        {
            Use(Cue.Russian);
            // Return ends the word just as space does, and the newline stays after the retyped
            // word.
            Type("c a s a Return", "casa\n");
            Assert.Equal(Cue.Portuguese, LayoutWatcher.CueOf(Native.Layout()));
            Use(Cue.Russian);
            // Only one space is expected, so the held key ends the word once.
            Type("c a s a held:space", "casa ");
            // The hook takes Ctrl+Alt+S for a shot (Escape leaves the picker); xev, the program under
            // the pointer, gets no BackSpace with it.
            var xev = Process.Start(new ProcessStartInfo("xev", "-geometry 300x200+500+400 -event keyboard") { UseShellExecute = false, RedirectStandardOutput = true });
            Ui.Until(() => false, 1000);
            X.Move(new Point(600, 500));
            CaptureTests.Meanwhile(tray, () => { X.Keys("Control_L", "Alt_L", "s"); CaptureTests.WhenPicking(tray); X.Keys("Escape"); });
            xev.Kill();
            string seen = xev.StandardOutput.ReadToEnd();
            // xev received the s itself, and no BackSpace means the switcher did not try to erase
            // a word for the chord.
            Assert.Contains("keysym 0x73, s)", seen);
            Assert.DoesNotContain("BackSpace", seen);
        }
    }

    [Fact]
    public void AltShiftPlaysTheNewLayoutsCueOnlyWhenTheOptionIsOn()
    {
        Use(Cue.English);
        using (Tray tray = CaptureTests.Start())
        {
            // Alt+Shift toggles the group through the grp:alt_shift_toggle option that X.Layouts
            // sets; this press and the later one step English, then Russian, then Portuguese.
            X.Keys("Alt_L", "Shift_L");
            Assert.True(Ui.Until(() => LayoutWatcher.CueOf(Native.Layout()) == Cue.Russian));
            // The one-second pump leaves time for any sound to play, so zero means no cue when the
            // option is off.
            Ui.Until(() => false, 1000);
            Assert.Equal(0, capture.Played());

            CaptureTests.Item(tray, "Sound on keyboard layout change").PerformClick();
            X.Keys("Alt_L", "Shift_L");
            Assert.True(Ui.Until(() => capture.Played() == 800));
            Assert.Equal(Cue.Portuguese, LayoutWatcher.CueOf(Native.Layout()));
        }
    }

    [Fact]
    public void WithoutBothLayoutsTheAutoSwitchItemIsDisabledWithItsTooltip()
    {
        // Loading only "us" leaves a single layout, so the Russian and Portuguese layouts the item
        // needs are absent.
        X.Layouts("us");
        using (Tray tray = CaptureTests.Start())
        {
            ToolStripItem auto = CaptureTests.Item(tray, "Auto-switch layout");
            Assert.False(auto.Enabled);
            Assert.StartsWith("Needs the Russian and Portuguese keyboards", auto.ToolTipText);
        }
    }

    [Fact]
    public void SwitchKeysKnowTheGesturesOfWindows()
    {
        const int shift = 0xA0, control = 0xA2, alt = 0xA4, windows = 0x5B, space = 0x20, grave = 0xC0, a = 0x41;
        var keys = new SwitchKeys();
        // A positive step presses a key and a negative one lets it go; each step gives one result,
        // true where SwitchKeys reports a switch.
        Func<int[], bool[]> press = steps => steps.Select(s => keys.Key(Math.Abs(s), s > 0)).ToArray();
        // Alt+Shift switches when let go, however long Shift repeats; Ctrl+Shift too, in either order.
        Assert.Equal(new[] { false, false, false, true, false }, press(new[] { alt, shift, shift, -shift, -alt }));
        // Shift is let go first here, and the switch comes on that release.
        Assert.Equal(new[] { false, false, true, false }, press(new[] { shift, control, -shift, -control }));
        // A key between makes it a shortcut (Ctrl+Shift+A), not a switch.
        Assert.Equal(new[] { false, false, false, false, false, false }, press(new[] { control, shift, a, -a, -shift, -control }));
        // Windows+Space switches when Space goes down, not when it is let go.
        Assert.Equal(new[] { false, true, false, false }, press(new[] { windows, space, -space, -windows }));
        // By default the grave key alone is not a switch.
        Assert.Equal(new[] { false, false }, press(new[] { grave, -grave }));

        // With Hotkey set to "4", GraveIsSwitch makes the lone grave key switch on its press.
        using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Keyboard Layout\Toggle")) key.SetValue("Hotkey", "4");
        keys.GraveSwitches = LayoutWatcher.GraveIsSwitch();
        Assert.Equal(new[] { true, false }, press(new[] { grave, -grave }));
        // Even then, Shift+grave is not taken as a switch.
        Assert.Equal(new[] { false, false, false, false }, press(new[] { shift, grave, -grave, -shift }));
    }

    [Fact]
    public void TheKeysOfAWordReadAsTheOtherLayoutsLetters()
    {
        // Each letter becomes its virtual-key code by uppercasing, because A–Z codes equal
        // uppercase ASCII; Switcher.Text reads that key in the given layout, shifted or not.
        Func<string, Cue, bool, string> read = (word, language, shifted) => string.Concat(word.Select(c => (string)Ui.Call(typeof(Switcher), "Text", (uint)char.ToUpper(c), shifted, Layout(language))));
        Assert.Equal("привет", read("ghbdtn", Cue.Russian, false));
        Assert.Equal("ghbdtn", read("ghbdtn", Cue.Portuguese, false));
        // With shifted set, the same keys read as capitals.
        Assert.Equal("СФЫФ", read("casa", Cue.Russian, true));
        Assert.Equal("ç", string.Concat(((string)Ui.Call(typeof(Switcher), "Text", 0xBAu, false, Layout(Cue.Portuguese)))));
    }
}
