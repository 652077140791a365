/*
 * Stand-in for the window and screen-copy side of user32.dll and gdi32.dll on the X server: the
 * foreground window (the top-level window holding the input focus, or under the pointer when the
 * focus follows it, as it does with no window manager), window rectangles, z-order
 * and visibility from the X window tree, and BitBlt from the screen DC (GetDC(0) in opengl.c gives
 * -1), which draws an XGetImage of the root window onto the destination. Under Mono a Graphics'
 * GetHdc hands out libgdiplus's own graphics, so the copy goes through libgdiplus.
 */
#include <stdint.h>
#include <stdlib.h>
#include <dlfcn.h>
#include <X11/Xlib.h>
#include <X11/Xutil.h>

static Display *display;

static Display *Open(void)
{
	if (!display) { XInitThreads(); display = XOpenDisplay(NULL); }
	return display;
}

/* The ancestor of a window that is a child of the root. */
static Window TopLevel(Window window)
{
	Window root, parent, *children = NULL;
	unsigned int count;
	while (window && XQueryTree(Open(), window, &root, &parent, &children, &count)) {
		if (children) XFree(children);
		if (parent == root || !parent) break;
		window = parent;
	}
	return window;
}

intptr_t GetForegroundWindow(void)
{
	Window focus;
	int revert;
	if (!Open()) return 0;
	XGetInputFocus(display, &focus, &revert);
	if (focus == PointerRoot) {
		Window root;
		int x, y, windowX, windowY;
		unsigned int mask;
		XQueryPointer(display, DefaultRootWindow(display), &root, &focus, &x, &y, &windowX, &windowY, &mask);
	}
	if (focus == None || focus == DefaultRootWindow(display)) return 0;
	return (intptr_t)TopLevel(focus);
}

int GetWindowRect(intptr_t window, int32_t *rect)
{
	XWindowAttributes a;
	Window child;
	int x, y;
	if (!window || !Open() || !XGetWindowAttributes(display, (Window)window, &a)) return 0;
	XTranslateCoordinates(display, (Window)window, a.root, 0, 0, &x, &y, &child);
	rect[0] = x; rect[1] = y; rect[2] = x + a.width; rect[3] = y + a.height;
	return 1;
}

/* Only GW_HWNDNEXT: the top-level window just below this one in the stacking order. */
intptr_t GetWindow(intptr_t window, unsigned command)
{
	Window root, parent, *children = NULL, below = 0, top = TopLevel((Window)window);
	unsigned int count;
	if (command != 2 || !XQueryTree(display, DefaultRootWindow(display), &root, &parent, &children, &count)) return 0;
	for (unsigned int i = 1; i < count; i++) if (children[i] == top) below = children[i - 1];
	if (children) XFree(children);
	return (intptr_t)below;
}

int IsWindowVisible(intptr_t window)
{
	XWindowAttributes a;
	return window && Open() && XGetWindowAttributes(display, (Window)window, &a) && a.map_state == IsViewable;
}

/* Every window shares one keyboard layout on the X server, so one thread stands for all. */
uint32_t GetWindowThreadProcessId(intptr_t window, uint32_t *process) { (void)window; if (process) *process = 0; return 1; }

int AllowSetForegroundWindow(int process) { (void)process; return 1; }

int ReleaseDC(intptr_t window, intptr_t dc) { (void)window; if (dc && dc != -1) free((void *)dc); return 1; }

typedef int (*FromScan0)(int width, int height, int stride, int format, void *scan0, void **bitmap);
typedef int (*DrawRect)(void *graphics, void *image, int x, int y, int width, int height);
typedef int (*Dispose)(void *image);
typedef int (*Dc)(void *graphics, void **dc);

int BitBlt(void *dest, int x, int y, int width, int height, intptr_t source, int sourceX, int sourceY, int operation)
{
	(void)operation;
	void *gdiplus = dlopen("libgdiplus.so.0", RTLD_LAZY | RTLD_NOLOAD);
	if (source != -1 || !gdiplus || !Open()) return 0;
	XImage *image = XGetImage(display, DefaultRootWindow(display), sourceX, sourceY, width, height, AllPlanes, ZPixmap);
	if (!image) return 0;
	void *bitmap = NULL;
	int ok = image->bits_per_pixel == 32
		&& ((FromScan0)dlsym(gdiplus, "GdipCreateBitmapFromScan0"))(width, height, image->bytes_per_line, 0x22009, image->data, &bitmap) == 0;
	if (ok) {
		/* The graphics is busy while its DC is out; it is lent back for the copy and taken again. */
		void *dc = NULL;
		((Dc)dlsym(gdiplus, "GdipReleaseDC"))(dest, dest);
		ok = ((DrawRect)dlsym(gdiplus, "GdipDrawImageRectI"))(dest, bitmap, x, y, width, height) == 0;
		((Dc)dlsym(gdiplus, "GdipGetDC"))(dest, &dc);
		((Dispose)dlsym(gdiplus, "GdipDisposeImage"))(bitmap);
	}
	XDestroyImage(image);
	return ok;
}
