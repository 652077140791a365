/*
 * The Windows API that Ranger Capture calls: low-level keyboard and mouse hooks, key state, the
 * foreground window and its bounds, screen copies, sounds, keyboard layouts, synthesized input and
 * the spell checking of Windows (a COM API, reached through CoCreateInstance).
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

/// <summary>
/// Declarations and two small helpers, all static; struct layouts and signatures must match the
/// Windows definitions field for field, because the marshaler copies by position.
/// </summary>
internal static class Native {
	/// <summary>
	/// SetWindowsHookEx gets only a function pointer to this delegate, so the caller must keep a
	/// reference to the delegate for as long as the hook is set, or the collector may free it.
	/// </summary>
	public delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

	public const int WH_KEYBOARD_LL = 13, WH_MOUSE_LL = 14;
	/// <summary>
	/// Keys pressed while Alt is held arrive as the SYS messages, so a key hook has to accept both
	/// pairs.
	/// </summary>
	public const int WM_KEYDOWN = 0x100, WM_KEYUP = 0x101, WM_SYSKEYDOWN = 0x104, WM_SYSKEYUP = 0x105, WM_MOUSEMOVE = 0x200;
	/// <summary>
	/// Posted to a window with an HKL in lParam, it asks that window to change its input language,
	/// as Switcher.Retype does.
	/// </summary>
	public const int WM_INPUTLANGCHANGEREQUEST = 0x50;
	/// <summary>Set in KBDLLHOOKSTRUCT.flags for a key that SendInput made.</summary>
	public const uint LLKHF_INJECTED = 0x10;
	/// <summary>
	/// CAPTUREBLT makes BitBlt include layered windows in the screen copy; SRCCOPY copies the
	/// pixels as they are.
	/// </summary>
	public const int SRCCOPY = 0x00CC0020, CAPTUREBLT = 0x40000000;
	/// <summary>
	/// SND_MEMORY makes PlaySound's first argument point at a whole WAV image in memory;
	/// SND_NODEFAULT gives silence instead of the default sound when it can't play.
	/// </summary>
	public const int SND_ASYNC = 0x1, SND_NODEFAULT = 0x2, SND_MEMORY = 0x4;
	public const int INPUT_KEYBOARD = 1;
	/// <summary>
	/// With KEYEVENTF_UNICODE the character goes in wScan and wVk stays 0.
	/// </summary>
	public const uint KEYEVENTF_KEYUP = 0x2, KEYEVENTF_UNICODE = 0x4;
	public const uint GW_HWNDNEXT = 2;

	[StructLayout(LayoutKind.Sequential)]
	public struct KBDLLHOOKSTRUCT {
		public uint vkCode;
		public uint scanCode;
		public uint flags;
		public uint time;
		/// <summary>
		/// Pointer-sized, so the struct has its native size in 32- and 64-bit processes alike.
		/// </summary>
		public UIntPtr dwExtraInfo;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct RECT { public int Left, Top, Right, Bottom; }

	/// <summary>INPUT with the keyboard member of its union; the padding gives the union the size of MOUSEINPUT.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct INPUT {
		public int type;
		public KEYBDINPUT ki;
		/// <summary>
		/// On 64-bit, type takes 4 bytes plus 4 of alignment, KEYBDINPUT takes 24 and padding takes
		/// 8, so Marshal.SizeOf gives 40, the size SendInput checks its size argument against.
		/// </summary>
		public long padding;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct KEYBDINPUT {
		public ushort wVk;
		public ushort wScan;
		public uint dwFlags;
		public uint time;
		public UIntPtr dwExtraInfo;
	}

	[DllImport("user32.dll", SetLastError = true)] public static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr module, uint thread);
	[DllImport("user32.dll")] public static extern bool UnhookWindowsHookEx(IntPtr hook);
	[DllImport("user32.dll")] public static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);
	[DllImport("kernel32.dll", CharSet = CharSet.Unicode)] public static extern IntPtr GetModuleHandle(string name);
	/// <summary>
	/// The high bit, 0x8000, is set while the key is down at the moment of the call.
	/// </summary>
	[DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vk);
	[DllImport("user32.dll")] public static extern bool AllowSetForegroundWindow(int process);
	[DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
	[DllImport("user32.dll")] public static extern bool GetWindowRect(IntPtr window, out RECT rect);
	[DllImport("user32.dll")] public static extern IntPtr GetWindow(IntPtr window, uint command);
	[DllImport("user32.dll")] public static extern bool IsWindowVisible(IntPtr window);
	[DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr window);
	[DllImport("user32.dll")] public static extern int ReleaseDC(IntPtr window, IntPtr dc);
	[DllImport("gdi32.dll")] public static extern bool BitBlt(IntPtr dest, int x, int y, int width, int height, IntPtr source, int sourceX, int sourceY, int operation);
	[DllImport("winmm.dll")] public static extern bool PlaySound(IntPtr sound, IntPtr module, int flags);
	[DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr window, IntPtr process);
	[DllImport("user32.dll")] public static extern IntPtr GetKeyboardLayout(uint thread);
	/// <summary>
	/// Called with 0 and null, it returns the number of layouts, which sizes the array for the
	/// second call.
	/// </summary>
	[DllImport("user32.dll")] public static extern int GetKeyboardLayoutList(int count, IntPtr[] layouts);
	[DllImport("user32.dll")] public static extern bool PostMessage(IntPtr window, int message, IntPtr wParam, IntPtr lParam);
	[DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int ToUnicodeEx(uint vk, uint scan, byte[] state, StringBuilder text, int size, uint flags, IntPtr layout);
	[DllImport("user32.dll")] public static extern uint SendInput(int count, INPUT[] inputs, int size);
	[DllImport("ole32.dll")] public static extern int CoCreateInstance(ref Guid type, IntPtr outer, int context, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out ISpellCheckerFactory factory);

	/// <summary>The window's rectangle in screen coordinates.</summary>
	public static Rectangle Bounds(IntPtr window) {
		RECT r;
		// A failed call, such as for a window closed in the meantime, gives an empty rectangle
		// that contains no point.
		if (!GetWindowRect(window, out r)) return Rectangle.Empty;
		return Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom);
	}

	/// <summary>The keyboard layout of the thread that owns the foreground window.</summary>
	public static IntPtr Layout() { return GetKeyboardLayout(GetWindowThreadProcessId(GetForegroundWindow(), IntPtr.Zero)); }

	public static readonly Guid SpellCheckerFactory = new Guid("7AB36653-1796-484B-BDFA-E74F1DB7C1DC");

	// The spell checking interfaces of Windows, declared up to the last method called.
	[ComImport, Guid("8E018A9D-2415-4677-BF08-794EA61F94BB"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ISpellCheckerFactory {
		/// <summary>
		/// COM calls methods by slot, so unused methods stay declared, in order, to keep later ones
		/// in the right place; IntPtr only fills the slot.
		/// </summary>
		IntPtr SupportedLanguages();
		[return: MarshalAs(UnmanagedType.Bool)] bool IsSupported([MarshalAs(UnmanagedType.LPWStr)] string language);
		ISpellChecker CreateSpellChecker([MarshalAs(UnmanagedType.LPWStr)] string language);
	}

	[ComImport, Guid("B6FD0B71-E2BC-4653-8D05-F197E412770B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface ISpellChecker {
		IntPtr LanguageTag();
		IEnumSpellingError Check([MarshalAs(UnmanagedType.LPWStr)] string text);
	}

	[ComImport, Guid("803E3BD4-2828-4410-8290-418D1D73C762"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	public interface IEnumSpellingError {
		/// <summary>
		/// PreserveSig returns the HRESULT as it is: 0 when an error came out, nonzero (S_FALSE)
		/// when none was left, which Spelled reads as no error.
		/// </summary>
		[PreserveSig] int Next(out IntPtr error);
	}
}
