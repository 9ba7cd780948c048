/*
 * Stand-in for the parts of user32.dll and kernel32.dll that the wrapper calls, for Linux.
 * Not Windows: a small library over Xlib (Xvfb here), built as libuser32.so and
 * libkernel32.so beside the exe, where Mono looks for "user32.dll" and "kernel32.dll".
 * A window handle is an X window id; any handle given is taken to its top-level window
 * (Mono's Control.Handle is a client window inside the form's top-level window).
 * One X connection, guarded by a mutex; strings are UTF-8 (Mono's default charset).
 */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/keysym.h>
#include <X11/extensions/XRes.h>
#include <X11/extensions/Xfixes.h>
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include <sys/syscall.h>

typedef int BOOL;
typedef intptr_t HWND;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef BOOL (*EnumWindowsProc)(HWND, intptr_t);

#define WS_OVERLAPPEDWINDOW 0x00CF0000L
#define WS_VISIBLE 0x10000000L
#define GWL_STYLE (-16)
#define SWP_NOSIZE 0x0001
#define SWP_NOMOVE 0x0002
#define SWP_NOZORDER 0x0004
#define SWP_SHOWWINDOW 0x0040
#define HWND_TOP 0
#define HWND_BOTTOM 1
#define HWND_TOPMOST (-1)
#define HWND_NOTTOPMOST (-2)
#define SW_HIDE 0
#define WM_CLOSE 0x0010
#define WM_KEYDOWN 0x0100
#define WM_KEYUP 0x0101

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static int (*previous_handler)(Display *, XErrorEvent *);
static int cursor_count;
static int cursor_hidden;
static intptr_t current_cursor;

/* Errors on our connection are ignored; other connections' errors go to the handler we replaced. */
static int on_error(Display *d, XErrorEvent *e)
{
    if (d == dpy || !previous_handler) return 0;
    return previous_handler(d, e);
}

/* Opens the display on first use and takes the lock; returns NULL (unlocked) without a display. */
static Display *enter(void)
{
    pthread_mutex_lock(&lock);
    if (!dpy) {
        dpy = XOpenDisplay(NULL);
        if (dpy) previous_handler = XSetErrorHandler(on_error);
    }
    if (!dpy) pthread_mutex_unlock(&lock);
    return dpy;
}

static void leave(void)
{
    XFlush(dpy);
    pthread_mutex_unlock(&lock);
}

static Window toplevel(Window w)
{
    Window root, parent, *children;
    unsigned int n;
    while (w) {
        if (!XQueryTree(dpy, w, &root, &parent, &children, &n)) return 0;
        if (children) XFree(children);
        if (parent == root || !parent) return w;
        w = parent;
    }
    return 0;
}

static int viewable(Window w)
{
    XWindowAttributes a;
    return XGetWindowAttributes(dpy, w, &a) && a.map_state == IsViewable;
}

static void copy_out(char *buf, int max, const char *s)
{
    if (!buf || max <= 0) return;
    strncpy(buf, s ? s : "", max - 1);
    buf[max - 1] = 0;
}

/* A 32-bit property of ours (style, topmost flag); returns 0 when the window has none. */
static int get_cardinal(Window w, const char *name, unsigned long *value)
{
    Atom type;
    int format;
    unsigned long n, after;
    unsigned char *data = NULL;
    int found = XGetWindowProperty(dpy, w, XInternAtom(dpy, name, False), 0, 1, False, XA_CARDINAL,
                                   &type, &format, &n, &after, &data) == Success && data && n;
    if (found) *value = *(unsigned long *)data;
    if (data) XFree(data);
    return found;
}

static void set_cardinal(Window w, const char *name, unsigned long value)
{
    XChangeProperty(dpy, w, XInternAtom(dpy, name, False), XA_CARDINAL, 32, PropModeReplace, (unsigned char *)&value, 1);
}

static char *window_name(Window w)
{
    Atom utf8 = XInternAtom(dpy, "UTF8_STRING", False), type;
    int format;
    unsigned long n, after;
    unsigned char *data = NULL;
    char *name = NULL;
    if (XGetWindowProperty(dpy, w, XInternAtom(dpy, "_NET_WM_NAME", False), 0, 1024, False, utf8,
                           &type, &format, &n, &after, &data) == Success && data && n) {
        name = strdup((char *)data);
    }
    if (data) XFree(data);
    if (!name && XFetchName(dpy, w, (char **)&data) && data) {
        name = strdup((char *)data);
        XFree(data);
    }
    return name;
}

static char *class_name(Window w)
{
    XClassHint hint = { 0 };
    char *cls = NULL;
    if (XGetClassHint(dpy, w, &hint)) {
        if (hint.res_class) cls = strdup(hint.res_class);
        if (hint.res_name) XFree(hint.res_name);
        if (hint.res_class) XFree(hint.res_class);
    }
    return cls;
}

/* Top-level windows, topmost first (XQueryTree lists them bottom to top). Caller frees. */
static Window *toplevels(unsigned int *count)
{
    Window root, parent, *children = NULL, *list;
    unsigned int n = 0, i;
    XQueryTree(dpy, DefaultRootWindow(dpy), &root, &parent, &children, &n);
    list = malloc(sizeof(Window) * (n ? n : 1));
    for (i = 0; i < n; i++) list[i] = children[n - 1 - i];
    if (children) XFree(children);
    *count = n;
    return list;
}

BOOL EnumWindows(EnumWindowsProc proc, intptr_t lparam)
{
    unsigned int n, i;
    Window *list;
    if (!enter()) return 0;
    list = toplevels(&n);
    leave();
    for (i = 0; i < n; i++)
        if (!proc((HWND)list[i], lparam)) break;
    free(list);
    return 1;
}

BOOL IsWindowVisible(HWND h)
{
    BOOL r;
    if (!h || !enter()) return 0;
    r = viewable(toplevel(h));
    leave();
    return r;
}

uint32_t GetWindowThreadProcessId(HWND h, uint32_t *pid)
{
    XResClientIdSpec spec;
    XResClientIdValue *ids = NULL;
    long n = 0, i;
    pid_t found = -1;
    if (pid) *pid = 0;
    if (!h || !enter()) return 0;
    spec.client = toplevel(h);
    spec.mask = XRES_CLIENT_ID_PID_MASK;
    if (spec.client && XResQueryClientIds(dpy, 1, &spec, &n, &ids) == Success) {
        for (i = 0; i < n && found < 0; i++) found = XResGetClientPid(&ids[i]);
        XResClientIdsDestroy(n, ids);
    }
    leave();
    if (found <= 0) return 0;
    if (pid) *pid = (uint32_t)found;
    return (uint32_t)found; /* X has no threads: the PID stands as the (non-zero) thread id */
}

/* Copies a string read from the top-level window of h (window_name or class_name) into buf. */
static int read_text(HWND h, char *buf, int max, char *(*read)(Window))
{
    char *text;
    copy_out(buf, max, "");
    if (!h || !enter()) return 0;
    text = read(toplevel(h));
    leave();
    copy_out(buf, max, text);
    free(text);
    return buf ? (int)strlen(buf) : 0;
}

int GetWindowText(HWND h, char *buf, int max) { return read_text(h, buf, max, window_name); }

BOOL SetWindowText(HWND h, const char *text)
{
    Window w;
    if (!h || !enter()) return 0;
    w = toplevel(h);
    if (w) {
        XStoreName(dpy, w, text ? text : "");
        XChangeProperty(dpy, w, XInternAtom(dpy, "_NET_WM_NAME", False), XInternAtom(dpy, "UTF8_STRING", False),
                        8, PropModeReplace, (const unsigned char *)(text ? text : ""), text ? (int)strlen(text) : 0);
    }
    leave();
    return w != 0;
}

int GetClassName(HWND h, char *buf, int max) { return read_text(h, buf, max, class_name); }

HWND FindWindow(const char *cls, const char *title)
{
    unsigned int n, i;
    Window *list, found = 0;
    if (!enter()) return 0;
    list = toplevels(&n);
    for (i = 0; i < n && !found; i++) {
        char *c = cls ? class_name(list[i]) : NULL, *t = title ? window_name(list[i]) : NULL;
        if ((!cls || (c && !strcmp(c, cls))) && (!title || (t && !strcmp(t, title)))) found = list[i];
        free(c);
        free(t);
    }
    free(list);
    leave();
    return (HWND)found;
}

BOOL GetWindowRect(HWND h, RECT *r)
{
    XWindowAttributes a;
    Window w, child;
    int x = 0, y = 0;
    BOOL ok = 0;
    if (!h || !enter()) return 0;
    w = toplevel(h);
    if (w && XGetWindowAttributes(dpy, w, &a)) {
        XTranslateCoordinates(dpy, w, DefaultRootWindow(dpy), 0, 0, &x, &y, &child);
        r->left = x;
        r->top = y;
        r->right = x + a.width;
        r->bottom = y + a.height;
        ok = 1;
    }
    leave();
    return ok;
}

/* The topmost band: windows set HWND_TOPMOST carry a property and stay above the others. */
static int topmost(Window w)
{
    unsigned long on;
    return get_cardinal(w, "_WIN32_TOPMOST", &on);
}

static void set_topmost(Window w, int on)
{
    if (on) set_cardinal(w, "_WIN32_TOPMOST", 1);
    else XDeleteProperty(dpy, w, XInternAtom(dpy, "_WIN32_TOPMOST", False));
}

/* Raises w to the top of its band: a window that is not topmost stays below the topmost ones. */
static void raise_in_band(Window w)
{
    unsigned int n, i;
    Window *list;
    XRaiseWindow(dpy, w);
    if (topmost(w)) return;
    list = toplevels(&n);
    for (i = n; i-- > 0;)
        if (list[i] != w && topmost(list[i])) XRaiseWindow(dpy, list[i]);
    free(list);
}

BOOL SetWindowPos(HWND h, HWND after, int x, int y, int cx, int cy, unsigned int flags)
{
    Window w;
    if (!h || !enter()) return 0;
    w = toplevel(h);
    if (w) {
        if (!(flags & SWP_NOMOVE) && !(flags & SWP_NOSIZE) && cx > 0 && cy > 0) XMoveResizeWindow(dpy, w, x, y, cx, cy);
        else if (!(flags & SWP_NOMOVE)) XMoveWindow(dpy, w, x, y);
        else if (!(flags & SWP_NOSIZE) && cx > 0 && cy > 0) XResizeWindow(dpy, w, cx, cy);
        if (flags & SWP_SHOWWINDOW) XMapWindow(dpy, w);
        if (!(flags & SWP_NOZORDER)) {
            if (after == HWND_TOPMOST) set_topmost(w, 1);
            if (after == HWND_TOP || after == HWND_TOPMOST) raise_in_band(w);
            else if (after == HWND_NOTTOPMOST && topmost(w)) { set_topmost(w, 0); raise_in_band(w); }
            else if (after == HWND_BOTTOM) { set_topmost(w, 0); XLowerWindow(dpy, w); }
        }
    }
    leave();
    return w != 0;
}

BOOL ShowWindow(HWND h, int cmd)
{
    Window w;
    BOOL was = 0;
    if (!h || !enter()) return 0;
    w = toplevel(h);
    if (w) {
        was = viewable(w);
        if (cmd == SW_HIDE) XUnmapWindow(dpy, w);
        else XMapWindow(dpy, w);
    }
    leave();
    return was;
}

int GetSystemMetrics(int index)
{
    int r = 0;
    if (!enter()) return 0;
    if (index == 0) r = DisplayWidth(dpy, DefaultScreen(dpy));
    else if (index == 1) r = DisplayHeight(dpy, DefaultScreen(dpy));
    leave();
    return r;
}

/* GWL_STYLE lives in a property of the window; unset reads as a decorated window. */
intptr_t GetWindowLongPtr(HWND h, int index)
{
    Window w;
    unsigned long value;
    intptr_t style = 0;
    if (!h || index != GWL_STYLE || !enter()) return 0;
    w = toplevel(h);
    if (w && get_cardinal(w, "_WIN32_STYLE", &value))
        style = (intptr_t)(uint32_t)value;
    else if (w)
        style = WS_OVERLAPPEDWINDOW | (viewable(w) ? WS_VISIBLE : 0);
    leave();
    return style;
}

intptr_t SetWindowLongPtr(HWND h, int index, intptr_t value)
{
    intptr_t previous = GetWindowLongPtr(h, index);
    Window w;
    if (!h || index != GWL_STYLE || !enter()) return 0;
    w = toplevel(h);
    if (w) set_cardinal(w, "_WIN32_STYLE", (uint32_t)value);
    leave();
    return previous;
}

static BOOL activate(HWND h)
{
    Window w;
    if (!h || !enter()) return 0;
    w = toplevel(h);
    if (w) {
        raise_in_band(w);
        /* Reverting to PointerRoot (not the root window) keeps the next focus change "nonlinear",
           the only kind that Mono takes as its form being focused. */
        if (viewable(w)) XSetInputFocus(dpy, w, RevertToPointerRoot, CurrentTime);
    }
    leave();
    return w != 0;
}

BOOL SetForegroundWindow(HWND h) { return activate(h); }
BOOL BringWindowToTop(HWND h) { return activate(h); }
HWND SetActiveWindow(HWND h) { return activate(h) ? h : 0; }
HWND SetFocus(HWND h) { return activate(h) ? h : 0; }

HWND GetForegroundWindow(void)
{
    Window focus = 0;
    int revert;
    if (!enter()) return 0;
    XGetInputFocus(dpy, &focus, &revert);
    focus = (focus == None || focus == PointerRoot) ? 0 : toplevel(focus);
    leave();
    return (HWND)focus;
}

BOOL AttachThreadInput(uint32_t from, uint32_t to, BOOL attach) { return 1; } /* one input queue on X */
BOOL SetProcessDPIAware(void) { return 1; }
BOOL SetLayeredWindowAttributes(HWND h, uint32_t key, unsigned char alpha, uint32_t flags) { return h != 0; } /* no compositor: opaque */

static BOOL send_key(Window w, int press, KeySym sym)
{
    XKeyEvent e = { 0 };
    e.type = press ? KeyPress : KeyRelease;
    e.display = dpy;
    e.window = w;
    e.root = DefaultRootWindow(dpy);
    e.time = CurrentTime;
    e.same_screen = True;
    e.keycode = XKeysymToKeycode(dpy, sym);
    return XSendEvent(dpy, w, True, press ? KeyPressMask : KeyReleaseMask, (XEvent *)&e) != 0;
}

BOOL PostMessage(HWND h, unsigned int msg, intptr_t wparam, intptr_t lparam)
{
    Window w;
    BOOL ok = 0;
    if (!h || !enter()) return 0;
    w = toplevel(h);
    if (w && msg == WM_CLOSE) {
        Atom del = XInternAtom(dpy, "WM_DELETE_WINDOW", False), *protocols = NULL;
        int n = 0, i;
        if (XGetWMProtocols(dpy, w, &protocols, &n)) {
            for (i = 0; i < n; i++) if (protocols[i] == del) ok = 1;
            XFree(protocols);
        }
        if (ok) {
            XEvent e = { 0 };
            e.xclient.type = ClientMessage;
            e.xclient.window = w;
            e.xclient.message_type = XInternAtom(dpy, "WM_PROTOCOLS", False);
            e.xclient.format = 32;
            e.xclient.data.l[0] = del;
            e.xclient.data.l[1] = CurrentTime;
            XSendEvent(dpy, w, False, NoEventMask, &e);
        }
    } else if (w && (msg == WM_KEYDOWN || msg == WM_KEYUP)) {
        KeySym sym = wparam == 0x1B ? XK_Escape : wparam == 0x0D ? XK_Return : NoSymbol;
        if (sym != NoSymbol) ok = send_key(w, msg == WM_KEYDOWN, sym);
    }
    leave();
    return ok;
}

/* The pointer is hidden (XFixes) while the display counter is below zero. */
int ShowCursor(BOOL show)
{
    int count;
    if (!enter()) return show ? ++cursor_count : --cursor_count;
    count = show ? ++cursor_count : --cursor_count;
    if (count < 0 && !cursor_hidden) { XFixesHideCursor(dpy, DefaultRootWindow(dpy)); cursor_hidden = 1; }
    else if (count >= 0 && cursor_hidden) { XFixesShowCursor(dpy, DefaultRootWindow(dpy)); cursor_hidden = 0; }
    leave();
    return count;
}

intptr_t SetCursor(intptr_t cursor)
{
    intptr_t previous = __atomic_exchange_n(&current_cursor, cursor, __ATOMIC_SEQ_CST);
    return previous;
}

BOOL DestroyIcon(intptr_t icon) { return 1; }

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }
