/*
 * Stand-in for the keyboard side of user32.dll on the X server: low-level keyboard and mouse hooks
 * (a thread that records the server's key, button and motion events with XRecord and calls the
 * hook procedures with real KBDLLHOOKSTRUCT/MSLLHOOKSTRUCT data), GetAsyncKeyState (XQueryKeymap),
 * the keyboard layouts (the XKB groups: an HKL per group from the layout names of the keymap,
 * switched with XkbLockGroup), ToUnicodeEx (the keysym of a key in a group) and SendInput (XTest).
 * X cannot withhold an event from the other clients, so a key-down that a hook swallows and that
 * typed a character (neither Ctrl nor Alt held) is taken back with a BackSpace. Virtual-key codes follow the keys' places on
 * the first (Latin) group, as Windows does for the US layout.
 */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <pthread.h>
#include <X11/Xlib.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/extensions/record.h>
#include <X11/extensions/XTest.h>

typedef intptr_t (*HookProc)(int code, intptr_t wParam, void *lParam);
typedef struct { uint32_t vkCode, scanCode, flags, time; uintptr_t extra; } KeyHook;
typedef struct { int32_t x, y; uint32_t data, flags, time; uintptr_t extra; } MouseHook;

static Display *display;
static HookProc keyboard, mouse;
static unsigned char vkOf[256];
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int injected;	/* events that SendInput sent and the recorder has not seen yet */

static const struct { KeySym sym; unsigned char vk; } named[] = {
	{ XK_BackSpace, 0x08 }, { XK_Tab, 0x09 }, { XK_Return, 0x0D }, { XK_KP_Enter, 0x0D }, { XK_Pause, 0x13 },
	{ XK_Caps_Lock, 0x14 }, { XK_Escape, 0x1B }, { XK_space, 0x20 }, { XK_Prior, 0x21 }, { XK_Next, 0x22 },
	{ XK_End, 0x23 }, { XK_Home, 0x24 }, { XK_Left, 0x25 }, { XK_Up, 0x26 }, { XK_Right, 0x27 }, { XK_Down, 0x28 },
	{ XK_Print, 0x2C }, { XK_Insert, 0x2D }, { XK_Delete, 0x2E }, { XK_Super_L, 0x5B }, { XK_Super_R, 0x5C },
	{ XK_Menu, 0x5D }, { XK_KP_Multiply, 0x6A }, { XK_KP_Add, 0x6B }, { XK_KP_Subtract, 0x6D },
	{ XK_KP_Decimal, 0x6E }, { XK_KP_Divide, 0x6F }, { XK_Num_Lock, 0x90 }, { XK_Scroll_Lock, 0x91 },
	{ XK_Shift_L, 0xA0 }, { XK_Shift_R, 0xA1 }, { XK_Control_L, 0xA2 }, { XK_Control_R, 0xA3 },
	{ XK_Alt_L, 0xA4 }, { XK_Alt_R, 0xA5 }, { XK_ISO_Level3_Shift, 0xA5 }, { XK_semicolon, 0xBA },
	{ XK_equal, 0xBB }, { XK_comma, 0xBC }, { XK_minus, 0xBD }, { XK_period, 0xBE }, { XK_slash, 0xBF },
	{ XK_grave, 0xC0 }, { XK_bracketleft, 0xDB }, { XK_backslash, 0xDC }, { XK_bracketright, 0xDD },
	{ XK_apostrophe, 0xDE },
};

/* Cyrillic keysyms 0x6c0-0x6df hold the small letters in this order; 0x6e0-0x6ff the capitals. */
static const char cyrillic[] = "юабцдефгхийклмнопярстужвьызшэщчъ";

static uint32_t Unicode(KeySym sym)
{
	if ((sym >= 0x20 && sym <= 0x7E) || (sym >= 0xA0 && sym <= 0xFF)) return (uint32_t)sym;
	if ((sym & 0xFF000000) == 0x01000000) return (uint32_t)(sym & 0xFFFFFF);
	if (sym == 0x6A3) return 0x451;
	if (sym == 0x6B3) return 0x401;
	if (sym >= 0x6C0 && sym <= 0x6FF) {
		const unsigned char *p = (const unsigned char *)cyrillic + 2 * (sym & 0x1F);
		uint32_t small = ((p[0] & 0x1F) << 6) | (p[1] & 0x3F);
		return sym >= 0x6E0 ? small - 0x20 : small;
	}
	return 0;
}

static Display *Open(void)
{
	if (display) return display;
	XInitThreads();
	display = XOpenDisplay(NULL);
	if (!display) return NULL;
	int min, max, per;
	XDisplayKeycodes(display, &min, &max);
	KeySym *map = XGetKeyboardMapping(display, min, max - min + 1, &per);
	for (int code = min; code <= max; code++) {
		KeySym sym = map[(code - min) * per], shifted = per > 1 ? map[(code - min) * per + 1] : 0;
		unsigned char vk = 0;
		if (sym >= XK_a && sym <= XK_z) vk = 'A' + (sym - XK_a);
		else if (sym >= XK_0 && sym <= XK_9) vk = '0' + (sym - XK_0);
		else if (sym >= XK_F1 && sym <= XK_F12) vk = 0x70 + (sym - XK_F1);
		else if (shifted >= XK_KP_0 && shifted <= XK_KP_9) vk = 0x60 + (shifted - XK_KP_0);
		else for (size_t i = 0; i < sizeof named / sizeof named[0]; i++) if (named[i].sym == sym) { vk = named[i].vk; break; }
		if (!vkOf[code]) vkOf[code] = vk;
	}
	XFree(map);
	return display;
}

static int CodeOf(unsigned vk)
{
	for (int code = 8; code < 256; code++) if (vkOf[code] == vk) return code;
	return 0;
}

static int Group(void)
{
	XkbStateRec state;
	return XkbGetState(Open(), XkbUseCoreKbd, &state) == Success ? state.group : 0;
}

/* A key's symbol in a group, as XKB gives it: a key with fewer groups (space has one) wraps to its
 * first, and a level the key lacks falls back to the first. */
static KeySym Sym(int code, int group, int level)
{
	KeySym sym = XkbKeycodeToKeysym(display, code, group, level);
	if (sym == NoSymbol) sym = XkbKeycodeToKeysym(display, code, 0, level);
	if (sym == NoSymbol && level) sym = Sym(code, group, 0);
	return sym;
}

static void Key(int code, int down)
{
	injected++;
	XTestFakeKeyEvent(display, code, down, CurrentTime);
}

/* One recorded event: a key goes to the keyboard hook, a button or a move to the mouse hook. */
static void Recorded(XPointer closure, XRecordInterceptData *data)
{
	(void)closure;
	if (data->category == XRecordFromServer && data->data_len >= 8) {
		unsigned char *e = data->data;
		int type = e[0] & 0x7F, detail = e[1];
		uint32_t time; int16_t x, y; uint16_t state;
		memcpy(&time, e + 4, 4); memcpy(&x, e + 20, 2); memcpy(&y, e + 22, 2); memcpy(&state, e + 28, 2);
		pthread_mutex_lock(&lock);
		if ((type == KeyPress || type == KeyRelease) && keyboard) {
			int alt = (state & Mod1Mask) || vkOf[detail] == 0xA4;
			KeyHook k = { vkOf[detail], (uint32_t)detail - 8, (injected > 0 ? 0x10 : 0) | (type == KeyRelease ? 0x80 : 0) | (alt ? 0x20 : 0), time, 0 };
			int message = (type == KeyPress ? 0x100 : 0x101) + (alt && !(state & ControlMask) ? 4 : 0);
			if (keyboard(0, message, &k) && type == KeyPress) {
				KeySym sym = Sym(detail, Group(), (state & ShiftMask) ? 1 : 0);
				if (!(state & (ControlMask | Mod1Mask)) && (Unicode(sym) || sym == XK_Return || sym == XK_Tab)) {
					int back = CodeOf(0x08);
					Key(back, 1); Key(back, 0);
					XFlush(display);
				}
			}
		} else if ((type == ButtonPress || type == ButtonRelease || type == MotionNotify) && mouse) {
			static const int down[] = { 0, 0x201, 0x207, 0x204, 0x20A, 0x20A }, up[] = { 0, 0x202, 0x208, 0x205, 0, 0 };
			int message = type == MotionNotify ? 0x200 : (detail <= 5 ? (type == ButtonPress ? down : up)[detail] : 0);
			MouseHook m = { x, y, detail == 4 ? 120u << 16 : (detail == 5 ? (uint32_t)-120 << 16 : 0), 0, time, 0 };
			if (message) mouse(0, message, &m);
		}
		if (type >= KeyPress && type <= MotionNotify && injected > 0 && type != MotionNotify) injected--;
		pthread_mutex_unlock(&lock);
	}
	XRecordFreeData(data);
}

/* The recording runs while a hook is set: removing the last one disables the context, which ends the
 * thread (so that no thread of the process stays blocked in the X server). */
static Display *control;
static XRecordContext context;
static pthread_t recorder;
static int recording;

static void *Record(void *argument)
{
	(void)argument;
	Display *data = XOpenDisplay(NULL);
	if (data) XRecordEnableContext(data, context, Recorded, NULL);
	if (data) XCloseDisplay(data);
	return NULL;
}

intptr_t SetWindowsHookEx(int id, HookProc proc, intptr_t module, uint32_t thread)
{
	(void)module; (void)thread;
	if (!Open() || (id != 13 && id != 14)) return 0;
	pthread_mutex_lock(&lock);
	if (id == 13) keyboard = proc; else mouse = proc;
	if (!control && (control = XOpenDisplay(NULL))) {
		XRecordClientSpec clients = XRecordAllClients;
		XRecordRange *range = XRecordAllocRange();
		range->device_events.first = KeyPress;
		range->device_events.last = MotionNotify;
		context = XRecordCreateContext(control, 0, &clients, 1, &range, 1);
		XFree(range);
		XSync(control, False);
	}
	if (control && !recording) recording = !pthread_create(&recorder, NULL, Record, NULL);
	pthread_mutex_unlock(&lock);
	return id;
}

int UnhookWindowsHookEx(intptr_t hook)
{
	pthread_mutex_lock(&lock);
	if (hook == 13) keyboard = NULL;
	if (hook == 14) mouse = NULL;
	int stop = recording && !keyboard && !mouse;
	if (stop) {
		XRecordDisableContext(control, context);
		XSync(control, False);
		recording = 0;
	}
	pthread_mutex_unlock(&lock);
	if (stop) pthread_join(recorder, NULL);
	return hook == 13 || hook == 14;
}

intptr_t CallNextHookEx(intptr_t hook, int code, intptr_t wParam, intptr_t lParam) { (void)hook; (void)code; (void)wParam; (void)lParam; return 0; }

short GetAsyncKeyState(int vk)
{
	char keys[32];
	if (!Open()) return 0;
	XQueryKeymap(display, keys);
	for (int code = 8; code < 256; code++) {
		int v = vkOf[code];
		/* Shift, Ctrl and Alt answer for their left and right keys. */
		if (v == vk || (vk >= 0x10 && vk <= 0x12 && v >= 0xA0 && v <= 0xA5 && (v - 0xA0) / 2 == vk - 0x10))
			if (keys[code / 8] & (1 << (code % 8))) return (short)0x8000;
	}
	return 0;
}

/* The language of each XKB group, from the layout names in the keymap's symbols ("pc+us+ru:2+br:3"). */
static int Layouts(uint16_t *languages, int size)
{
	static const struct { const char *name; uint16_t language; } known[] = {
		{ "us", 0x0409 }, { "gb", 0x0809 }, { "ru", 0x0419 }, { "br", 0x0416 }, { "pt", 0x0816 },
		{ "de", 0x0407 }, { "fr", 0x040C }, { "es", 0x0C0A }, { "ua", 0x0422 },
	};
	int count = 0;
	XkbDescPtr keymap = XkbAllocKeyboard();
	if (!keymap || !Open() || XkbGetNames(display, XkbSymbolsNameMask, keymap) != Success) return 0;
	char *symbols = XGetAtomName(display, keymap->names->symbols);
	for (char *part = strtok(symbols, "+"); part && count < size; part = strtok(NULL, "+")) {
		char *colon = strchr(part, ':');
		int group = colon ? atoi(colon + 1) - 1 : 0;
		for (size_t i = 0; i < sizeof known / sizeof known[0]; i++)
			if (!strncmp(part, known[i].name, 2) && strchr(":(", part[2] ? part[2] : ':') && group >= 0 && group < size) {
				languages[group] = known[i].language;
				if (group + 1 > count) count = group + 1;
			}
	}
	XFree(symbols);
	XkbFreeKeyboard(keymap, 0, True);
	return count;
}

static intptr_t Hkl(uint16_t language) { return ((intptr_t)language << 16) | language; }

static int GroupOf(intptr_t hkl)
{
	uint16_t languages[4] = { 0 };
	int count = Layouts(languages, 4);
	for (int g = 0; g < count; g++) if (Hkl(languages[g]) == hkl) return g;
	return -1;
}

int GetKeyboardLayoutList(int size, intptr_t *list)
{
	uint16_t languages[4] = { 0 };
	int count = Layouts(languages, 4);
	if (size == 0) return count;
	for (int g = 0; g < count && g < size; g++) list[g] = Hkl(languages[g]);
	return count < size ? count : size;
}

intptr_t GetKeyboardLayout(uint32_t thread)
{
	uint16_t languages[4] = { 0 };
	(void)thread;
	int count = Layouts(languages, 4), group = Group();
	return group < count ? Hkl(languages[group]) : 0;
}

/* Only WM_INPUTLANGCHANGEREQUEST is understood: it switches the keyboard to the layout's group. */
int PostMessage(intptr_t window, int message, intptr_t wParam, intptr_t lParam)
{
	(void)window; (void)wParam;
	int group = message == 0x50 ? GroupOf(lParam) : -1;
	if (group < 0) return 0;
	XkbLockGroup(display, XkbUseCoreKbd, group);
	XSync(display, False);
	return 1;
}

int ToUnicodeEx(unsigned vk, unsigned scan, const unsigned char *state, uint16_t *text, int size, unsigned flags, intptr_t hkl)
{
	(void)scan; (void)flags;
	int group = GroupOf(hkl), code = CodeOf(vk);
	if (group < 0 || !code || size < 1) return 0;
	KeySym sym = Sym(code, group, (state[0x10] & 0x80) ? 1 : 0);
	uint32_t c = sym == XK_Return || sym == XK_KP_Enter ? '\r' : sym == XK_Tab ? '\t' : Unicode(sym);
	if (!c || c > 0xFFFF) return 0;
	text[0] = (uint16_t)c;
	return 1;
}

/* A KEYEVENTF_UNICODE character is typed with the key that has it, in the group in force if it can be. */
static void Type(uint16_t c, int down)
{
	static int code, level, group, before;
	if (down) {
		int min, max, current = Group();
		XDisplayKeycodes(display, &min, &max);
		code = 0;
		for (int pass = 0; pass < 2 && !code; pass++)
			for (int g = 0; g < 4 && !code; g++) {
				if ((g == current) != (pass == 0)) continue;
				for (int k = min; k <= max && !code; k++)
					for (int l = 0; l < 2 && !code; l++)
						if (Unicode(XkbKeycodeToKeysym(display, k, g, l)) == c) { code = k; level = l; group = g; }
			}
		if (!code) return;
		before = current;
		if (group != before) XkbLockGroup(display, XkbUseCoreKbd, group);
		if (level) Key(CodeOf(0xA0), 1);
		Key(code, 1);
	} else if (code) {
		Key(code, 0);
		if (level) Key(CodeOf(0xA0), 0);
		if (group != before) XkbLockGroup(display, XkbUseCoreKbd, before);
		code = 0;
	}
}

unsigned SendInput(unsigned count, const unsigned char *inputs, int size)
{
	if (!Open()) return 0;
	pthread_mutex_lock(&lock);
	for (unsigned i = 0; i < count; i++) {
		const unsigned char *input = inputs + (size_t)i * size;
		uint16_t vk, scan; uint32_t flags;
		memcpy(&vk, input + 8, 2); memcpy(&scan, input + 10, 2); memcpy(&flags, input + 12, 4);
		if (*(const int32_t *)input != 1) continue;
		int code = CodeOf(vk);
		if (flags & 4) Type(scan, !(flags & 2));
		else if (code) {
			/* A key that is still held is let go first: X drops the press of a key that is down. */
			char keys[32];
			XQueryKeymap(display, keys);
			if (!(flags & 2) && (keys[code / 8] & (1 << (code % 8)))) Key(code, 0);
			Key(code, !(flags & 2));
		}
	}
	XSync(display, False);
	pthread_mutex_unlock(&lock);
	return count;
}
