/* Stand-in for the user32.dll functions that NativeHelpers (AlveVik/src/NativeHelpers.cs)
   declares. Under Mono, WinForms windows are X11 windows and a Control.Handle is the X11 window
   id, so there are no Win32 windows to move, re-parent, enumerate or post to. Each function
   answers plainly so the code goes on:
   - RegisterHotKey, MoveWindow, AppendMenuW, PostMessageW: success (1), nothing happens;
     no WM_HOTKEY or WM_ARCADESCHEME ever arrives from here.
   - ShowWindow: 0; SetParent, GetSystemMenu: NULL; GetWindowLongW, SetWindowLongW, SendMessageW: 0.
   - SetForegroundWindow: 1, and the window is kept; GetForegroundWindow answers the window last
     brought to the foreground that way (NULL before), so the fullscreen game keeps the focus.
   - EnumWindows, EnumChildWindows: 1 with no window enumerated (the callback is never called).
   - GetWindowRect: the real screen rectangle when the handle is an X11 window on $DISPLAY
     (the handle of a Mono control), read through libX11 loaded at run time; otherwise 0 and an
     empty rectangle. */
#include <dlfcn.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef int (*WNDENUMPROC)(void *hwnd, intptr_t lparam);

int RegisterHotKey(void *hwnd, int id, unsigned modifiers, unsigned vk) { return 1; }
int ShowWindow(void *hwnd, int cmd_show) { return 0; }
int GetWindowLongW(void *hwnd, int index) { return 0; }
int SetWindowLongW(void *hwnd, int index, int value) { return 0; }
void *SetParent(void *child, void *new_parent) { return NULL; }
int MoveWindow(void *hwnd, int x, int y, int width, int height, int repaint) { return 1; }
int EnumChildWindows(void *parent, WNDENUMPROC proc, intptr_t lparam) { return 1; }
int EnumWindows(WNDENUMPROC proc, intptr_t lparam) { return 1; }
static void *volatile foreground;
void *GetForegroundWindow(void) { return foreground; }
int SetForegroundWindow(void *hwnd) { foreground = hwnd; return 1; }
void *GetSystemMenu(void *hwnd, int revert) { return NULL; }
int AppendMenuW(void *menu, unsigned flags, uintptr_t id, const uint16_t *text) { return 1; }
int PostMessageW(void *hwnd, unsigned msg, uintptr_t wparam, intptr_t lparam) { return 1; }
intptr_t SendMessageW(void *hwnd, unsigned msg, uintptr_t wparam, intptr_t lparam) { return 0; }

/* The few libX11 entry points GetWindowRect needs, declared with plain C types. */
typedef void *(*XOpenDisplay_t)(const char *);
typedef int (*XErrorHandler_t)(void *, void *);
typedef XErrorHandler_t (*XSetErrorHandler_t)(XErrorHandler_t);
typedef int (*XGetGeometry_t)(void *, unsigned long, unsigned long *, int *, int *, unsigned *,
                              unsigned *, unsigned *, unsigned *);
typedef int (*XTranslateCoordinates_t)(void *, unsigned long, unsigned long, int, int, int *,
                                       int *, unsigned long *);
typedef int (*XSync_t)(void *, int);

static int x_error;
static int ignore_x_error(void *display, void *event) { x_error = 1; return 0; }

int GetWindowRect(void *hwnd, RECT *rect)
{
    static void *x11, *display;
    static XSetErrorHandler_t set_handler;
    static XGetGeometry_t get_geometry;
    static XTranslateCoordinates_t translate;
    static XSync_t sync;

    memset(rect, 0, sizeof *rect);
    if (!hwnd || !getenv("DISPLAY")) return 0;
    if (!x11) {
        x11 = dlopen("libX11.so.6", RTLD_NOW | RTLD_LOCAL);
        if (!x11) return 0;
        set_handler = (XSetErrorHandler_t)dlsym(x11, "XSetErrorHandler");
        get_geometry = (XGetGeometry_t)dlsym(x11, "XGetGeometry");
        translate = (XTranslateCoordinates_t)dlsym(x11, "XTranslateCoordinates");
        sync = (XSync_t)dlsym(x11, "XSync");
        XOpenDisplay_t open_display = (XOpenDisplay_t)dlsym(x11, "XOpenDisplay");
        if (open_display && set_handler && get_geometry && translate && sync)
            display = open_display(NULL);
    }
    if (!display) return 0;

    unsigned long window = (unsigned long)(uintptr_t)hwnd, root, child;
    int x, y, screen_x, screen_y, ok;
    unsigned width, height, border, depth;

    /* A handle that is not an X11 window raises an X error; catch it instead of exiting. */
    x_error = 0;
    XErrorHandler_t previous = set_handler(ignore_x_error);
    ok = get_geometry(display, window, &root, &x, &y, &width, &height, &border, &depth) &&
         translate(display, window, root, 0, 0, &screen_x, &screen_y, &child);
    sync(display, 0);
    set_handler(previous);
    if (!ok || x_error) return 0;

    rect->left = screen_x;
    rect->top = screen_y;
    rect->right = screen_x + (int)width;
    rect->bottom = screen_y + (int)height;
    return 1;
}
