/*
 * Layout sounds. SwitchKeys follows the key events from the hook and tells when they complete a
 * layout-switch gesture of Windows; LayoutWatcher then reads the layout now in force and plays the
 * cue of its language when it changed. Windows switches a moment after the gesture, so the layout
 * is read again for up to half a second until it differs.
 */
using System;
using System.Windows.Forms;
using Microsoft.Win32;

internal class LayoutWatcher : IDisposable {
	public bool Enabled;
	private IntPtr last = Native.Layout();
	private readonly Timer again = new Timer { Interval = 50 };
	private int tries;

	public LayoutWatcher() {
		again.Tick += delegate { again.Stop(); Check(); };
	}

	/// <summary>Whether the layout hotkey of Windows is the grave accent (Toggle\Hotkey = "4").</summary>
	public static bool GraveIsSwitch() {
		using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Keyboard Layout\Toggle"))
			return key != null && key.GetValue("Hotkey") as string == "4";
	}

	public void Gesture() {
		tries = 10;
		Check();
	}

	private void Check() {
		IntPtr now = Native.Layout();
		if (now == last) {
			if (--tries > 0) again.Start();
			return;
		}
		last = now;
		if (Enabled) Sounds.Play(CueOf(now));
	}

	/// <summary>The cue of a layout's language: the primary language of the low word of the HKL.</summary>
	public static Cue CueOf(IntPtr layout) {
		int language = (int)((long)layout & 0x3FF);
		return language == 0x19 ? Cue.Russian : (language == 0x16 ? Cue.Portuguese : Cue.English);
	}

	public void Dispose() { again.Dispose(); }
}

internal class SwitchKeys {
	public bool GraveSwitches;
	private bool alt, shift, control, windows;
	/// <summary>Set when a second modifier joins the first; cleared by any other key.</summary>
	private bool pair;

	private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_SPACE = 0x20, VK_OEM_3 = 0xC0;

	/// <summary>Alt+Shift and Ctrl+Shift switch when one of the pair is let go with nothing else pressed
	/// between; Win+Space and, when it is the hotkey, ` switch on the key-down.</summary>
	public bool Key(int vk, bool down) {
		int modifier = Modifier(vk);
		if (modifier == 0) {
			if (down) pair = false;
			if (!down) return false;
			if (vk == VK_SPACE && windows) return true;
			return vk == VK_OEM_3 && GraveSwitches && !alt && !shift && !control && !windows;
		}
		bool was = (shift && (alt || control));
		if (modifier == VK_SHIFT) shift = down;
		else if (modifier == VK_MENU) alt = down;
		else if (modifier == VK_CONTROL) control = down;
		else windows = down;
		if (down) {
			// A held modifier repeats its key-down; only the one that makes the pair sets it.
			if (!was && shift && (alt || control) && !windows) pair = true;
			return false;
		}
		bool done = pair && was;
		pair = false;
		return done;
	}

	/// <summary>The generic code of a modifier (left and right ones too), 0x5B for either Windows key, or 0.</summary>
	private static int Modifier(int vk) {
		switch (vk) {
			case VK_SHIFT: case 0xA0: case 0xA1: return VK_SHIFT;
			case VK_CONTROL: case 0xA2: case 0xA3: return VK_CONTROL;
			case VK_MENU: case 0xA4: case 0xA5: return VK_MENU;
			case 0x5B: case 0x5C: return 0x5B;
			default: return 0;
		}
	}
}
