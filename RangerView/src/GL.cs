/*
 * Declares the raw GDI, WGL and fixed-function OpenGL calls the viewer needs, as P/Invoke
 * signatures and constants. Attach holds the only logic: it takes a window's device context,
 * chooses and sets a pixel format with colour and depth buffers, and creates a rendering context
 * for it. It returns both handles for later wglMakeCurrent and SwapBuffers calls.
 */
using System;
using System.Runtime.InteropServices;

static class GL {
	/// <summary>
	/// Enum values are passed straight to the imported functions as plain ints, so nothing checks
	/// that a constant fits the call it is given to.
	/// </summary>
	public const int TRIANGLES = 0x0004, FRONT_AND_BACK = 0x408, FILL = 0x1B02, LINE = 0x1B01;
	public const int FLOAT = 0x1406, UNSIGNED_BYTE = 0x1401, BGRA = 0x80E1;
	public const int COLOR_BUFFER_BIT = 0x4000, DEPTH_BUFFER_BIT = 0x100;
	public const int DEPTH_TEST = 0x0B71, LIGHTING = 0x0B50, LIGHT0 = 0x4000, LIGHT1 = 0x4001, NORMALIZE = 0x0BA1;
	public const int COLOR_MATERIAL = 0x0B57;
	public const int AMBIENT_AND_DIFFUSE = 0x1602;
	public const int PROJECTION = 0x1701, MODELVIEW = 0x1700;
	public const int VERTEX_ARRAY = 0x8074, NORMAL_ARRAY = 0x8075;
	public const int COMPILE = 0x1300;
	public const int PACK_ALIGNMENT = 0x0D05, BACK = 0x0405;
	public const int LIGHT_MODEL_TWO_SIDE = 0x0B52, POSITION = 0x1203, DIFFUSE = 0x1201;

	/// <summary>
	/// Fields follow the order of the Win32 PIXELFORMATDESCRIPTOR that ChoosePixelFormat and
	/// SetPixelFormat read; adding or reordering fields would shift every offset after it.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct PixelFormat {
		public short size, version;
		public int flags;
		public byte type, colorBits, redBits, redShift, greenBits, greenShift, blueBits, blueShift;
		public byte alphaBits, alphaShift, accumBits, accumRed, accumGreen, accumBlue, accumAlpha;
		public byte depthBits, stencilBits, auxBuffers, layerType, reserved;
		public int layerMask, visibleMask, damageMask;
	}

	/// <summary>
	/// The pixel format must be set on this device context before a GL context can be created for
	/// it.
	/// </summary>
	[DllImport("user32.dll")] public static extern IntPtr GetDC(IntPtr window);
	[DllImport("gdi32.dll")] public static extern int ChoosePixelFormat(IntPtr dc, ref PixelFormat format);
	[DllImport("gdi32.dll")] public static extern bool SetPixelFormat(IntPtr dc, int number, ref PixelFormat format);
	[DllImport("gdi32.dll")] public static extern bool SwapBuffers(IntPtr dc);

	/// <summary>
	/// A context is created for a device context and must be current on the calling thread before
	/// gl calls affect it.
	/// </summary>
	[DllImport("opengl32.dll")] public static extern IntPtr wglCreateContext(IntPtr dc);
	[DllImport("opengl32.dll")] public static extern bool wglMakeCurrent(IntPtr dc, IntPtr context);
	[DllImport("opengl32.dll")] public static extern bool wglDeleteContext(IntPtr context);

	[DllImport("opengl32.dll")] public static extern void glViewport(int x, int y, int w, int h);
	[DllImport("opengl32.dll")] public static extern void glClearColor(float r, float g, float b, float a);
	[DllImport("opengl32.dll")] public static extern void glClear(int mask);
	[DllImport("opengl32.dll")] public static extern void glEnable(int what);
	[DllImport("opengl32.dll")] public static extern void glMatrixMode(int mode);
	[DllImport("opengl32.dll")] public static extern void glLoadIdentity();
	[DllImport("opengl32.dll")] public static extern void glFrustum(double l, double r, double b, double t, double n, double f);
	[DllImport("opengl32.dll")] public static extern void glTranslatef(float x, float y, float z);
	[DllImport("opengl32.dll")] public static extern void glRotatef(float angle, float x, float y, float z);

	/// <summary>
	/// Reads as many floats as the parameter needs: four for POSITION and four for DIFFUSE.
	/// </summary>
	[DllImport("opengl32.dll")] public static extern void glLightfv(int light, int name, float[] values);
	[DllImport("opengl32.dll")] public static extern void glLightModeli(int name, int value);
	[DllImport("opengl32.dll")] public static extern void glColorMaterial(int face, int mode);
	[DllImport("opengl32.dll")] public static extern void glColor3f(float r, float g, float b);
	[DllImport("opengl32.dll")] public static extern void glPolygonMode(int face, int mode);

	[DllImport("opengl32.dll")] public static extern void glEnableClientState(int array);
	/// <summary>
	/// The pointer must stay valid until the draw or list compile that reads it; ModelView pins its
	/// arrays for that.
	/// </summary>
	[DllImport("opengl32.dll")] public static extern void glVertexPointer(int size, int type, int stride, IntPtr data);
	[DllImport("opengl32.dll")] public static extern void glNormalPointer(int type, int stride, IntPtr data);
	[DllImport("opengl32.dll")] public static extern void glDrawArrays(int mode, int first, int count);

	/// <summary>
	/// Returns the first of range new display-list ids, or 0 on failure.
	/// </summary>
	[DllImport("opengl32.dll")] public static extern int glGenLists(int range);
	[DllImport("opengl32.dll")] public static extern void glNewList(int list, int mode);
	[DllImport("opengl32.dll")] public static extern void glEndList();
	[DllImport("opengl32.dll")] public static extern void glCallList(int list);
	[DllImport("opengl32.dll")] public static extern void glDeleteLists(int list, int range);

	[DllImport("opengl32.dll")] public static extern void glGenTextures(int count, out int texture);
	[DllImport("opengl32.dll")] public static extern void glBindTexture(int target, int texture);
	[DllImport("opengl32.dll")] public static extern void glTexParameteri(int target, int name, int value);
	[DllImport("opengl32.dll")] public static extern void glTexImage2D(int target, int level, int internalFormat, int width, int height, int border, int format, int type, byte[] pixels);
	[DllImport("opengl32.dll")] public static extern void glBegin(int mode);
	[DllImport("opengl32.dll")] public static extern void glEnd();
	[DllImport("opengl32.dll")] public static extern void glTexCoord2f(float u, float v);
	[DllImport("opengl32.dll")] public static extern void glVertex2f(float x, float y);
	[DllImport("opengl32.dll")] public static extern void glPixelStorei(int name, int value);
	[DllImport("opengl32.dll")] public static extern void glReadBuffer(int mode);
	/// <summary>
	/// Fills the managed array with w × h pixels in the given format, starting at the bottom row of
	/// the framebuffer.
	/// </summary>
	[DllImport("opengl32.dll")] public static extern void glReadPixels(int x, int y, int w, int h, int format, int type, byte[] pixels);

	public static IntPtr Attach(IntPtr window, out IntPtr dc) {
		dc = GetDC(window);
		PixelFormat format = new PixelFormat();
		format.size = (short)Marshal.SizeOf(format);
		format.version = 1;
		format.flags = 0x25;
		// Asks for 24 colour and 24 depth bits; ChoosePixelFormat returns the nearest format on
		// offer, and SetPixelFormat applies it.
		format.colorBits = 24;
		format.depthBits = 24;
		SetPixelFormat(dc, ChoosePixelFormat(dc, ref format), ref format);
		// The new context is not yet current; callers make it current before use.
		return wglCreateContext(dc);
	}
}
