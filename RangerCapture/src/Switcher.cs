/*
 * Auto-switch between the Russian and the Portuguese layout. The hook hands each key-down to Key,
 * which collects the keys of the word being typed. At the word's end the word is read through the
 * layout in force and through the other one (ghbdtn and привет are the same keys); when the typed
 * word is not a word of the current language and the other reading is one of the other language,
 * the ending key is swallowed and, on the UI thread, the word is erased, the layout switched and
 * the other reading typed with the ending key after it.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

internal class Switcher : IDisposable {
	public readonly bool Available;
	private readonly Control ui;
	private readonly Action gesture;
	private readonly IntPtr russian, portuguese;
	private readonly Native.ISpellChecker russianWords, portugueseWords;
	/// <summary>The keys of the word so far, with whether Shift was down for each.</summary>
	private readonly List<KeyValuePair<uint, bool>> word = new List<KeyValuePair<uint, bool>>();

	private const int VK_BACK = 0x08, VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_CAPITAL = 0x14;

	public Switcher(Control ui, Action gesture) {
		this.ui = ui;
		this.gesture = gesture;
		IntPtr[] layouts = new IntPtr[Native.GetKeyboardLayoutList(0, null)];
		Native.GetKeyboardLayoutList(layouts.Length, layouts);
		foreach (IntPtr layout in layouts) {
			if (LayoutWatcher.CueOf(layout) == Cue.Russian && russian == IntPtr.Zero) russian = layout;
			if (LayoutWatcher.CueOf(layout) == Cue.Portuguese && portuguese == IntPtr.Zero) portuguese = layout;
		}
		if (russian == IntPtr.Zero || portuguese == IntPtr.Zero) return;
		try {
			Guid type = Native.SpellCheckerFactory, iid = typeof(Native.ISpellCheckerFactory).GUID;
			Native.ISpellCheckerFactory factory;
			if (Native.CoCreateInstance(ref type, IntPtr.Zero, 1, ref iid, out factory) != 0) return;
			russianWords = Checker(factory, russian);
			portugueseWords = Checker(factory, portuguese);
			Marshal.ReleaseComObject(factory);
		} catch (Exception) {
			return;
		}
		Available = russianWords != null && portugueseWords != null;
	}

	/// <summary>The spell checker for a layout's language (ru-RU, pt-BR, pt-PT), or null.</summary>
	private static Native.ISpellChecker Checker(Native.ISpellCheckerFactory factory, IntPtr layout) {
		string language = new CultureInfo((int)((long)layout & 0xFFFF)).Name;
		return factory.IsSupported(language) ? factory.CreateSpellChecker(language) : null;
	}

	/// <summary>Lets the spell checkers go now: left to the finalizer, their release would be posted to
	/// the UI thread's message loop, which has ended by then.</summary>
	public void Dispose() {
		if (russianWords != null) Marshal.ReleaseComObject(russianWords);
		if (portugueseWords != null) Marshal.ReleaseComObject(portugueseWords);
	}

	/// <summary>Forgets the word, e.g. after a click that may have moved the caret.</summary>
	public void Reset() { lock (word) word.Clear(); }

	/// <summary>Takes a key-down from the hook; true when the key is swallowed.</summary>
	public bool Key(Native.KBDLLHOOKSTRUCT key) {
		if (!Available || !Options.AutoSwitch || (key.flags & Native.LLKHF_INJECTED) != 0) return false;
		uint vk = key.vkCode;
		if (Modifier(vk)) return false;
		lock (word) {
			if (Down(VK_CONTROL) || Down(VK_MENU)) { word.Clear(); return false; }
			if (vk == VK_BACK) { if (word.Count > 0) word.RemoveAt(word.Count - 1); return false; }
			IntPtr layout = Native.Layout();
			bool inRussian = LayoutWatcher.CueOf(layout) == Cue.Russian;
			IntPtr other = inRussian ? portuguese : russian;
			bool shift = Down(VK_SHIFT);
			string here = Text(vk, shift, layout), there = Text(vk, shift, other);
			if (Letter(here) || Letter(there)) { word.Add(new KeyValuePair<uint, bool>(vk, shift)); return false; }
			if (word.Count == 0 || here.Length == 0) { word.Clear(); return false; }
			// The key ends the word.
			StringBuilder typed = new StringBuilder(), meant = new StringBuilder();
			foreach (KeyValuePair<uint, bool> k in word) {
				typed.Append(Text(k.Key, k.Value, layout));
				meant.Append(Text(k.Key, k.Value, other));
			}
			int count = word.Count;
			word.Clear();
			if (Spelled(inRussian ? russianWords : portugueseWords, typed.ToString())) return false;
			if (!Spelled(inRussian ? portugueseWords : russianWords, meant.ToString())) return false;
			string retype = meant.ToString();
			ui.BeginInvoke((Action)delegate { Retype(count, retype, other, vk); });
			return true;
		}
	}

	/// <summary>Erases the word, switches the foreground window to the other layout and types the word and the ending key.</summary>
	private void Retype(int count, string text, IntPtr layout, uint end) {
		Native.PostMessage(Native.GetForegroundWindow(), Native.WM_INPUTLANGCHANGEREQUEST, IntPtr.Zero, layout);
		List<Native.INPUT> inputs = new List<Native.INPUT>();
		for (int i = 0; i < count; i++) Press(inputs, VK_BACK, 0, 0);
		foreach (char c in text) Press(inputs, 0, c, Native.KEYEVENTF_UNICODE);
		Press(inputs, (ushort)end, 0, 0);
		Native.SendInput(inputs.Count, inputs.ToArray(), Marshal.SizeOf(typeof(Native.INPUT)));
		gesture();
	}

	private static void Press(List<Native.INPUT> inputs, ushort vk, ushort scan, uint flags) {
		Native.INPUT input = new Native.INPUT { type = Native.INPUT_KEYBOARD };
		input.ki.wVk = vk;
		input.ki.wScan = scan;
		input.ki.dwFlags = flags;
		inputs.Add(input);
		input.ki.dwFlags = flags | Native.KEYEVENTF_KEYUP;
		inputs.Add(input);
	}

	/// <summary>What the key types in the layout, without changing the keyboard state (flag 4).</summary>
	private static string Text(uint vk, bool shift, IntPtr layout) {
		byte[] state = new byte[256];
		if (shift) state[VK_SHIFT] = 0x80;
		StringBuilder text = new StringBuilder(8);
		int n = Native.ToUnicodeEx(vk, 0, state, text, text.Capacity, 4, layout);
		return n > 0 ? text.ToString(0, n) : "";
	}

	private static bool Letter(string text) { return text.Length == 1 && char.IsLetter(text[0]); }

	private static bool Modifier(uint vk) { return vk == VK_SHIFT || vk == VK_CONTROL || vk == VK_MENU || vk == VK_CAPITAL || (vk >= 0xA0 && vk <= 0xA5) || vk == 0x5B || vk == 0x5C; }

	private static bool Down(int vk) { return (Native.GetAsyncKeyState(vk) & 0x8000) != 0; }

	/// <summary>Whether the checker finds no error in the word.</summary>
	private static bool Spelled(Native.ISpellChecker checker, string text) {
		IntPtr error;
		Native.IEnumSpellingError errors = checker.Check(text);
		bool none = errors.Next(out error) != 0;
		if (error != IntPtr.Zero) Marshal.Release(error);
		Marshal.ReleaseComObject(errors);
		return none;
	}
}
