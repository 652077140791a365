/*
 * The area picker: shows the frozen capture over the whole virtual screen and lets the user drag a
 * rectangle. In Auto the window under the cursor is outlined and a click takes it. The tray's hook
 * hands Esc, Enter and 1-4 over through Command. Selection is in screen coordinates and stays empty
 * when the picker is cancelled.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

internal enum Mode { Auto, Region, Window, Screen }

internal class Picker : Form {
	public Rectangle Selection { get; private set; }
	private readonly Shot shot;
	private readonly Mode mode;
	/// <summary>The rectangle shown, in screen coordinates: the one being dragged or the window under the cursor.</summary>
	private Rectangle marked;
	private Point start;
	private bool dragging;

	public Picker(Shot shot, Mode mode) {
		this.shot = shot;
		this.mode = mode;
		FormBorderStyle = FormBorderStyle.None;
		StartPosition = FormStartPosition.Manual;
		Bounds = shot.Area;
		TopMost = true;
		ShowInTaskbar = false;
		DoubleBuffered = true;
		Cursor = Cursors.Cross;
		KeyPreview = true;
	}

	public void Command(Keys key) {
		// Under Windows the hook swallows the key; a copy that also reached the form may come second.
		if (IsDisposed || !Visible) return;
		if (key == Keys.Escape) { Selection = Rectangle.Empty; Close(); }
		else if (key == Keys.Enter) { Selection = marked; Close(); }
		else {
			int n = key >= Keys.NumPad1 && key <= Keys.NumPad4 ? key - Keys.NumPad1 : key - Keys.D1;
			if (n >= 0 && n < 4 && n < Screen.AllScreens.Length) { Selection = Screen.AllScreens[n].Bounds; Close(); }
		}
	}

	protected override void OnKeyDown(KeyEventArgs e) {
		Command(e.KeyCode);
		base.OnKeyDown(e);
	}

	protected override void OnMouseDown(MouseEventArgs e) {
		if (e.Button == MouseButtons.Right) { Command(Keys.Escape); return; }
		start = PointToScreen(e.Location);
		dragging = true;
	}

	protected override void OnMouseMove(MouseEventArgs e) {
		Point at = PointToScreen(e.Location);
		if (dragging) marked = Rectangle.FromLTRB(Math.Min(start.X, at.X), Math.Min(start.Y, at.Y), Math.Max(start.X, at.X), Math.Max(start.Y, at.Y));
		else if (mode == Mode.Auto) marked = WindowAt(at);
		Invalidate();
	}

	protected override void OnMouseUp(MouseEventArgs e) {
		if (!dragging) return;
		dragging = false;
		Point at = PointToScreen(e.Location);
		// A click without a drag takes the window under the cursor in Auto.
		if (mode == Mode.Auto && Math.Abs(at.X - start.X) < 2 && Math.Abs(at.Y - start.Y) < 2) marked = WindowAt(at);
		Selection = marked;
		Close();
	}

	/// <summary>The first visible window below the picker, in z-order, that holds the point.</summary>
	private Rectangle WindowAt(Point at) {
		for (IntPtr w = Native.GetWindow(Handle, Native.GW_HWNDNEXT); w != IntPtr.Zero; w = Native.GetWindow(w, Native.GW_HWNDNEXT)) {
			Rectangle bounds = Native.Bounds(w);
			if (Native.IsWindowVisible(w) && bounds.Contains(at)) return bounds;
		}
		return Rectangle.Empty;
	}

	protected override void OnPaint(PaintEventArgs e) {
		e.Graphics.DrawImageUnscaled(shot.Image, 0, 0);
		if (marked.Width > 0 && marked.Height > 0) {
			Rectangle r = marked;
			r.Offset(-shot.Area.X, -shot.Area.Y);
			using (Pen pen = new Pen(Color.Red, 2)) e.Graphics.DrawRectangle(pen, r);
		}
	}
}
