/*
 * Saves a capture as a time-stamped PNG in the screenshots folder and shows it in a plain window.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

internal static class Preview {
	/// <summary>
	/// Returns the saved path; from then on the window owns the bitmap and disposes it on close, so
	/// the caller must not dispose it or draw on it.
	/// </summary>
	public static string Open(Bitmap image) {
		Directory.CreateDirectory(Options.Folder);
		string file = Path.Combine(Options.Folder, "Screenshot " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss") + ".png");
		// A second shot within the same second becomes " (2)", then " (3)"; each name reads the
		// clock again, so it may move on a second.
		for (int n = 2; File.Exists(file); n++) file = Path.Combine(Options.Folder, "Screenshot " + DateTime.Now.ToString("yyyy-MM-dd HH.mm.ss") + " (" + n + ").png");
		image.Save(file, ImageFormat.Png);
		Form form = new Form { Text = Path.GetFileName(file), StartPosition = FormStartPosition.CenterScreen };
		Rectangle area = Screen.PrimaryScreen.WorkingArea;
		// A 1920×1080 work area caps the client at 1440×810; a smaller image keeps its own size,
		// and Zoom scales a larger one down keeping its aspect.
		form.ClientSize = new Size(Math.Min(image.Width, area.Width * 3 / 4), Math.Min(image.Height, area.Height * 3 / 4));
		form.Controls.Add(new PictureBox { Image = image, Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom });
		form.FormClosed += delegate { image.Dispose(); };
		form.Show();
		return file;
	}
}
