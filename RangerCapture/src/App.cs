/*
 * Runs a tray icon that captures screenshots and opens them in a preview, and watches global
 * keyboard and mouse input through low-level hooks. The Tray constructor builds the icon and menu,
 * then installs both hooks on a background thread that runs its own message loop. Hook callbacks
 * run on that thread and pass work to the UI thread through BeginInvoke on a hidden control. Key
 * events go, in order, to layout-gesture detection, the auto-switcher, the open area picker, and
 * the Print Screen and Ctrl+Alt+S shortcuts. A capture grabs the whole virtual screen once with
 * Shot.Take, then crops it to the foreground window, the monitor under the cursor, or a picker
 * selection.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Windows.Automation;

// Ranger Capture - screenshot tool that takes the Print Screen key over
// and opens the image in a preview. It lives in the tray.

internal class Tray : IDisposable {
	private readonly NotifyIcon icon = new NotifyIcon();
	/// <summary>
	/// The hook delegates are kept in fields so the garbage collector cannot reclaim them while
	/// native code still calls them.
	/// </summary>
	private readonly Native.HookProc proc;
	private IntPtr hook;
	private readonly Native.HookProc mouseProc;
	private IntPtr mouseHook;
	private readonly LayoutWatcher layouts;
	private readonly Switcher switcher;
	/// <summary>
	/// Written by the menu on the UI thread and read by the hook thread, hence volatile.
	/// </summary>
	private volatile bool intercept = Options.Intercept;
	/// <summary>
	/// Set by the first key-down of Print Screen and cleared on key-up, so auto-repeat while the
	/// key is held starts only one capture.
	/// </summary>
	private bool snapshotDown;
	/// <summary>
	/// Guards against re-entry: ShowDialog pumps messages, so a capture request posted with
	/// BeginInvoke could otherwise start a second capture inside the first.
	/// </summary>
	private bool busy;
	/// <summary>
	/// Non-null only while the area picker dialog is open; the hook thread reads it to decide where
	/// keys go.
	/// </summary>
	private Picker picker;
	/// <summary>
	/// The last companion process started for an update check, so that at most one check runs at a
	/// time.
	/// </summary>
	private Process updater;
	private readonly Control ui = new Control();
	private readonly SwitchKeys switches = new SwitchKeys();
	private bool shotSound = Options.ShotSound;
	private readonly Timer updates = new Timer();

	private const int VK_SNAPSHOT = 0x2C, VK_S = 0x53, VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12;

	public Tray() {
		// Creates the handle now, so BeginInvoke calls from the hook thread have a window to post
		// to.
		ui.CreateControl();
		layouts = new LayoutWatcher();
		layouts.Enabled = Options.LayoutSounds;
		switcher = new Switcher(ui, layouts.Gesture);
		switches.GraveSwitches = LayoutWatcher.GraveIsSwitch();
		Sounds.Prepare();
		string ico = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
		icon.Icon = File.Exists(ico) ? new Icon(ico) : SystemIcons.Application;
		icon.Text = "Ranger Capture";
		icon.ContextMenuStrip = new ContextMenuStrip();
		// The menu is rebuilt each time it opens, so check marks and tooltips show the current
		// values.
		icon.ContextMenuStrip.Opening += delegate { BuildMenu(); };
		icon.MouseClick += delegate(object s, MouseEventArgs e) {
			if (e.Button == MouseButtons.Left) StartCapture(Mode.Auto);
		};
		icon.Visible = true;
		BuildMenu();

		// Looks for updates one minute after the start and then every four hours;
		// CheckUpdates skips while a window of the app is still open.
		updates.Interval = 60000;
		updates.Tick += delegate {
			// The first tick comes after 60000 ms; from then on the interval is 4*60*60*1000 =
			// 14,400,000 ms.
			updates.Interval = 4 * 60 * 60 * 1000;
			CheckUpdates("update-auto");
		};
		updates.Start();

		proc = OnKey;
		mouseProc = OnMouse;
		// Low-level hook callbacks are delivered through the message loop of the thread that
		// installed them. This thread keeps typing responsive while the UI thread sits in a
		// capture dialog, and IsBackground keeps it from holding the process open.
		new System.Threading.Thread(delegate () {
			hook = Native.SetWindowsHookEx(Native.WH_KEYBOARD_LL, proc, Native.GetModuleHandle(null), 0);
			mouseHook = Native.SetWindowsHookEx(Native.WH_MOUSE_LL, mouseProc, Native.GetModuleHandle(null), 0);
			Application.Run();
		}) { IsBackground = true }.Start();
	}

	private void BuildMenu() {
		ContextMenuStrip m = icon.ContextMenuStrip;
		m.Items.Clear();
		m.Items.Add(Localization.Localize("Take screenshot", "Capturar tela", "Снимок экрана") + "\tPrtSc", null, delegate { StartCaptureLater(Mode.Auto); }).Font = new Font(m.Font, FontStyle.Bold);
		m.Items.Add(Localization.Localize("Area", "Área", "Область"), null, delegate { StartCaptureLater(Mode.Region); });
		m.Items.Add(Localization.Localize("Window", "Janela", "Окно") + "\tAlt+PrtSc", null, delegate { StartCaptureLater(Mode.Window); });
		m.Items.Add(Localization.Localize("Screen", "Tela", "Экран") + "\tShift+PrtSc", null, delegate { StartCaptureLater(Mode.Screen); });
		m.Items.Add(new ToolStripSeparator());
		ToolStripMenuItem intercept = new ToolStripMenuItem(Localization.Localize("Use the Print Screen key (instead of Windows)", "Usar a tecla Print Screen (no lugar do Windows)", "Клавиша Print Screen — для Ranger (вместо Windows)"));
		intercept.Checked = this.intercept;
		intercept.ToolTipText = Localization.Localize("When off, Print Screen works as usual in Windows; Ctrl+Alt+S still takes a screenshot.", "Desligado, o Print Screen funciona como no Windows; Ctrl+Alt+S continua capturando.", "Если выключено, Print Screen работает как обычно в Windows, а снимок делается по Ctrl+Alt+S.");
		// The toggle changes only the field and the stored option; the check mark and the icon
		// text catch up when the menu is rebuilt.
		intercept.Click += delegate {
			this.intercept = !this.intercept;
			Options.Intercept = this.intercept;
		};
		m.Items.Add(intercept);
		// The folder is created first so that Explorer always opens a folder that exists.
		m.Items.Add(Localization.Localize("Open screenshots folder", "Abrir pasta de capturas", "Открыть папку снимков"), null, delegate { Directory.CreateDirectory(Options.Folder); Process.Start("explorer.exe", "\"" + Options.Folder + "\""); });
		m.Items.Add(new ToolStripSeparator());
		ToolStripMenuItem sounds = new ToolStripMenuItem(Localization.Localize("Sound on keyboard layout change", "Som ao mudar o idioma do teclado", "Звук при смене раскладки"));
		sounds.Checked = layouts.Enabled;
		sounds.Click += delegate {
			layouts.Enabled = !layouts.Enabled;
			Options.LayoutSounds = layouts.Enabled;
		};
		m.Items.Add(sounds);
		ToolStripMenuItem auto = new ToolStripMenuItem(Localization.Localize("Auto-switch layout: Russian ↔ Portuguese", "Trocar o teclado sozinho: russo ↔ português", "Автопереключение раскладки: русский ↔ португальский"));
		auto.Checked = Options.AutoSwitch;
		// The item is disabled, with a tooltip listing what is needed, when the switcher is not
		// available.
		auto.Enabled = switcher.Available;
		auto.ToolTipText = switcher.Available
			? Localization.Localize("A word typed in the wrong layout (ghbdtn, сфыф) is retyped correctly and the layout is switched.", "A palavra digitada no teclado errado (ghbdtn, сфыф) é redigitada certa e o teclado é trocado.", "Слово, набранное не в той раскладке (ghbdtn, сфыф), перепечатывается правильно, а раскладка переключается.")
			: Localization.Localize("Needs the Russian and Portuguese keyboards and spell checking for both languages in Windows.", "Precisa dos teclados russo e português e da verificação ortográfica dos dois idiomas no Windows.", "Нужны русская и португальская раскладки и проверка орфографии Windows для обоих языков.");
		auto.Click += delegate { Options.AutoSwitch = !Options.AutoSwitch; };
		m.Items.Add(auto);
		ToolStripMenuItem shotSound = new ToolStripMenuItem(Localization.Localize("Sound on screenshot", "Som ao capturar", "Звук снимка экрана"));
		shotSound.Checked = this.shotSound;
		shotSound.Click += delegate { this.shotSound = !this.shotSound; Options.ShotSound = this.shotSound; };
		m.Items.Add(shotSound);
		ToolStripMenuItem list = new ToolStripMenuItem(Localization.Localize("Listen to the sounds", "Ouvir os sons", "Прослушать звуки"));
		list.DropDownItems.Add(Localization.Localize("Russian", "Russo", "Русский"), null, delegate { Sounds.Play(Cue.Russian); });
		list.DropDownItems.Add(Localization.Localize("English", "Inglês", "Английский"), null, delegate { Sounds.Play(Cue.English); });
		list.DropDownItems.Add(Localization.Localize("Portuguese", "Português", "Португальский"), null, delegate { Sounds.Play(Cue.Portuguese); });
		list.DropDownItems.Add("Print Screen", null, delegate { Sounds.Play(Cue.Shot); });
		m.Items.Add(list);
		m.Items.Add(Localization.Localize("Open files with Ranger View…", "Abrir arquivos com o Ranger View…", "Открывать файлы в Ranger View…"), null, delegate { Open(new ProcessStartInfo("ms-settings:defaultapps?registeredAppUser=Ranger%20View")); });
		m.Items.Add(new ToolStripSeparator());
		m.Items.Add(Localization.Localize("Settings…", "Configurações…", "Настройки…"), null, delegate { RunConverter("settings"); });
		m.Items.Add(Localization.Localize("Check for updates", "Verificar atualizações", "Проверить обновления"), null, delegate { CheckUpdates("update"); });
		m.Items.Add(Localization.Localize("About", "Sobre", "О программе"), null, delegate { RunConverter("about"); });
		m.Items.Add(Localization.Localize("Program website", "Site do programa", "Сайт программы"), null, delegate { Open(new ProcessStartInfo("https://tools.converter-site.example/app/converter/")); });
		m.Items.Add(new ToolStripSeparator());
		m.Items.Add(Localization.Localize("Quit Ranger Capture", "Sair do Ranger Capture", "Выйти из Ranger Capture"), null, (s, e) => Application.Exit());
		icon.Text = "Ranger Capture — " + (this.intercept ? "PrtSc" : "Ctrl+Alt+S");
	}

	// A program started from the tray may not get the foreground by itself:
	// AllowSetForegroundWindow(pid) passes the right on to it.
	private Process Open(ProcessStartInfo start) {
		try {
			Process p = Process.Start(start);
			if (p != null) Native.AllowSetForegroundWindow(p.Id);
			return p;
		} catch (Exception ex) {
			// Failures show as a balloon, and null goes back to the caller.
			icon.ShowBalloonTip(5000, "Ranger Capture", ex.Message, ToolTipIcon.Warning);
			return null;
		}
	}

	// Starts the bundled app in the given mode.
	private Process RunConverter(string mode) {
		string folder = AppDomain.CurrentDomain.BaseDirectory;
		// Starts runtime\pythonw.exe from the base folder. The script path is quoted so that a
		// base folder with spaces stays one argument, and mode follows it.
		return Open(new ProcessStartInfo(Path.Combine(folder, @"runtime\pythonw.exe"), "-I -B \"" + Path.Combine(folder, "app.pyw") + "\" " + mode) { UseShellExecute = false });
	}

	private void CheckUpdates(string mode) {
		// When the start fails, RunConverter returns null, so the next tick or click tries again.
		// Settings and About are started without this check.
		if (updater == null || updater.HasExited) updater = RunConverter(mode);
	}

	/// <summary>
	/// The high bit 0x8000 of GetAsyncKeyState means the key is down at this moment.
	/// </summary>
	private static bool Down(int vk) { return (Native.GetAsyncKeyState(vk) & 0x8000) != 0; }

	private IntPtr OnKey(int code, IntPtr wParam, IntPtr lParam) {

		// A negative code must go straight to CallNextHookEx without being handled.
		if (code >= 0) {
			Native.KBDLLHOOKSTRUCT key = (Native.KBDLLHOOKSTRUCT)Marshal.PtrToStructure(lParam, typeof(Native.KBDLLHOOKSTRUCT));
			int message = wParam.ToInt32();
			bool down = (message == Native.WM_KEYDOWN || message == Native.WM_SYSKEYDOWN);
			bool up = (message == Native.WM_KEYUP || message == Native.WM_SYSKEYUP);
			// A layout switch gesture is handed to the UI thread, so the typing
			// does not wait for it.
			if (down || up) {
				if (switches.Key((int)key.vkCode, down)) ui.BeginInvoke((Action)layouts.Gesture);
			}

			// Auto-switch, not while the picker is open: a true means the key is swallowed.
			if (down && picker == null && switcher.Key(key)) return (IntPtr)1;

			// While the area picker is open, Esc, Enter and 1-4 (numpad too) go to it.
			Picker open = picker;
			// The codes are 27 for Esc, 13 for Enter, '1'..'4' (0x31..0x34) for the top-row digits
			// and 0x61..0x64 for numpad 1-4.
			if (open != null && (key.vkCode == 27 || key.vkCode == 13
				|| (key.vkCode >= '1' && key.vkCode <= '4') || (key.vkCode >= 0x61 && key.vkCode <= 0x64))) {
				if (down) { Keys keys = (Keys)key.vkCode; ui.BeginInvoke((Action)delegate { open.Command(keys); }); }
				// Both down and up are swallowed, so the application under the picker sees
				// neither.
				return (IntPtr)1;
			}

			if (key.vkCode == VK_SNAPSHOT && intercept) {
				if (down && !snapshotDown) {
					// Alt takes precedence: Alt+Shift+PrtSc captures the window, Shift alone
					// captures the screen, and a plain press uses Auto.
					Mode mode = Down(VK_MENU) ? Mode.Window : (Down(VK_SHIFT) ? Mode.Screen : Mode.Auto);
					ui.BeginInvoke((Action)delegate { StartCapture(mode); });
				}
				if (down) snapshotDown = true;
				if (up) snapshotDown = false;
				return (IntPtr)1;
			}
			// This shortcut works whether or not intercept is on. Shift must be up, so
			// Ctrl+Alt+Shift+S passes through.
			if (key.vkCode == VK_S && down && Down(VK_CONTROL) && Down(VK_MENU) && !Down(VK_SHIFT)) {
				ui.BeginInvoke((Action)delegate { StartCapture(Mode.Auto); });
				return (IntPtr)1;
			}
		}
		return Native.CallNextHookEx(hook, code, wParam, lParam);
	}

	// A mouse click may move the caret elsewhere, so the switcher starts over.
	private IntPtr OnMouse(int code, IntPtr wParam, IntPtr lParam) {
		int message = wParam.ToInt32();
		if (code >= 0 && message != Native.WM_MOUSEMOVE) switcher.Reset();  // typed elsewhere
		return Native.CallNextHookEx(mouseHook, code, wParam, lParam);
	}

	// From the menu the capture starts a quarter second later, once the menu has left the screen
	// and the windows below have drawn again.
	private void StartCaptureLater(Mode mode) {
		Timer later = new Timer { Interval = 250 };
		later.Tick += delegate { later.Dispose(); StartCapture(mode); };
		later.Start();
	}

	private void StartCapture(Mode mode) {
		if (busy) return;
		busy = true;
		try {
			Bitmap captured = null;
			// The whole virtual screen is captured before the picker appears, so the picker never
			// shows up in the image.
			using (Shot s = Shot.Take()) {
				if (mode == Mode.Window) {
					captured = s.Crop(Native.Bounds(Native.GetForegroundWindow()));
				} else if (mode == Mode.Screen) {
					captured = s.Crop(Screen.FromPoint(Cursor.Position).Bounds);
				} else {
					using (Picker picker = new Picker(s, mode)) {
						// Publishing the picker makes the hook route Esc, Enter and 1-4 to it and
						// pause the auto-switcher until the dialog closes.
						this.picker = picker;
						try { picker.ShowDialog(); }
						finally { this.picker = null; }
						// Only a selection at least 2×2 pixels is cropped; anything smaller means
						// no capture and no sound.
						if (picker.Selection.Width > 1 && picker.Selection.Height > 1) captured = s.Crop(picker.Selection);
					}
				}
			}
			if (captured != null) {
				if (shotSound) Sounds.Play(Cue.Shot);
				Preview.Open(captured);
			}
		} catch (Exception ex) {
			icon.ShowBalloonTip(5000, "Ranger Capture", ex.Message, ToolTipIcon.Warning);
		} finally {
			busy = false;
		}
	}

	public void Dispose() {
		// The hooks are installed asynchronously on the other thread, so a handle may still be
		// zero here.
		if (hook != IntPtr.Zero) Native.UnhookWindowsHookEx(hook);
		if (mouseHook != IntPtr.Zero) Native.UnhookWindowsHookEx(mouseHook);
		updates.Dispose();
		layouts.Dispose();
		switcher.Dispose();
		icon.Visible = false;
		icon.Dispose();
	}
}

/// <summary>
/// Holds one capture of the whole virtual screen along with the screen rectangle it covers, so
/// later crops can be given in screen coordinates.
/// </summary>
internal class Shot : IDisposable {
	public Bitmap Image;
	/// <summary>
	/// In virtual-screen coordinates, X and Y are negative when a monitor sits left of or above the
	/// primary one.
	/// </summary>
	public Rectangle Area;

	public static Shot Take() {
		Rectangle bounds = SystemInformation.VirtualScreen;
		Bitmap image = new Bitmap(bounds.Width, bounds.Height, PixelFormat.Format32bppRgb);
		using (Graphics g = Graphics.FromImage(image)) {
			IntPtr dest = g.GetHdc();
			IntPtr source = Native.GetDC(IntPtr.Zero);
			// The source offset bounds.X, bounds.Y maps the virtual-screen origin to bitmap pixel
			// 0,0. CAPTUREBLT includes layered windows in the copy.
			Native.BitBlt(dest, 0, 0, bounds.Width, bounds.Height, source, bounds.X, bounds.Y, Native.SRCCOPY | Native.CAPTUREBLT);
			Native.ReleaseDC(IntPtr.Zero, source);
			g.ReleaseHdc(dest);
		}
		return new Shot { Image = image, Area = bounds };
	}

	public Bitmap Crop(Rectangle rect) {
		// Clamps to the captured area, so a window partly off-screen gives only its visible part.
		rect.Intersect(Area);
		// A rectangle entirely outside the screens gives null, which StartCapture treats as no
		// capture.
		if (rect.Width < 1 || rect.Height < 1) return null;
		// Screen to bitmap coordinates: with Area at (-1920,0), a window at x=-100 becomes bitmap
		// x=1820.
		rect.Offset(-Area.X, -Area.Y);
		// Clone copies the pixels into a new bitmap, so the result remains valid after the Shot is
		// disposed.
		return Image.Clone(rect, PixelFormat.Format32bppRgb);
	}

	public void Dispose() { Image.Dispose(); }
}
