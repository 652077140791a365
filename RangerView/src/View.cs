/*
 * Base panel for viewer content: it fills its parent, is dark, can take focus and repaints on
 * resize; subclasses load with Open and may handle keys through Command.
 */
using System.Drawing;
using System.Windows.Forms;

abstract class View : Panel {
	public Viewer Host;
	public virtual string Hint { get { return ""; } }

	protected View() {
		Dock = DockStyle.Fill;
		BackColor = Color.FromArgb(18, 18, 18);
		SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint, true);
	}

	public abstract void Open(string path);
	public virtual bool Command(Keys key) { return false; }
}
