/*
 * Stand-in for user32.dll under Mono: DPI awareness and the foreground window. The X server
 * has no per-process DPI mode and no foreground rule to satisfy, so these only succeed; also
 * kernel32 GetModuleHandle.
 */
#include <stdint.h>

int SetProcessDpiAwarenessContext(intptr_t value) { (void)value; return 1; }
int SetProcessDPIAware(void) { return 1; }
int SetForegroundWindow(intptr_t window) { (void)window; return 1; }

/* kernel32: the module handle only has to be non-zero for SetWindowsHookEx. */
intptr_t GetModuleHandle(const void *name) { (void)name; return 1; }
