/*
 * Host stand-in: the Windows user32.dll, kernel32.dll and dwmapi.dll functions that robo calls,
 * working on the X display named by DISPLAY (Xvfb here) through Xlib and XTest. It is not a
 * window system: a window handle (HWND) is the X id of a top-level window (a child of the
 * root), and only what robo calls is here. Mono's dllmap entries in src/App.config route the
 * three DLL names to this library, which the build puts beside robo.exe as libwin32.so.
 */
#define _GNU_SOURCE
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/XKBlib.h>
#include <X11/keysym.h>
#include <X11/XF86keysym.h>
#include <X11/extensions/XTest.h>
#include <iconv.h>
#include <stdint.h>
#include <string.h>
#include <sys/syscall.h>
#include <unistd.h>

typedef int BOOL;
typedef intptr_t HWND;
typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct {
    uint32_t type;
    union {
        struct { uint16_t wVk, wScan; uint32_t dwFlags, time; uintptr_t extra; } ki;
        struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; uintptr_t extra; } mi;
    } u;
} INPUT;

#define INPUT_MOUSE 0
#define INPUT_KEYBOARD 1
#define KEYEVENTF_KEYUP 0x2
#define KEYEVENTF_UNICODE 0x4
#define MOUSEEVENTF_MOVE 0x1
#define MOUSEEVENTF_ABSOLUTE 0x8000
#define SWP_SHOWWINDOW 0x40
#define SW_MINIMIZE 6
#define SW_RESTORE 9
#define DWMWA_EXTENDED_FRAME_BOUNDS 9
#define E_INVALIDARG ((int)0x80070057)
#define ICONIC_STATE 3

static Display *dpy;
static int x_error;

static int on_error(Display *d, XErrorEvent *e) { (void)d; (void)e; x_error = 1; return 0; }

static Display *display(void)
{
    if (!dpy && (dpy = XOpenDisplay(NULL)))
        XSetErrorHandler(on_error);
    return dpy;
}

static Window root(void) { return DefaultRootWindow(dpy); }

/* The window's attributes; false when there is no display or no such window. */
static BOOL attributes(HWND hwnd, XWindowAttributes *a)
{
    if (!display() || !hwnd) return 0;
    x_error = 0;
    return XGetWindowAttributes(dpy, (Window)hwnd, a) && !x_error;
}

/* Outer rectangle (border included) of a top-level window, in root coordinates. */
static BOOL window_rect(HWND hwnd, RECT *r)
{
    XWindowAttributes a;
    if (!attributes(hwnd, &a)) return 0;
    r->left = a.x;
    r->top = a.y;
    r->right = a.x + a.width + 2 * a.border_width;
    r->bottom = a.y + a.height + 2 * a.border_width;
    return 1;
}

static long wm_state(HWND hwnd)
{
    Atom type, prop = XInternAtom(dpy, "WM_STATE", False);
    int format;
    unsigned long n, left;
    unsigned char *data = NULL;
    long state = 0;
    x_error = 0;
    if (XGetWindowProperty(dpy, (Window)hwnd, prop, 0, 2, False, prop, &type, &format, &n, &left, &data) == Success
        && !x_error && data && n > 0 && format == 32)
        state = ((long *)data)[0];
    if (data) XFree(data);
    return state;
}

static void set_wm_state(HWND hwnd, long state)
{
    Atom prop = XInternAtom(dpy, "WM_STATE", False);
    long data[2] = { state, None };
    XChangeProperty(dpy, (Window)hwnd, prop, prop, 32, PropModeReplace, (unsigned char *)data, 2);
}

BOOL SetProcessDpiAwarenessContext(intptr_t value) { (void)value; return 1; }

uint32_t GetCurrentThreadId(void) { return (uint32_t)syscall(SYS_gettid); }

BOOL AttachThreadInput(uint32_t attach, uint32_t attachTo, BOOL fAttach)
{
    (void)attach; (void)attachTo; (void)fAttach;
    return 1;
}

HWND GetForegroundWindow(void)
{
    Window focus, parent, rootw, *children;
    unsigned int n;
    int revert;
    if (!display()) return 0;
    XGetInputFocus(dpy, &focus, &revert);
    if (focus == None || focus == PointerRoot || focus == root()) return 0;
    /* Climb to the ancestor whose parent is the root. */
    for (;;) {
        x_error = 0;
        if (!XQueryTree(dpy, focus, &rootw, &parent, &children, &n) || x_error) return 0;
        if (children) XFree(children);
        if (parent == rootw) return (HWND)focus;
        focus = parent;
    }
}

BOOL SetForegroundWindow(HWND hwnd)
{
    if (!display() || !hwnd) return 0;
    x_error = 0;
    XRaiseWindow(dpy, (Window)hwnd);
    XSetInputFocus(dpy, (Window)hwnd, RevertToParent, CurrentTime);
    XSync(dpy, False);
    return !x_error;
}

BOOL BringWindowToTop(HWND hwnd) { return SetForegroundWindow(hwnd); }

BOOL GetWindowRect(HWND hwnd, RECT *rect) { return window_rect(hwnd, rect); }

int DwmGetWindowAttribute(HWND hwnd, int attribute, RECT *value, int size)
{
    if (attribute != DWMWA_EXTENDED_FRAME_BOUNDS || size < (int)sizeof(RECT)) return E_INVALIDARG;
    return window_rect(hwnd, value) ? 0 : E_INVALIDARG;
}

BOOL SetWindowPos(HWND hwnd, HWND after, int x, int y, int cx, int cy, uint32_t flags)
{
    XWindowAttributes a;
    (void)after;
    if (!attributes(hwnd, &a)) return 0;
    /* cx and cy count the border, as Windows' sizes count the frame. */
    int w = cx - 2 * a.border_width, h = cy - 2 * a.border_width;
    XMoveResizeWindow(dpy, (Window)hwnd, x, y, w > 0 ? w : 1, h > 0 ? h : 1);
    if (flags & SWP_SHOWWINDOW) XMapWindow(dpy, (Window)hwnd);
    XSync(dpy, False);
    return !x_error;
}

BOOL IsIconic(HWND hwnd) { return display() && hwnd && wm_state(hwnd) == ICONIC_STATE; }

BOOL IsWindowVisible(HWND hwnd)
{
    XWindowAttributes a;
    if (!attributes(hwnd, &a)) return 0;
    /* On Windows a minimized window stays visible. */
    return a.map_state != IsUnmapped || wm_state(hwnd) == ICONIC_STATE;
}

BOOL ShowWindow(HWND hwnd, int cmd)
{
    BOOL was_visible = IsWindowVisible(hwnd);
    if (!dpy || !hwnd) return 0;
    if (cmd == SW_MINIMIZE) {
        set_wm_state(hwnd, ICONIC_STATE);
        XUnmapWindow(dpy, (Window)hwnd);
    } else if (cmd == SW_RESTORE) {
        set_wm_state(hwnd, NormalState);
        XMapRaised(dpy, (Window)hwnd);
        SetForegroundWindow(hwnd); /* SW_RESTORE also activates the window */
    }
    XSync(dpy, False);
    return was_visible;
}

/* The title as 16-bit characters, cut to count - 1 and zero-terminated; returns its length. */
int GetWindowText(HWND hwnd, uint16_t *buffer, int count)
{
    Atom type, utf8;
    int format, len = 0;
    unsigned long n, left;
    unsigned char *data = NULL;
    if (count <= 0) return 0;
    buffer[0] = 0;
    if (!display() || !hwnd) return 0;
    utf8 = XInternAtom(dpy, "UTF8_STRING", False);
    x_error = 0;
    if (XGetWindowProperty(dpy, (Window)hwnd, XInternAtom(dpy, "_NET_WM_NAME", False), 0, 1024, False,
                           utf8, &type, &format, &n, &left, &data) != Success || x_error || !data || !n) {
        if (data) XFree(data);
        data = NULL;
        x_error = 0;
        if (XGetWindowProperty(dpy, (Window)hwnd, XA_WM_NAME, 0, 1024, False, AnyPropertyType,
                               &type, &format, &n, &left, &data) != Success || x_error || !data) {
            if (data) XFree(data);
            return 0;
        }
    }
    iconv_t cd = iconv_open("UTF-16LE", type == utf8 ? "UTF-8" : "ISO-8859-1");
    if (cd != (iconv_t)-1) {
        char *in = (char *)data, *out = (char *)buffer;
        size_t inleft = n, outleft = (size_t)(count - 1) * 2;
        iconv(cd, &in, &inleft, &out, &outleft);
        iconv_close(cd);
        len = (int)((out - (char *)buffer) / 2);
    }
    buffer[len] = 0;
    XFree(data);
    return len;
}

/* The pid from _NET_WM_PID (0 when the window has none); the main thread of a Linux process has
 * the pid as its thread id, so that is returned as the thread. */
uint32_t GetWindowThreadProcessId(HWND hwnd, uint32_t *pid)
{
    Atom type;
    int format;
    unsigned long n, left;
    unsigned char *data = NULL;
    uint32_t value = 0;
    if (display() && hwnd) {
        x_error = 0;
        if (XGetWindowProperty(dpy, (Window)hwnd, XInternAtom(dpy, "_NET_WM_PID", False), 0, 1, False,
                               XA_CARDINAL, &type, &format, &n, &left, &data) == Success
            && !x_error && data && n == 1 && format == 32)
            value = (uint32_t)((unsigned long *)data)[0];
        if (data) XFree(data);
    }
    if (pid) *pid = value;
    return value;
}

/* Top-level windows, topmost first, until the callback returns false. */
BOOL EnumWindows(BOOL (*callback)(HWND, intptr_t), intptr_t lparam)
{
    Window rootw, parent, *children;
    unsigned int n;
    if (!display() || !XQueryTree(dpy, root(), &rootw, &parent, &children, &n)) return 0;
    for (unsigned int i = n; i-- > 0;)
        if (!callback((HWND)children[i], lparam)) break;
    if (children) XFree(children);
    return 1;
}

/* The virtual screen is the root window. */
int GetSystemMetrics(int index)
{
    if (!display()) return 0;
    switch (index) {
    case 78: return DisplayWidth(dpy, DefaultScreen(dpy));
    case 79: return DisplayHeight(dpy, DefaultScreen(dpy));
    default: return 0; /* 76, 77: the root's origin */
    }
}

BOOL GetCursorPos(POINT *pt)
{
    Window rootw, child;
    int wx, wy;
    unsigned int mask;
    if (!display()) return 0;
    return XQueryPointer(dpy, root(), &rootw, &child, &pt->x, &pt->y, &wx, &wy, &mask);
}

BOOL GetPhysicalCursorPos(POINT *pt) { return GetCursorPos(pt); }

static KeySym vk_keysym(uint16_t vk)
{
    if (vk >= 0x30 && vk <= 0x39) return XK_0 + (vk - 0x30);
    if (vk >= 0x41 && vk <= 0x5A) return XK_a + (vk - 0x41);
    if (vk >= 0x60 && vk <= 0x69) return XK_KP_0 + (vk - 0x60);
    if (vk >= 0x70 && vk <= 0x83) return XK_F1 + (vk - 0x70);
    switch (vk) {
    case 0x08: return XK_BackSpace;
    case 0x09: return XK_Tab;
    case 0x0C: return XK_Clear;
    case 0x0D: return XK_Return;
    case 0x10: return XK_Shift_L;
    case 0x11: return XK_Control_L;
    case 0x12: return XK_Alt_L;
    case 0x1B: return XK_Escape;
    case 0x20: return XK_space;
    case 0x21: return XK_Prior;
    case 0x22: return XK_Next;
    case 0x23: return XK_End;
    case 0x24: return XK_Home;
    case 0x25: return XK_Left;
    case 0x26: return XK_Up;
    case 0x27: return XK_Right;
    case 0x28: return XK_Down;
    case 0x2E: return XK_Delete;
    case 0x5B: return XK_Super_L;
    case 0x6A: return XK_KP_Multiply;
    case 0x6B: return XK_KP_Add;
    case 0x6D: return XK_KP_Subtract;
    case 0x6E: return XK_KP_Decimal;
    case 0x6F: return XK_KP_Divide;
    case 0xAD: return XF86XK_AudioMute;
    case 0xAE: return XF86XK_AudioLowerVolume;
    case 0xAF: return XF86XK_AudioRaiseVolume;
    case 0xBA: return XK_semicolon;
    case 0xBB: return XK_equal;
    case 0xBC: return XK_comma;
    case 0xBD: return XK_minus;
    case 0xBE: return XK_period;
    case 0xBF: return XK_slash;
    case 0xC0: return XK_grave;
    case 0xDB: return XK_bracketleft;
    case 0xDC: return XK_backslash;
    case 0xDD: return XK_bracketright;
    case 0xDE: return XK_apostrophe;
    default: return NoSymbol;
    }
}

/* The keycode that gives keysym, and whether it needs Shift; a keysym that no key holds is put
 * on a spare keycode (one with no keysyms). */
static KeyCode keycode_for(KeySym ks, int *shift)
{
    int min, max, per;
    KeyCode kc = XKeysymToKeycode(dpy, ks);
    *shift = 0;
    if (kc) {
        *shift = XkbKeycodeToKeysym(dpy, kc, 0, 0) != ks && XkbKeycodeToKeysym(dpy, kc, 0, 1) == ks;
        return kc;
    }
    XDisplayKeycodes(dpy, &min, &max);
    KeySym *map = XGetKeyboardMapping(dpy, (KeyCode)min, max - min + 1, &per);
    for (int k = max; k >= min && !kc; k--) {
        int empty = 1;
        for (int j = 0; j < per; j++) empty &= map[(k - min) * per + j] == NoSymbol;
        if (empty) kc = (KeyCode)k;
    }
    XFree(map);
    if (kc) {
        KeySym both[2] = { ks, ks };
        XChangeKeyboardMapping(dpy, kc, 2, both, 1);
        XSync(dpy, False);
    }
    return kc;
}

static void send_key(const INPUT *in)
{
    int up = (in->u.ki.dwFlags & KEYEVENTF_KEYUP) != 0, shift = 0;
    KeySym ks;
    if (in->u.ki.dwFlags & KEYEVENTF_UNICODE) {
        uint16_t c = in->u.ki.wScan;
        ks = (c >= 0x20 && c <= 0x7E) || (c >= 0xA0 && c <= 0xFF) ? (KeySym)c : 0x01000000 | c;
    } else {
        ks = vk_keysym(in->u.ki.wVk);
    }
    KeyCode kc = ks == NoSymbol ? 0 : keycode_for(ks, &shift);
    if (!kc) return;
    KeyCode shiftkc = XKeysymToKeycode(dpy, XK_Shift_L);
    if (shift && !up) XTestFakeKeyEvent(dpy, shiftkc, True, CurrentTime);
    XTestFakeKeyEvent(dpy, kc, !up, CurrentTime);
    if (shift && !up) XTestFakeKeyEvent(dpy, shiftkc, False, CurrentTime);
}

/* Keyboard events and absolute mouse moves; returns how many were sent. */
uint32_t SendInput(uint32_t count, const INPUT *inputs, int size)
{
    uint32_t sent = 0;
    if (!display() || size != (int)sizeof(INPUT)) return 0;
    for (uint32_t i = 0; i < count; i++) {
        const INPUT *in = &inputs[i];
        if (in->type == INPUT_KEYBOARD) {
            send_key(in);
        } else if (in->type == INPUT_MOUSE && (in->u.mi.dwFlags & (MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE))
                                                == (MOUSEEVENTF_MOVE | MOUSEEVENTF_ABSOLUTE)) {
            /* 0..65535 spans the virtual screen (the root); rounding to nearest reaches the pixel
             * whose normalised value robo computed. */
            long w = GetSystemMetrics(78), h = GetSystemMetrics(79);
            int x = (int)(((long)in->u.mi.dx * w + 32767) / 65535);
            int y = (int)(((long)in->u.mi.dy * h + 32767) / 65535);
            XTestFakeMotionEvent(dpy, -1, x, y, CurrentTime);
        } else {
            continue;
        }
        sent++;
    }
    XSync(dpy, False);
    return sent;
}
