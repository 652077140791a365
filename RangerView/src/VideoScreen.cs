/*
 * Shows frames handed over from a decoding thread through a locked copy buffer. Take copies a
 * frame in and invalidates, and OnPaint on the UI thread uploads it to an OpenGL texture only when
 * it is new, then draws it letterboxed. A Message, or having no buffer or no frame since Reset,
 * makes it paint black with centred text through GDI instead. Reset must come before frames of a
 * new size, since frames of any other length are ignored.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

// Where the frames made by Playback are drawn, fitted to the window, on OpenGL.
//
// Each frame is uploaded into a texture and drawn as one quad, filtered linearly.
internal sealed class VideoScreen : Control
{
    private const int ClsOwnDC = 0x20;

    private static class Gl
    {
        public const int GlTexture2D = 0x0DE1, GlTextureMinFilter = 0x2801, GlTextureMagFilter = 0x2800,
            GlTextureWrapS = 0x2802, GlTextureWrapT = 0x2803, GlLinear = 0x2601, GlClampToEdge = 0x812F,
            GlUnpackAlignment = 0x0CF5, GlRGB8 = 0x8051, GlBGR = 0x80E0, GlQuads = 7;
    }

    /// <summary>
    /// These are guarded by gate: Take on the reader thread and Reset write them, and OnPaint on
    /// the UI thread reads them.
    /// </summary>
    private byte[] pixels;
    private int width, height;

    // The texture is made once, the first time there is a frame to show, on the
    // thread that owns this window, and only ever reloaded while it lives.
    private int texture;
    /// <summary>
    /// This is true while pixels hold a frame not yet uploaded, so repaints with no new frame reuse
    /// the texture.
    /// </summary>
    private bool fresh;
    // True from Reset until the first frame of the new size is taken, so the texture, which still
    // holds the previous file's frame or nothing, is not drawn meanwhile.
    private bool empty;

    private IntPtr dc, context;
    private readonly object gate = new object();

    // Set while there is nothing — or something other than a frame — to show.
    public string Message;

    public VideoScreen()
    {
        SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint, true);
        SetStyle(ControlStyles.Selectable, false);
    }

    // A device context of its own, kept for the life of the window, as OpenGL needs.
    protected override CreateParams CreateParams
    {
        get { var p = base.CreateParams; p.ClassStyle |= ClsOwnDC; return p; }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        context = GL.Attach(Handle, out dc);
    }

    // A new file with a different frame size needs a new pixel buffer, and whatever
    // was already shown must not stand in for it afterwards.
    public void Reset(int frameWidth, int frameHeight)
    {
        lock (gate)
        {
            width = frameWidth; height = frameHeight;
            // A width of 0 leaves no buffer, so OnPaint falls back to black and the message.
            pixels = width > 0 ? new byte[width * height * 3] : null;
            fresh = false; empty = true;
        }
    }

    // Called from the reader's thread; the next time the screen paints, this is what it paints.
    public void Take(byte[] frame)
    {
        lock (gate)
        {
            // Frames of the wrong length, such as one still arriving from a previous playback
            // after a Reset, are dropped. The copy is needed because Playback reuses its buffer
            // for every frame.
            if (pixels == null || frame.Length != pixels.Length) return;
            Buffer.BlockCopy(frame, 0, pixels, 0, frame.Length);
            fresh = true; empty = false;
        }
        // Invalidate is called outside the lock and only queues a paint.
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        if (Message != null || pixels == null || empty)
        {
            e.Graphics.Clear(Color.Black);
            if (Message != null) TextRenderer.DrawText(e.Graphics, Message, Font, ClientRectangle, Color.Gray,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            return;
        }

        GL.wglMakeCurrent(dc, context);
        if (texture == 0)
        {
            GL.glGenTextures(1, out texture);
            GL.glBindTexture(Gl.GlTexture2D, texture);
            GL.glTexParameteri(Gl.GlTexture2D, Gl.GlTextureMinFilter, Gl.GlLinear);
            GL.glTexParameteri(Gl.GlTexture2D, Gl.GlTextureMagFilter, Gl.GlLinear);
            GL.glTexParameteri(Gl.GlTexture2D, Gl.GlTextureWrapS, Gl.GlClampToEdge);
            GL.glTexParameteri(Gl.GlTexture2D, Gl.GlTextureWrapT, Gl.GlClampToEdge);
        }
        GL.glBindTexture(Gl.GlTexture2D, texture);

        lock (gate)
        {
            if (fresh)
            {
                // Rows of three-byte pixels need not end on a four-byte boundary.
                GL.glPixelStorei(Gl.GlUnpackAlignment, 1);
                // Each new frame re-specifies the whole texture at the frame size, with BGR
                // matching ffmpeg's bgr24 byte order.
                GL.glTexImage2D(Gl.GlTexture2D, 0, Gl.GlRGB8, width, height, 0, Gl.GlBGR, GL.UNSIGNED_BYTE, pixels);
                fresh = false;
            }
        }

        // Fitted by aspect ratio, whatever size the window has, the unused bars being
        // the same black as around an image too small to reach the edges.
        GL.glViewport(0, 0, Math.Max(1, Width), Math.Max(1, Height));
        GL.glClearColor(0, 0, 0, 1);
        GL.glClear(GL.COLOR_BUFFER_BIT);

        // A window of 800×600 and a frame of 1280×720 give scale 0.625, so x = 1 and y = 0.75: the
        // picture takes the full width, with black bands above and below.
        double scale = Math.Min(Width / (double)width, Height / (double)height);
        float x = (float)(width * scale / Math.Max(1, Width)), y = (float)(height * scale / Math.Max(1, Height));

        GL.glEnable(Gl.GlTexture2D);
        GL.glColor3f(1, 1, 1);
        GL.glBegin(Gl.GlQuads);
        // The buffer's first row is texture row 0, which is mapped here to the top edge, so the
        // picture is the right way up.
        GL.glTexCoord2f(0, 0); GL.glVertex2f(-x, y);
        GL.glTexCoord2f(1, 0); GL.glVertex2f(x, y);
        GL.glTexCoord2f(1, 1); GL.glVertex2f(x, -y);
        GL.glTexCoord2f(0, 1); GL.glVertex2f(-x, -y);
        GL.glEnd();

        GL.SwapBuffers(dc);
    }

    protected override void Dispose(bool disposing)
    {
        if (context != IntPtr.Zero) { GL.wglMakeCurrent(IntPtr.Zero, IntPtr.Zero); GL.wglDeleteContext(context); context = IntPtr.Zero; }
        base.Dispose(disposing);
    }
}
