/*
 * A horizontal 0-to-1 slider that reports each mouse press, drag step and release through Moved,
 * while Dragging tells the owner not to push its own value in mid-drag.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

// A plain slider, drawn rather than borrowed from the system: the system one puts
// its own raised frame around itself, which is all wrong on a dark control bar.
internal sealed class Bar : Control
{
    private double value;
    public bool Dragging;
    public Action<double> Moved;

    public Bar()
    {
        SetStyle(ControlStyles.Selectable, false);
        DoubleBuffered = true;
        Cursor = Cursors.Hand;
    }

    public double Value
    {
        get { return value; }
        // The value is clamped to 0–1, and changes under 0.0005 skip the repaint.
        set { double v = Math.Max(0, Math.Min(1, value)); if (Math.Abs(v - this.value) > 0.0005) { this.value = v; Invalidate(); } }
    }

    private void Take(int x)
    {
        // The knob's centre travels from Height/2 to Width − Height/2, so Width 200, Height 20 and
        // x 110 give (110 − 10) / 180 ≈ 0.56.
        Value = (x - Height / 2.0) / Math.Max(1, Width - Height);
        if (Moved != null) Moved(Value);
    }

    protected override void OnMouseDown(MouseEventArgs e) { Dragging = true; Take(e.X); }
    protected override void OnMouseMove(MouseEventArgs e) { if (Dragging) Take(e.X); }
    /// <summary>
    /// Release reports too, so the final position is delivered.
    /// </summary>
    protected override void OnMouseUp(MouseEventArgs e) { Dragging = false; Take(e.X); }

    protected override void OnPaint(PaintEventArgs e)
    {
        int mid = Height / 2, track = Math.Max(2, Height / 6), top = (Height - track) / 2;
        // This is the knob's centre, the inverse of Take.
        int knob = Height / 2 + (int)(value * (Width - Height));

        e.Graphics.FillRectangle(Brushes.DimGray, Height / 2, top, Width - Height, track);
        using (Brush fill = new SolidBrush(Color.FromArgb(234, 88, 12)))
        {
            e.Graphics.FillRectangle(fill, Height / 2, top, knob - Height / 2, track);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.FillEllipse(fill, knob - mid / 2, (Height - mid) / 2, mid, mid);
        }
    }
}
