/*
 * Stand-in for the WGL side of opengl32.dll and for GetDC, ChoosePixelFormat, SetPixelFormat and
 * SwapBuffers (GetDC(0) stands for the screen): a small layer over GLX on the control's X window (under Mono a control's Handle is
 * its X window, whose first child is the client area that shows). The gl* calls themselves are
 * Mesa's libGL, found through this library's dependencies.
 */
#include <stdint.h>
#include <stdlib.h>
#include <X11/Xlib.h>
#include <GL/glx.h>

typedef struct { Window window; GLXFBConfig config; } Dc;

static Display *display;

static Display *Open(void)
{
	if (!display) { XInitThreads(); display = XOpenDisplay(NULL); }
	return display;
}

/* The window that shows on screen: Mono draws a control into the child it keeps for the client area. */
static Window Client(Window window)
{
	Window root, parent, *children = NULL, found = window;
	unsigned int count = 0;
	if (XQueryTree(Open(), window, &root, &parent, &children, &count) && count > 0) found = children[0];
	if (children) XFree(children);
	return found;
}

/* GetDC(0) is the screen, which BitBlt in screen.c copies from. */
intptr_t GetDC(intptr_t window)
{
	if (!Open()) return 0;
	if (!window) return -1;
	Dc *dc = calloc(1, sizeof(Dc));
	dc->window = Client((Window)window);
	return (intptr_t)dc;
}

/* The format has to be the window's own visual with a back and a depth buffer. */
int ChoosePixelFormat(intptr_t hdc, void *format)
{
	(void)format;
	Dc *dc = (Dc *)hdc;
	XWindowAttributes attributes;
	if (!dc || !XGetWindowAttributes(display, dc->window, &attributes)) return 0;
	int count = 0, best = -1, bestDepth = -1;
	GLXFBConfig *configs = glXGetFBConfigs(display, DefaultScreen(display), &count);
	for (int i = 0; i < count; i++) {
		int visual = 0, doubled = 0, depth = 0, render = 0;
		glXGetFBConfigAttrib(display, configs[i], GLX_VISUAL_ID, &visual);
		glXGetFBConfigAttrib(display, configs[i], GLX_DOUBLEBUFFER, &doubled);
		glXGetFBConfigAttrib(display, configs[i], GLX_DEPTH_SIZE, &depth);
		glXGetFBConfigAttrib(display, configs[i], GLX_RENDER_TYPE, &render);
		if ((VisualID)visual != XVisualIDFromVisual(attributes.visual) || !doubled || !(render & GLX_RGBA_BIT)) continue;
		if (depth > bestDepth) { best = i; bestDepth = depth; }
	}
	if (best >= 0) dc->config = configs[best];
	if (configs) XFree(configs);
	return best + 1;
}

int SetPixelFormat(intptr_t hdc, int number, void *format) { (void)hdc; (void)format; return number > 0; }

intptr_t wglCreateContext(intptr_t hdc)
{
	Dc *dc = (Dc *)hdc;
	if (!dc || !dc->config) return 0;
	return (intptr_t)glXCreateNewContext(display, dc->config, GLX_RGBA_TYPE, NULL, True);
}

int wglMakeCurrent(intptr_t hdc, intptr_t context)
{
	Dc *dc = (Dc *)hdc;
	if (!display) return 0;
	if (!context || !dc) return glXMakeContextCurrent(display, None, None, NULL);
	return glXMakeContextCurrent(display, dc->window, dc->window, (GLXContext)context);
}

int wglDeleteContext(intptr_t context)
{
	if (!display || !context) return 0;
	glXDestroyContext(display, (GLXContext)context);
	return 1;
}

int SwapBuffers(intptr_t hdc)
{
	Dc *dc = (Dc *)hdc;
	if (!dc) return 0;
	glXSwapBuffers(display, dc->window);
	XFlush(display);
	return 1;
}
