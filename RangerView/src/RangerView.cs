/*
 * Shows a file named on the command line in a borderless window that covers the screen under the
 * cursor, and steps through the files of the same kind in its folder. Main checks the argument,
 * and the Viewer builds the list of neighbouring files and creates one view for their kind. Only
 * once the window is shown does it ask the view to open the current file. The view reports back
 * through Host: Say fills the top strip, Notice overwrites it for a few seconds, and Popup, Copy
 * and Edit serve its menus and keys. ImageView decodes on a pool thread, drops any decode that a
 * newer Open has overtaken, and draws either a cached fitted reduction or the zoomed picture
 * around a centre point.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// Ranger View: a single borderless window that shows images, 3D models, videos and sounds
// and steps through the files of the same kind in their folder.
internal class Viewer : Form
{
    /// <summary>
    /// Show, Say and Notice all read files[index], so index must stay within this list.
    /// </summary>
    private readonly List<string> files;	// the files of the same kind in the folder
    private int index;				// the file currently on display
    private View view;				// what is being shown
    private readonly Label info = new Label();	// the file name and its details
    private readonly ToolTip tips = new ToolTip();
    private string details;			// format details of the file on display
    /// <summary>
    /// This is the Windows Forms timer, so its Tick runs on the UI thread and RestoreInfo may touch
    /// the label directly.
    /// </summary>
    private readonly Timer noticeTimer = new Timer { Interval = 3500 };	// how long a notice stays up

    [DllImport("user32.dll", EntryPoint = "SetProcessDpiAwarenessContext")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

    [DllImport("user32.dll", EntryPoint = "SetProcessDPIAware")]
    private static extern bool SetProcessDPIAware();

    [DllImport("user32.dll", EntryPoint = "SetForegroundWindow")]
    private static extern bool SetForegroundWindow(IntPtr window);

    [STAThread]
    private static int Main(string[] args)
    {
	// DPI awareness has to be settled before any window exists, which is why it comes ahead of
	// everything else in Main.
	try
	{
	    // Per-monitor V2 where Windows offers it
	    if (!SetProcessDpiAwarenessContext(new IntPtr(-4))) SetProcessDPIAware();
	}
	catch (EntryPointNotFoundException) { SetProcessDPIAware(); }	// older Windows

	Application.EnableVisualStyles();
	Application.SetCompatibleTextRenderingDefault(false);

	// File.Exists is tested before KindOf, and a file of no known kind ends the program with exit
	// code 1 after the message.
	if (args.Length < 1 || !File.Exists(args[0]) || Files.KindOf(args[0]) == null)
	{
	    MessageBox.Show(Localization.Localize("Open an image, a 3D model (STL, OBJ, 3MF, PLY, OFF, glTF/GLB, STEP, IGES), a video or a sound file with Ranger View.",
				"Abra uma imagem, um modelo 3D (STL, OBJ, 3MF, PLY, OFF, glTF/GLB, STEP, IGES), um vídeo ou um áudio com o Ranger View.",
				"Откройте в Ranger View изображение, 3D-модель (STL, OBJ, 3MF, PLY, OFF, glTF/GLB, STEP, IGES), видео или звук."),
			"Ranger View");
	    return 1;
	}
	// Application.Run blocks until the window closes, so 0 is returned only after the viewer is
	// gone.
	Application.Run(new Viewer(Path.GetFullPath(args[0])));
	return 0;
    }

    private Viewer(string path)
    {
	// Main has already turned away a path whose kind is null, so Value relies on that check having
	// been made.
	Kind kind = Files.KindOf(path).Value;
	files = Files.Neighbours(path, kind);
	// FindIndex gives -1 when the path is not in the list, and Math.Max turns that into 0, so the
	// first file of the list is shown instead.
	index = Math.Max(0, files.FindIndex(f => string.Equals(f, path, StringComparison.OrdinalIgnoreCase)));

	Text = "Ranger View";
	string icon = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "icon.ico");
	if (File.Exists(icon)) Icon = new Icon(icon);
	BackColor = Color.FromArgb(18, 18, 18);
	ForeColor = Color.White;
	Font = new Font("Segoe UI", 10);
	AutoScaleMode = AutoScaleMode.Dpi;
	KeyPreview = true;
	FormBorderStyle = FormBorderStyle.None;
	StartPosition = FormStartPosition.Manual;
	Bounds = Screen.FromPoint(Cursor.Position).Bounds;

	float scale;
	// The strip and its buttons are sized in 96-dpi units times this factor: at 144 dpi the scale
	// is 1.5 and the strip becomes 51 pixels high.
	using (var device = CreateGraphics()) scale = device.DpiX / 96f;

	var strip = new Panel { Dock = DockStyle.Top, Height = (int)(34 * scale), BackColor = Color.FromArgb(28, 28, 28) };
	info.Dock = DockStyle.Fill;
	info.TextAlign = ContentAlignment.MiddleLeft;
	info.Padding = new Padding((int)(10 * scale), 0, 0, 0);
	info.AutoEllipsis = true;
	strip.Controls.Add(info);
	var closer = Flat("✕  Esc", (int)(90 * scale), Localization.Localize("Close (Esc)", "Fechar (Esc)", "Закрыть (Esc)"), Close);
	var next = Flat("›", (int)(44 * scale), Localization.Localize("Next file", "Próximo arquivo", "Следующий файл"), () => Step(1));
	var back = Flat("‹", (int)(44 * scale), Localization.Localize("Previous file", "Arquivo anterior", "Предыдущий файл"), () => Step(-1));
	// With a single file the arrows are disabled; Step also returns early in that case, for the
	// keys.
	next.Enabled = back.Enabled = files.Count > 1;
	// Docked controls are laid out from the last added inwards, so the close button sits at the
	// right edge with next and back to its left, and the label fills the rest.
	strip.Controls.Add(back);
	strip.Controls.Add(next);
	strip.Controls.Add(closer);

	// only the chosen view is created
	switch (kind)
	{
	    // Default covers both Video and Audio, so sounds are played by the same view as videos.
	    case Kind.Model: view = CreateModelView(); break;
	    case Kind.Image: view = new ImageView(); break;
	    default: view = CreateVideoView(); break;
	}
	// Host must be set before the view is asked to open anything, because the view calls Say on it
	// when its decode finishes.
	view.Host = this;
	Controls.Add(view);
	Controls.Add(strip);

	// Bring the window forward once it is on screen.
	Shown += (s, e) => { SetForegroundWindow(Handle); view.Focus(); Show(index); };
    }

    // separate methods, so that the view types are only loaded when they are wanted
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static View CreateModelView() { return new ModelView(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static View CreateVideoView() { return new VideoView(); }

    // A flat, borderless button for the top strip.
    private Button Flat(string text, int width, string tip, Action click)
    {
	// TabStop is off so that the keyboard focus stays with the view rather than moving to the
	// buttons.
	var button = new Button { Text = text, Width = width, Dock = DockStyle.Right, FlatStyle = FlatStyle.Flat, TabStop = false };
	button.FlatAppearance.BorderSize = 0;
	// Focus goes back to the view after each click, so that the wheel and keys keep reaching it.
	button.Click += (s, e) => { click(); if (view != null) view.Focus(); };
	tips.SetToolTip(button, tip);
	return button;
    }

    private void Show(int number)
    {
	// The index is set first because Say, called next, builds its text from files[index].
	index = number;
	Text = Path.GetFileName(files[index]) + " — Ranger View";
	// Say(null) clears the previous file's details until the view reports the new ones.
	Say(null);
	view.Open(files[index]);
    }

    // Turns to the previous or next file of the folder.
    public void Step(int delta)
    {
	if (files.Count <= 1) return;
	// Adding files.Count keeps the result non-negative before the modulo: with 5 files, stepping
	// back from index 0 gives (0 - 1 + 5) % 5 = 4, the last file.
	Show((index + delta + files.Count) % files.Count);
    }

    // Shows the file's name, its place in the folder, its details and the view's hint.
    public void Say(string details)
    {
	// Kept so that RestoreInfo can put the same details back after a notice.
	this.details = details;
	// For the third of twelve files this reads, for example, "photo.jpg   3 / 12   ·   4000 × 3000
	// px" followed by the view's hint; the position is left out when there is only one file.
	info.Text = Path.GetFileName(files[index]) +
	    (files.Count > 1 ? "   " + (index + 1) + " / " + files.Count : "") +
	    (details == null ? "" : "   ·   " + details) +
	    "      " + view.Hint;
    }

    // Shows a small context menu of text and action pairs; a null item makes a separator.
    public void Popup(Control owner, Point at, params object[] items)
    {
	var menu = new ContextMenuStrip { Font = Font, ShowImageMargin = false };
	menu.Closed += (s, e) => BeginInvoke((Action)menu.Dispose);	// after the click: the menu must outlive it
	// Items come as a text followed by its Action, or as a lone null; the ++i below consumes the
	// action, so ("Copy\tCtrl+C", copy, null, "Edit", edit) gives two entries with a separator
	// between them.
	for (int i = 0; i < items.Length; i++)
	    if (items[i] == null) menu.Items.Add(new ToolStripSeparator());
	    else
	    {
		string[] split = ((string)items[i]).Split('\t');
		Action action = (Action)items[++i];
		// Text after a tab only shows as the shortcut on the right of the entry; it binds no key.
		var item = new ToolStripMenuItem(split[0]) { ShortcutKeyDisplayString = split.Length > 1 ? split[1] : null };
		item.Click += (s, e) => action();
		menu.Items.Add(item);
	    }
	menu.Show(owner, at);
    }

    // Opens the internal editor over the same file; if asked to, this window closes.
    public bool Edit(string mode, string file, bool close)
    {
	string folder = AppDomain.CurrentDomain.BaseDirectory;
	string interpreter = Path.Combine(folder, "runtime", "pythonw.exe");
	// Without the bundled interpreter nothing is started and false is returned, so the caller's
	// window stays open.
	if (!File.Exists(interpreter))
	{
	    Notice(Localization.Localize("The editor is not installed.", "O editor não está instalado.", "Редактор не установлен."));
	    return false;
	}
	// -I isolates the interpreter from the user's environment, -B writes no bytecode.
	var start = new ProcessStartInfo(interpreter, "-I -B \"" + Path.Combine(folder, "app.pyw") + "\" " + mode + " \"" + file + "\"");
	start.UseShellExecute = false;
	// Process.Start does not wait for the editor, so the window can close straight after.
	Process.Start(start);
	if (close) Close();
	return true;
    }

    // Puts the picture on the clipboard as a bitmap drawn over white, as PNG and, when
    // there is a file, as the file as well with copying as the preferred effect. A busy
    // clipboard is retried a few times.
    public void Copy(Image image, string file)
    {
	var data = new DataObject();
	// The 24-bit target has no alpha channel, so clearing it to white first gives transparent
	// areas a white ground for programs that only read the bitmap.
	var flattened = new Bitmap(image.Width, image.Height, PixelFormat.Format24bppRgb);
	using (var graphics = Graphics.FromImage(flattened))
	{
	    graphics.Clear(Color.White);
	    graphics.DrawImage(image, 0, 0, image.Width, image.Height);
	}
	// The true asks for the bitmap to be offered in formats it can be converted to as well.
	data.SetData(DataFormats.Bitmap, true, flattened);

	// PNG is saved from the picture itself, transparency and all
	var png = new MemoryStream();
	image.Save(png, ImageFormat.Png);
	data.SetData("PNG", false, png);

	if (file != null)
	{
	    var drop = new System.Collections.Specialized.StringCollection { file };
	    data.SetFileDropList(drop);
	    data.SetData("Preferred DropEffect", new MemoryStream(BitConverter.GetBytes(1)));
	}
	try
	{
	    // The true keeps the data on the clipboard after this program exits; a busy clipboard is
	    // tried 5 times, 100 ms apart, before ExternalException is thrown.
	    Clipboard.SetDataObject(data, true, 5, 100);
	    Notice(Localization.Localize("Copied to the clipboard", "Copiado para a área de transferência", "Скопировано в буфер обмена"));
	}
	catch (ExternalException)
	{
	    Notice(Localization.Localize("The clipboard is busy, try again", "A área de transferência está ocupada, tente de novo", "Буфер обмена занят, попробуйте ещё раз"));
	}
    }

    // Tells briefly and then gives the title bar back its details.
    public void Notice(string text)
    {
	// A notice shows only the file name and the text, without the position, the details or the
	// hint.
	info.Text = Path.GetFileName(files[index]) + "   ·   ✓ " + text;
	// Stopping and restarting makes the 3.5 seconds count from the latest notice.
	noticeTimer.Stop();
	// Removing the handler before adding it keeps exactly one subscription however many notices
	// follow, and removing one that is not attached does nothing.
	noticeTimer.Tick -= RestoreInfo;
	noticeTimer.Tick += RestoreInfo;
	noticeTimer.Start();
    }

    /// <summary>
    /// The timer is stopped so the restore happens once; Say rebuilds the line with the stored
    /// details for whatever file is current by then.
    /// </summary>
    private void RestoreInfo(object sender, EventArgs e) { noticeTimer.Stop(); Say(details); }

    protected override bool ProcessCmdKey(ref Message message, Keys key)
    {
	// Escape is tested before the view gets the key, so no view can keep the window from closing.
	if (key == Keys.Escape) { Close(); return true; }
	// The view gets every other key first; the arrows and Page Up or Down step through the folder
	// only when it returns false.
	if (view.Command(key)) return true;
	// key carries its modifier flags, so a shifted or controlled arrow does not match here.
	if (key == Keys.Right || key == Keys.Next) { Step(1); return true; }
	if (key == Keys.Left || key == Keys.Prior) { Step(-1); return true; }
	return base.ProcessCmdKey(ref message, key);
    }
}

// A picture, fitted to the window without being enlarged, zoomed with the wheel and panned by dragging.
internal class ImageView : View
{
    /// <summary>
    /// Owned by this view: Replace stops any animation on it and disposes it before taking the next
    /// one.
    /// </summary>
    private Bitmap picture;
    /// <summary>
    /// The fitted copy is used only for still pictures at fit, and is thrown away on a new picture,
    /// a rotation or a change of size.
    /// </summary>
    private Bitmap fitted;	// the picture reduced once for the fitted view, so that a redraw
				// need not filter it again
    private string path;	// the file on display
    private float zoom;		// scale factor; 0 means "fit and centre the whole picture"
    private PointF centre;	// the picture point in the middle of the panel when zoomed
    private Point? dragFrom;
    /// <summary>
    /// Raised on the UI thread by Open and compared on the UI thread when a decode reports back.
    /// </summary>
    private int request;	// identifies the current decode, discarding a slower one that lost the race
    private bool animated;	// a GIF with several frames
    private bool transparent;	// the picture has a pixel that is not fully opaque
    private string failure;	// the message when the file could not be read
    /// <summary>
    /// Made on the first transparent picture and kept for all later ones.
    /// </summary>
    private TextureBrush checker;	// the checkerboard drawn behind a transparent picture

    // EXIF orientation values 2 to 8 (GDI+ never applies them on its own)
    private static readonly RotateFlipType[] orientation =
    {
	RotateFlipType.RotateNoneFlipX, RotateFlipType.Rotate180FlipNone, RotateFlipType.Rotate180FlipX,
	RotateFlipType.Rotate90FlipX,   RotateFlipType.Rotate90FlipNone,  RotateFlipType.Rotate270FlipX,
	RotateFlipType.Rotate270FlipNone
    };

    /// <summary>
    /// Say reads this each time it builds the top line.
    /// </summary>
    public override string Hint
    {
	get { return Localization.Localize("Wheel — zoom · R — rotate · Enter — edit · right click — menu",
		   "Roda — zoom · R — girar · Enter — editar · botão direito — menu",
		   "Колесо — масштаб · R — повернуть · Enter — редактировать · правая кнопка — меню"); }
    }

    public ImageView()
    {
	// Double buffering keeps panning, zooming and animation from flickering.
	DoubleBuffered = true;
    }

    public override void Open(string file)
    {
	path = file;
	// With failure cleared, a view without a picture shows "Loading…" until the decode reports
	// back; an old picture stays on screen until then.
	failure = null;
	// Each Open bumps the counter: if A gets 1 and B gets 2 and A finishes last, A sees 1 ≠ 2 and
	// disposes its bitmap instead of showing it.
	int mine = System.Threading.Interlocked.Increment(ref request);
	System.Threading.ThreadPool.QueueUserWorkItem(delegate
	{
	    Bitmap loaded = null;
	    string error = null;
	    bool moving = false;
	    bool clear = false;
	    try
	    {
		// Decoding, and the transparency scan below, run on a pool thread so that large files do
		// not freeze the window.
		loaded = Load(file, out moving);			// several frames and delays for a GIF
		clear = HasTransparency(loaded);
	    }
	    catch (Exception e) { error = e.Message; }

	    try	// the window may already be gone
	    {
		BeginInvoke((Action)delegate
		{
		    // This comparison runs on the UI thread, the same thread that increments request in
		    // Open.
		    if (mine != request) { if (loaded != null) loaded.Dispose(); return; }
		    // On a failure loaded is null, so the old picture is disposed and the failure message
		    // is painted in its place.
		    Replace(loaded, moving);
		    transparent = clear;
		    failure = error == null ? null : Localization.Localize("Could not open this image.", "Não foi possível abrir esta imagem.", "Не удалось открыть это изображение.") + "\n" + error;
		    // The details become the pixel size, for example "4000 × 3000 px", or nothing on a
		    // failure.
		    Host.Say(loaded == null ? null : loaded.Width + " × " + loaded.Height + " px");
		});
	    }
	    catch (InvalidOperationException) { }
	});
	Invalidate();
    }

    private void Replace(Bitmap loaded, bool moving)
    {
	// The animator is stopped before the picture it plays is disposed.
	if (animated) ImageAnimator.StopAnimate(picture, Frame);
	if (picture != null) picture.Dispose();
	if (fitted != null) { fitted.Dispose(); fitted = null; }
	picture = loaded;
	animated = moving;
	// Every new picture starts fitted to the window.
	zoom = 0;	// fit to the window again
	if (animated) ImageAnimator.Animate(picture, Frame);
	Invalidate();
    }

    private void Frame(object sender, EventArgs e) { Invalidate(); }

    // Whether any pixel is less than fully opaque.
    private static bool HasTransparency(Bitmap image)
    {
	// Locking as 32-bit ARGB hands back four bytes per pixel whatever the stored format, with
	// alpha as the fourth byte of each.
	BitmapData data = image.LockBits(new Rectangle(0, 0, image.Width, image.Height),
					 ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
	try
	{
	    byte[] row = new byte[image.Width * 4];
	    for (int y = 0; y < image.Height; y++)
	    {
		// Each row starts at Scan0 plus y times Stride, read from the locked data rather than
		// worked out from the width.
		Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
		// Starting at 3 and stepping by 4 visits only the alpha bytes, and the scan stops at the
		// first one below 255.
		for (int x = 3; x < row.Length; x += 4)
		    if (row[x] != 255) return true;
	    }
	    return false;
	}
	finally { image.UnlockBits(data); }
    }

    // A checkerboard behind a transparent picture, made once for the screen and then only moved.
    private void Checkerboard(Graphics g, float x, float y, float width, float height)
    {
	if (!transparent) return;
	if (checker == null)
	{
	    // A square is 10 pixels at 96 dpi and 15 at 144 dpi, never fewer than 8; the tile holds
	    // two grey squares on a diagonal over white.
	    int square = Math.Max(8, (int)Math.Round(10 * g.DpiX / 96));
	    using (var tile = new Bitmap(square * 2, square * 2))
	    {
		using (var paint = Graphics.FromImage(tile))
		using (Brush grey = new SolidBrush(Color.FromArgb(222, 222, 222)))
		{
		    paint.Clear(Color.White);
		    paint.FillRectangle(grey, square, 0, square, square);
		    paint.FillRectangle(grey, 0, square, square, square);
		    checker = new TextureBrush(tile);
		}
	    }
	}
	// Resetting before translating anchors the pattern to the picture's corner, so it moves with
	// the picture when panned.
	checker.ResetTransform();
	checker.TranslateTransform(x, y);
	// The intersection limits the fill to the visible part when a zoomed picture is larger than
	// the window.
	g.FillRectangle(checker, RectangleF.Intersect(new RectangleF(x, y, width, height), ClientRectangle));
    }

    // JPEG, PNG, BMP, GIF and TIFF go to GDI+. Anything else, or what GDI+ cannot read,
    // goes to Windows' imaging components and, failing those, to ffmpeg.
    private static Bitmap Load(string file, out bool moving)
    {
	moving = false;
	// A file with no extension gives an empty string, matches nothing in the list and goes
	// straight to the Windows decoders.
	string extension = Path.GetExtension(file).ToLowerInvariant();
	if (Array.IndexOf(new[] { ".jpg", ".jpeg", ".jpe", ".jfif", ".png", ".bmp", ".dib", ".gif", ".tif", ".tiff" }, extension) >= 0)
	    try
	    {
		// The bytes are read into memory, so the file is not held open, and the stream stays alive
		// with the image as Image.FromStream needs.
		var original = Bitmap.FromStream(new MemoryStream(File.ReadAllBytes(file)));
		// an animated GIF is kept as it is, so that its frames can play
		if (extension == ".gif" && ImageAnimator.CanAnimate(original)) { moving = true; return (Bitmap)original; }
		using (original)
		{
		    Orient(original);
		    // drawn into a copy of its own in ARGB, which GDI+ can also turn with R
		    var copy = new Bitmap(original.Width, original.Height, PixelFormat.Format32bppArgb);
		    using (var g = Graphics.FromImage(copy))
			g.DrawImage(original, 0, 0, original.Width, original.Height);
		    return copy;
		}
	    }
	    catch (ArgumentException) { }	// GDI+ cannot make a picture of this

	// An exception from ffmpeg itself is not caught here and reaches Open as the failure message.
	try { return LoadWithWindows(file); }	// loads the .NET side of the imaging components
	catch (Exception) { return LoadWithFfmpeg(file); }	// anything else the video decoder understands
    }

    // GDI+ ignores the EXIF orientation tag entirely: such a picture came out turned over.
    private static void Orient(Image image)
    {
	if (Array.IndexOf(image.PropertyIdList, 0x0112) < 0) return;
	int value = BitConverter.ToUInt16(image.GetPropertyItem(0x0112).Value, 0);
	// Value 1 means upright and is left alone; value 6, for example, picks orientation[4],
	// Rotate90FlipNone, a quarter turn clockwise that also swaps width and height.
	if (value >= 2 && value <= 8) image.RotateFlip(orientation[value - 2]);
    }

    // Kept in a method of its own so that the .NET side of the imaging assemblies is
    // never asked for until Windows really has to decode something.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static Bitmap LoadWithWindows(string file)
    {
	using (var stream = File.OpenRead(file))
	{
	    // OnLoad decodes all pixels during Create, so they remain usable after the stream closes;
	    // only the first frame is used.
	    var decoder = System.Windows.Media.Imaging.BitmapDecoder.Create(stream, System.Windows.Media.Imaging.BitmapCreateOptions.PreservePixelFormat, System.Windows.Media.Imaging.BitmapCacheOption.OnLoad);
	    // Pbgra32 has the same byte layout as Format32bppPArgb, so the pixels can be copied
	    // straight into the locked bitmap.
	    var frame = new System.Windows.Media.Imaging.FormatConvertedBitmap(decoder.Frames[0], System.Windows.Media.PixelFormats.Pbgra32, null, 0);
	    var copy = new Bitmap(frame.PixelWidth, frame.PixelHeight, PixelFormat.Format32bppPArgb);
	    var data = copy.LockBits(new Rectangle(0, 0, copy.Width, copy.Height), ImageLockMode.WriteOnly, copy.PixelFormat);
	    // Int32Rect.Empty copies the whole frame into a buffer of stride times height bytes.
	    frame.CopyPixels(System.Windows.Int32Rect.Empty, data.Scan0, data.Stride * data.Height, data.Stride);
	    copy.UnlockBits(data);
	    return copy;
	}
    }

    // The last resort: ffmpeg decodes the first frame and hands it over as PNG on standard output.
    private static Bitmap LoadWithFfmpeg(string file)
    {
	// Only the first video frame is written, as an RGBA PNG to standard output, with only errors
	// logged.
	var start = new ProcessStartInfo(Files.Ffmpeg, "-v error -i \"" + file + "\" -frames:v 1 -f image2pipe -c:v png -pix_fmt rgba -")
	    { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
	var process = Process.Start(start);
	try
	{
	    var picture = new MemoryStream();
	    // Standard output is read to its end before waiting, so ffmpeg never stalls on a full
	    // pipe.
	    process.StandardOutput.BaseStream.CopyTo(picture);
	    process.WaitForExit();
	    if (picture.Length == 0) throw new InvalidDataException(Localization.Localize("Unsupported or damaged file.", "Arquivo não suportado ou danificado.", "Формат не поддерживается или файл повреждён."));
	    picture.Position = 0;
	    // new Bitmap makes a copy that no longer needs the stream or the decoded image.
	    using (var decoded = Image.FromStream(picture)) return new Bitmap(decoded);
	}
	finally { process.Dispose(); }
    }

    // Fits the picture into the window, never enlarging a small one.
    private float FitZoom()
    {
	// In a 1920×1046 window a 4000×3000 picture gets min(0.48, 0.349) = 0.349, while an 800×600
	// one would get 1.74 and is capped at 1.
	return Math.Min(1, Math.Min((float)ClientSize.Width / picture.Width, (float)ClientSize.Height / picture.Height));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
	Graphics g = e.Graphics;
	g.Clear(BackColor);
	if (picture == null)
	{
	    TextRenderer.DrawText(g, failure ?? Localization.Localize("Loading…", "Carregando…", "Загрузка…"), Font, ClientRectangle, Color.Gray,
			   TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
	    return;
	}
	// Half offset puts pixel centres at half coordinates, so scaled edges do not shift by half a
	// pixel.
	g.PixelOffsetMode = PixelOffsetMode.Half;
	if (animated) ImageAnimator.UpdateFrames(picture);	// moves an animation on to its current frame

	if (zoom == 0)
	{
	    // one filtered reduction per size change, then plain copies
	    float fit = FitZoom();
	    // Math.Max keeps a very thin picture from asking for a bitmap of zero width or height.
	    int drawWidth = Math.Max(1, (int)(picture.Width * fit));
	    int drawHeight = Math.Max(1, (int)(picture.Height * fit));
	    // At 0.349 the 4000×3000 picture becomes 1396×1046, so left is (1920 - 1396) / 2 = 262 and
	    // top is 0.
	    int left = (ClientSize.Width - drawWidth) / 2;
	    int top = (ClientSize.Height - drawHeight) / 2;
	    Checkerboard(g, left, top, drawWidth, drawHeight);
	    // An animation is scaled on every paint, because a cached reduction would freeze its
	    // current frame.
	    if (animated) { g.DrawImage(picture, left, top, drawWidth, drawHeight); return; }	// frames move on
	    if (fitted == null || fitted.Width != drawWidth || fitted.Height != drawHeight)
	    {
		if (fitted != null) fitted.Dispose();
		fitted = new Bitmap(drawWidth, drawHeight, PixelFormat.Format32bppPArgb);
		using (var shrink = Graphics.FromImage(fitted))
		{
		    shrink.InterpolationMode = InterpolationMode.HighQualityBilinear;
		    shrink.PixelOffsetMode = PixelOffsetMode.Half;
		    shrink.DrawImage(picture, 0, 0, drawWidth, drawHeight);
		}
	    }
	    g.DrawImageUnscaled(fitted, left, top);
	}
	else
	{
	    // From three times up, nearest-neighbour shows the pixels as sharp squares; below that,
	    // bilinear smooths them.
	    g.InterpolationMode = zoom >= 3 ? InterpolationMode.NearestNeighbor
					    : InterpolationMode.Bilinear;
	    // This puts the centre point in the middle of the window: in a 1920-wide window with
	    // centre.X 2000 at zoom 1, left is 960 - 2000 = -1040.
	    float left = ClientSize.Width / 2f - centre.X * zoom;
	    float top = ClientSize.Height / 2f - centre.Y * zoom;
	    Checkerboard(g, left, top, picture.Width * zoom, picture.Height * zoom);
	    g.DrawImage(picture, left, top, picture.Width * zoom, picture.Height * zoom);
	}
    }

    // Zooms keeping the given point of the window still, like most viewers do.
    private void ZoomTo(float value, Point at)
    {
	if (picture == null) return;
	float current = zoom == 0 ? FitZoom() : zoom;
	// At fit the picture is drawn centred, so zooming from fit starts from the picture's middle.
	if (zoom == 0) centre = new PointF(picture.Width / 2f, picture.Height / 2f);
	// The zoom stays between 32 and the smaller of the fit and 0.05, so a large picture can always
	// be shrunk at least to its fit.
	value = Math.Max(Math.Min(FitZoom(), 0.05f), Math.Min(32, value));
	float mouseX = at.X - ClientSize.Width / 2f;
	float mouseY = at.Y - ClientSize.Height / 2f;
	// The picture point under the cursor stays put: with mouseX 500 and centre.X 2000, zooming
	// from 0.5 to 0.625 gives 2000 + 1000 - 800 = 2200, and 2200 + 500 / 0.625 = 3000, the same
	// point as before.
	centre = new PointF(centre.X + mouseX / current - mouseX / value,
			    centre.Y + mouseY / current - mouseY / value);
	zoom = value;
	Invalidate();
    }

    private Point Middle { get { return new Point(ClientSize.Width / 2, ClientSize.Height / 2); } }

    protected override void OnMouseWheel(MouseEventArgs e)
    {
	// The factors 1.25 and 0.8 are reciprocal, so one notch up and one down return to the same
	// zoom.
	if (picture != null) ZoomTo((zoom == 0 ? FitZoom() : zoom) * (e.Delta > 0 ? 1.25f : 0.8f), e.Location);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
	Focus();	// so that the wheel and the keys come here
	if (e.Button == MouseButtons.Left) dragFrom = e.Location;
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
	dragFrom = null;
	// The menu opens when the right button is released, and only once a picture has loaded.
	if (e.Button == MouseButtons.Right && picture != null)
	    Host.Popup(this, e.Location,
		Localization.Localize("Copy to clipboard", "Copiar para a área de transferência", "Копировать в буфер обмена") + "\tCtrl+C", (Action)CopyPicture,
		Localization.Localize("Edit in the editor", "Editar no editor", "Редактировать во внутреннем редакторе") + "\tEnter", (Action)Edit);
    }

    private void CopyPicture() { if (picture != null) Host.Copy(picture, path); }

    protected override void OnMouseMove(MouseEventArgs e)
    {
	if (!dragFrom.HasValue || zoom == 0) return;	// nothing to pan at fit
	// Dividing by the zoom turns screen pixels into picture pixels: dragging 100 pixels right at
	// zoom 2 moves the centre 50 pixels left.
	centre = new PointF(centre.X - (e.X - dragFrom.Value.X) / zoom,
			    centre.Y - (e.Y - dragFrom.Value.Y) / zoom);
	// The start point moves with each event, so each move adds only the distance since the last
	// one.
	dragFrom = e.Location;
	Invalidate();
    }

    protected override void OnMouseDoubleClick(MouseEventArgs e)
    {
	// A double-click switches between fit and actual size at the clicked point.
	if (zoom == 0) ZoomTo(1, e.Location);
	else { zoom = 0; Invalidate(); }
    }

    /// <summary>
    /// Returning true tells the Viewer the key is taken; false leaves the arrows and Page keys to
    /// step through the folder.
    /// </summary>
    public override bool Command(Keys key)
    {
	if (key == Keys.Add || key == Keys.Oemplus)
	    ZoomTo((zoom == 0 && picture != null ? FitZoom() : zoom) * 1.25f, Middle);
	else if (key == Keys.Subtract || key == Keys.OemMinus)
	    ZoomTo((zoom == 0 && picture != null ? FitZoom() : zoom) * 0.8f, Middle);
	else if (key == Keys.D0 || key == Keys.NumPad0) { zoom = 0; Invalidate(); }
	else if (key == Keys.D1 || key == Keys.NumPad1) ZoomTo(1, Middle);
	else if (key == Keys.R && picture != null && !animated)
	{
	    // Only the decoded bitmap is turned, not the file; animations are left out, and the fitted
	    // copy goes because its size no longer matches.
	    picture.RotateFlip(RotateFlipType.Rotate90FlipNone);
	    if (fitted != null) { fitted.Dispose(); fitted = null; }
	    zoom = 0; Invalidate();
	}
	else if (key == Keys.Return) Edit();
	else if (key == (Keys.Control | Keys.C)) CopyPicture();
	else if (key == Keys.Space) Host.Step(1);
	else if (key == Keys.Back) Host.Step(-1);
	else return false;
	return true;
    }

    // Hands the picture to the editor in crop mode; this window closes if the editor starts.
    private void Edit() { Host.Edit("crop", path, true); }
}

/// <summary>
/// The Viewer opens a model view for Model, an image view for Image, and a video view for Video and
/// Audio alike.
/// </summary>
internal enum Kind
{
    Image = 0,
    Model = 1,
    Video = 2,
    Audio = 3,
}
