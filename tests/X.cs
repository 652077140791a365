using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

// Presses keys and moves the mouse through the X server (XTest), as a user at the keyboard would, and
// sets the keyboard layouts (XKB groups) with setxkbmap.
internal static class X
{
    [DllImport("libX11.so.6")] private static extern IntPtr XOpenDisplay(IntPtr name);
    [DllImport("libX11.so.6")] private static extern UIntPtr XStringToKeysym(string name);
    [DllImport("libX11.so.6")] private static extern byte XKeysymToKeycode(IntPtr display, UIntPtr keysym);
    [DllImport("libX11.so.6")] private static extern int XSync(IntPtr display, bool discard);
    [DllImport("libXtst.so.6")] private static extern int XTestFakeKeyEvent(IntPtr display, uint code, bool down, UIntPtr delay);
    [DllImport("libXtst.so.6")] private static extern int XTestFakeButtonEvent(IntPtr display, uint button, bool down, UIntPtr delay);
    [DllImport("libXtst.so.6")] private static extern int XTestFakeMotionEvent(IntPtr display, int screen, int x, int y, UIntPtr delay);

    private static readonly IntPtr display = XOpenDisplay(IntPtr.Zero);

    private static void Send(Action action)
    {
        lock (typeof(X)) { action(); XSync(display, false); }
        Thread.Sleep(60);
    }

    // Holds the first keys while it taps the last, e.g. Keys("Alt_L", "Print").
    public static void Keys(params string[] names)
    {
        uint[] codes = names.Select(n => (uint)XKeysymToKeycode(display, XStringToKeysym(n))).ToArray();
        foreach (uint code in codes) Send(() => XTestFakeKeyEvent(display, code, true, UIntPtr.Zero));
        foreach (uint code in codes.Reverse()) Send(() => XTestFakeKeyEvent(display, code, false, UIntPtr.Zero));
    }

    // Presses or lets go one key.
    public static void Key(string name, bool down)
    {
        uint code = XKeysymToKeycode(display, XStringToKeysym(name));
        Send(() => XTestFakeKeyEvent(display, code, down, UIntPtr.Zero));
    }

    // Taps each key in turn: Type("g h b d t n space").
    public static void Type(string names) { foreach (string name in names.Split(' ')) Keys(name); }

    public static void Move(Point at) { Send(() => XTestFakeMotionEvent(display, -1, at.X, at.Y, UIntPtr.Zero)); }

    public static void Drag(Point from, Point to)
    {
        Move(from);
        Send(() => XTestFakeButtonEvent(display, 1, true, UIntPtr.Zero));
        Move(to);
        Send(() => XTestFakeButtonEvent(display, 1, false, UIntPtr.Zero));
    }

    // The names of all windows; Mono names each control's X window after its text.
    public static string WindowNames()
    {
        var info = new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = System.Text.Encoding.UTF8 };
        using (var xwininfo = Process.Start(info)) return xwininfo.StandardOutput.ReadToEnd();
    }

    // The X server drops its keymap when its last client leaves, so this runs while the tests' own
    // WinForms connection is open.
    public static void Layouts(string layouts)
    {
        Process.Start(new ProcessStartInfo("setxkbmap", "-layout " + layouts + " -option \"\" -option grp:alt_shift_toggle") { UseShellExecute = false }).WaitForExit();
        Thread.Sleep(200);
    }
}
