/*
 * Stand-in for Windows' user32.dll over X11, serving the functions FenriNix imports:
 * - windows: the X server's top-level (client) windows; HWND = X window id, visible = viewable,
 *   title = _NET_WM_NAME/WM_NAME, class = WM_CLASS, process = _NET_WM_PID, rect = geometry;
 * - monitors: the X screen's monitors (XRandR), named \\.\DISPLAY1, \\.\DISPLAY2 ... primary first;
 * - DPI awareness calls (X coordinates are physical pixels already);
 * - window classes, CreateWindowExW (a real X window), DestroyWindow and the per-thread
 *   message queue (GetMessageW, PostMessageW, DispatchMessageW, PostQuitMessage).
 * .NET outside Windows looks a DllImport up by its name as written, without adding Windows'
 * W/A suffix, so the functions are exported under the names FenriNix writes (GetWindowText is
 * GetWindowTextW, GetWindowLong is GetWindowLongW, and so on).
 */
#include "win32.h"

#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <errno.h>
#include <pthread.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <unistd.h>

#define GWL_STYLE (-16)
#define GWL_EXSTYLE (-20)
#define WS_VISIBLE 0x10000000u
#define WS_POPUP 0x80000000u
#define WS_OVERLAPPEDWINDOW 0x00CF0000u
#define WS_EX_TOOLWINDOW 0x00000080u
#define CW_USEDEFAULT ((int)0x80000000)
#define WM_DESTROY 0x0002
#define WM_NCDESTROY 0x0082
#define WM_CLOSE 0x0010
#define WM_QUIT 0x0012
#define MONITORINFOF_PRIMARY 1
#define EDD_GET_DEVICE_INTERFACE_NAME 1
#define DISPLAY_DEVICE_ATTACHED_TO_DESKTOP 1
#define DISPLAY_DEVICE_PRIMARY_DEVICE 4
#define DISPLAY_DEVICE_ACTIVE 1
#define DISPLAY_DEVICE_ATTACHED 2
#define MAX_MONITORS 16

typedef BOOL (*WNDENUMPROC)(HWND, LPARAM);
typedef BOOL (*MONITORENUMPROC)(void *, void *, RECT *, LPARAM);
typedef LRESULT (*WNDPROC)(HWND, UINT, WPARAM, LPARAM);

typedef struct {
    DWORD cbSize;
    RECT rcMonitor;
    RECT rcWork;
    DWORD dwFlags;
    WCHAR szDevice[32];
} MONITORINFOEXW;

typedef struct {
    DWORD cb;
    WCHAR DeviceName[32];
    WCHAR DeviceString[128];
    DWORD StateFlags;
    WCHAR DeviceID[128];
    WCHAR DeviceKey[128];
} DISPLAY_DEVICEW;

typedef struct {
    UINT cbSize;
    UINT style;
    WNDPROC lpfnWndProc;
    int cbClsExtra;
    int cbWndExtra;
    void *hInstance;
    void *hIcon;
    void *hCursor;
    void *hbrBackground;
    const WCHAR *lpszMenuName;
    const WCHAR *lpszClassName;
    void *hIconSm;
} WNDCLASSEXW;

typedef struct {
    HWND hwnd;
    UINT message;
    WPARAM wParam;
    LPARAM lParam;
    DWORD time;
    LONG x, y;
    DWORD lPrivate;
} MSG;

/* ------------------------------------------------------------------ helpers */

/* Copies a UTF-8 string into a UTF-16 buffer of max units (with its null); returns units copied. */
static int copy_utf8(const char *s, WCHAR *buffer, int max)
{
    if (!buffer || max <= 0) return 0;
    size_t n;
    WCHAR *w = utf8_to_utf16(s ? s : "", &n);
    int count = (int)n < max - 1 ? (int)n : max - 1;
    memcpy(buffer, w, count * sizeof(WCHAR));
    buffer[count] = 0;
    free(w);
    return count;
}

static void set_wstr(WCHAR *dst, size_t max, const char *s)
{
    copy_utf8(s, dst, (int)max);
}

static DWORD current_tid(void)
{
    return (DWORD)syscall(SYS_gettid);
}

/* ------------------------------------------------- windows created here */

typedef struct WindowClass {
    WCHAR *name;
    WNDPROC proc;
    uint16_t atom;
    struct WindowClass *next;
} WindowClass;

typedef struct Queue {
    pthread_t thread;
    MSG *items;
    int count, capacity;
    int quit, quit_code;
    pthread_cond_t cond;
    struct Queue *next;
} Queue;

typedef struct OwnWindow {
    Window xid;
    WNDPROC proc;
    DWORD style, ex_style, tid;
    char *class_name;
    Queue *queue;
    struct OwnWindow *next;
} OwnWindow;

/* Guards the classes, windows and queues below (not the X connection, which has its own lock). */
static pthread_mutex_t g_state = PTHREAD_MUTEX_INITIALIZER;
static WindowClass *g_classes;
static OwnWindow *g_windows;
static Queue *g_queues;
static uint16_t g_next_atom = 0xC000;

static OwnWindow *find_own(HWND hwnd)
{
    for (OwnWindow *w = g_windows; w; w = w->next)
        if (w->xid == (Window)(uintptr_t)hwnd) return w;
    return NULL;
}

static Queue *thread_queue(pthread_t thread)
{
    for (Queue *q = g_queues; q; q = q->next)
        if (pthread_equal(q->thread, thread)) return q;
    Queue *q = calloc(1, sizeof *q);
    q->thread = thread;
    pthread_cond_init(&q->cond, NULL);
    q->next = g_queues;
    g_queues = q;
    return q;
}

static void queue_post(Queue *q, HWND hwnd, UINT message, WPARAM wParam, LPARAM lParam)
{
    if (q->count == q->capacity) {
        q->capacity = q->capacity ? q->capacity * 2 : 16;
        q->items = realloc(q->items, q->capacity * sizeof(MSG));
    }
    MSG *m = &q->items[q->count++];
    memset(m, 0, sizeof *m);
    m->hwnd = hwnd;
    m->message = message;
    m->wParam = wParam;
    m->lParam = lParam;
    pthread_cond_signal(&q->cond);
}

API uint16_t RegisterClassExW(const WNDCLASSEXW *wc)
{
    if (!wc || wc->cbSize != sizeof(WNDCLASSEXW) || !wc->lpszClassName || (uintptr_t)wc->lpszClassName < 0x10000 ||
        !wc->lpfnWndProc) {
        errno = 87; /* ERROR_INVALID_PARAMETER */
        return 0;
    }
    pthread_mutex_lock(&g_state);
    for (WindowClass *c = g_classes; c; c = c->next)
        if (!wcasecmp16(c->name, wc->lpszClassName)) {
            pthread_mutex_unlock(&g_state);
            errno = 1410; /* ERROR_CLASS_ALREADY_EXISTS */
            return 0;
        }
    WindowClass *c = calloc(1, sizeof *c);
    size_t n = wlen(wc->lpszClassName);
    c->name = malloc((n + 1) * sizeof(WCHAR));
    memcpy(c->name, wc->lpszClassName, (n + 1) * sizeof(WCHAR));
    c->proc = wc->lpfnWndProc;
    c->atom = g_next_atom++;
    c->next = g_classes;
    g_classes = c;
    pthread_mutex_unlock(&g_state);
    return c->atom;
}

API BOOL UnregisterClassW(const WCHAR *name, void *instance)
{
    pthread_mutex_lock(&g_state);
    for (WindowClass **p = &g_classes; *p; p = &(*p)->next)
        if (name && !wcasecmp16((*p)->name, name)) {
            WindowClass *c = *p;
            *p = c->next;
            free(c->name);
            free(c);
            pthread_mutex_unlock(&g_state);
            return 1;
        }
    pthread_mutex_unlock(&g_state);
    errno = 1411; /* ERROR_CLASS_DOES_NOT_EXIST */
    return 0;
}

API HWND CreateWindowExW(DWORD ex_style, const WCHAR *class_name, const WCHAR *title, DWORD style, int x, int y,
                         int width, int height, HWND parent, void *menu, void *instance, void *param)
{
    pthread_mutex_lock(&g_state);
    WindowClass *cls = NULL;
    for (WindowClass *c = g_classes; c && class_name && (uintptr_t)class_name >= 0x10000; c = c->next)
        if (!wcasecmp16(c->name, class_name)) cls = c;
    WNDPROC proc = cls ? cls->proc : NULL;
    pthread_mutex_unlock(&g_state);
    if (!cls) {
        errno = 1407; /* ERROR_CANNOT_FIND_WND_CLASS */
        return NULL;
    }
    if (x == CW_USEDEFAULT) x = y = 0;
    if (width == CW_USEDEFAULT || width <= 0) width = 640;
    if (height == CW_USEDEFAULT || height <= 0) height = 480;

    Display *d = x_lock();
    if (!d) {
        errno = 1400; /* ERROR_INVALID_WINDOW_HANDLE: no desktop */
        return NULL;
    }
    Window root = DefaultRootWindow(d);
    XSetWindowAttributes attrs;
    memset(&attrs, 0, sizeof attrs);
    /* A popup has no frame and keeps its position, like an override-redirect X window. */
    attrs.override_redirect = (style & WS_POPUP) ? True : False;
    attrs.background_pixel = BlackPixel(d, DefaultScreen(d));
    Window xid = XCreateWindow(d, parent ? (Window)(uintptr_t)parent : root, x, y, (unsigned)width, (unsigned)height, 0,
                               CopyFromParent, InputOutput, CopyFromParent, CWOverrideRedirect | CWBackPixel, &attrs);
    char *title8 = utf16_to_utf8(title);
    char *class8 = utf16_to_utf8(class_name);
    XStoreName(d, xid, title8);
    XChangeProperty(d, xid, XInternAtom(d, "_NET_WM_NAME", False), XInternAtom(d, "UTF8_STRING", False), 8,
                    PropModeReplace, (unsigned char *)title8, (int)strlen(title8));
    XClassHint hint = { class8, class8 };
    XSetClassHint(d, xid, &hint);
    long pid = getpid();
    XChangeProperty(d, xid, XInternAtom(d, "_NET_WM_PID", False), XA_CARDINAL, 32, PropModeReplace,
                    (unsigned char *)&pid, 1);
    if (style & WS_VISIBLE) XMapRaised(d, xid);
    XSync(d, False);
    int failed = x_error() != 0;
    if (failed) XDestroyWindow(d, xid);
    XSync(d, False);
    x_unlock();
    free(title8);
    if (failed) {
        free(class8);
        errno = 1400;
        return NULL;
    }

    OwnWindow *w = calloc(1, sizeof *w);
    w->xid = xid;
    w->proc = proc;
    w->style = style;
    w->ex_style = ex_style;
    w->tid = current_tid();
    w->class_name = class8;
    pthread_mutex_lock(&g_state);
    w->queue = thread_queue(pthread_self());
    w->next = g_windows;
    g_windows = w;
    pthread_mutex_unlock(&g_state);
    return (HWND)(uintptr_t)xid;
}

API BOOL DestroyWindow(HWND hwnd)
{
    pthread_mutex_lock(&g_state);
    OwnWindow *w = find_own(hwnd);
    int own_thread = w && pthread_equal(w->queue->thread, pthread_self());
    WNDPROC proc = w ? w->proc : NULL;
    pthread_mutex_unlock(&g_state);
    if (!w) { errno = 1400; return 0; } /* ERROR_INVALID_WINDOW_HANDLE */
    if (!own_thread) { errno = 5; return 0; } /* ERROR_ACCESS_DENIED: only its thread destroys it */
    proc(hwnd, WM_DESTROY, 0, 0);
    proc(hwnd, WM_NCDESTROY, 0, 0);
    pthread_mutex_lock(&g_state);
    for (OwnWindow **p = &g_windows; *p; p = &(*p)->next)
        if (*p == w) { *p = w->next; break; }
    pthread_mutex_unlock(&g_state);
    Display *d = x_lock();
    if (d) {
        XDestroyWindow(d, w->xid);
        XSync(d, False);
        x_unlock();
    }
    free(w->class_name);
    free(w);
    return 1;
}

API LRESULT DefWindowProcW(HWND hwnd, UINT message, WPARAM wParam, LPARAM lParam)
{
    if (message == WM_CLOSE) DestroyWindow(hwnd);
    return 0;
}

API BOOL PostMessageW(HWND hwnd, UINT message, WPARAM wParam, LPARAM lParam)
{
    pthread_mutex_lock(&g_state);
    Queue *q = NULL;
    if (!hwnd) q = thread_queue(pthread_self());
    else {
        OwnWindow *w = find_own(hwnd);
        if (w) q = w->queue;
    }
    if (q) queue_post(q, hwnd, message, wParam, lParam);
    pthread_mutex_unlock(&g_state);
    if (!q) errno = 1400;
    return q != NULL;
}

API void PostQuitMessage(int code)
{
    pthread_mutex_lock(&g_state);
    Queue *q = thread_queue(pthread_self());
    q->quit = 1;
    q->quit_code = code;
    pthread_cond_signal(&q->cond);
    pthread_mutex_unlock(&g_state);
}

API BOOL GetMessageW(MSG *msg, HWND hwnd, UINT min, UINT max)
{
    if (!msg) return -1;
    pthread_mutex_lock(&g_state);
    Queue *q = thread_queue(pthread_self());
    for (;;) {
        for (int i = 0; i < q->count; i++) {
            MSG *m = &q->items[i];
            if (hwnd && m->hwnd != hwnd) continue;
            if ((min || max) && (m->message < min || m->message > max)) continue;
            *msg = *m;
            memmove(m, m + 1, (q->count - i - 1) * sizeof(MSG));
            q->count--;
            pthread_mutex_unlock(&g_state);
            return 1;
        }
        /* WM_QUIT comes once the posted messages are taken. */
        if (q->quit) {
            q->quit = 0;
            memset(msg, 0, sizeof *msg);
            msg->message = WM_QUIT;
            msg->wParam = (WPARAM)q->quit_code;
            pthread_mutex_unlock(&g_state);
            return 0;
        }
        pthread_cond_wait(&q->cond, &g_state);
    }
}

API BOOL TranslateMessage(const MSG *msg)
{
    return 0; /* no key messages to translate into characters */
}

API LRESULT DispatchMessageW(const MSG *msg)
{
    if (!msg || !msg->hwnd) return 0;
    pthread_mutex_lock(&g_state);
    OwnWindow *w = find_own(msg->hwnd);
    WNDPROC proc = w ? w->proc : NULL;
    pthread_mutex_unlock(&g_state);
    return proc ? proc(msg->hwnd, msg->message, msg->wParam, msg->lParam) : 0;
}

/* ------------------------------------------------------ top-level windows */

static int has_wm_state(Display *d, Window w)
{
    Atom actual;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    int found = XGetWindowProperty(d, w, XInternAtom(d, "WM_STATE", False), 0, 0, False, AnyPropertyType, &actual,
                                   &format, &count, &after, &data) == Success && actual != None;
    if (data) XFree(data);
    return found;
}

/* The client window inside a window manager's frame: the first descendant with WM_STATE. */
static Window find_client(Display *d, Window w, int depth)
{
    if (has_wm_state(d, w)) return w;
    if (depth > 4) return None;
    Window root, parent, *children = NULL, found = None;
    unsigned int n = 0;
    if (XQueryTree(d, w, &root, &parent, &children, &n))
        for (unsigned int i = 0; i < n && found == None; i++) found = find_client(d, children[i], depth + 1);
    if (children) XFree(children);
    return found;
}

API BOOL EnumWindows(WNDENUMPROC proc, LPARAM lParam)
{
    Display *d = x_lock();
    if (!d) return 0;
    Window root, parent, *children = NULL;
    unsigned int n = 0;
    Window *list = NULL;
    if (XQueryTree(d, DefaultRootWindow(d), &root, &parent, &children, &n) && n) {
        list = malloc(n * sizeof(Window));
        /* XQueryTree lists bottom to top; EnumWindows goes from the top of the Z order. */
        for (unsigned int i = 0; i < n; i++) {
            Window client = find_client(d, children[n - 1 - i], 0);
            list[i] = client != None ? client : children[n - 1 - i];
        }
    }
    if (children) XFree(children);
    x_unlock();
    /* The callbacks run without the lock, since they call back into this library. */
    for (unsigned int i = 0; i < n; i++)
        if (!proc((HWND)(uintptr_t)list[i], lParam)) break;
    free(list);
    return 1;
}

API BOOL IsWindowVisible(HWND hwnd)
{
    Display *d = x_lock();
    if (!d) return 0;
    XWindowAttributes a;
    int visible = XGetWindowAttributes(d, (Window)(uintptr_t)hwnd, &a) && a.map_state == IsViewable;
    x_unlock();
    return visible;
}

static char *window_title(HWND hwnd)
{
    Display *d = x_lock();
    if (!d) return NULL;
    char *title = x_window_title(d, (Window)(uintptr_t)hwnd);
    x_unlock();
    return title;
}

API int GetWindowTextLength(HWND hwnd)
{
    char *title = window_title(hwnd);
    if (!title) return 0;
    size_t n;
    free(utf8_to_utf16(title, &n));
    free(title);
    return (int)n;
}

API int GetWindowText(HWND hwnd, WCHAR *buffer, int max)
{
    char *title = window_title(hwnd);
    int n = copy_utf8(title ? title : "", buffer, max);
    free(title);
    return n;
}

API int GetClassName(HWND hwnd, WCHAR *buffer, int max)
{
    Display *d = x_lock();
    if (!d) return 0;
    XClassHint hint = { NULL, NULL };
    int n = 0;
    /* WM_CLASS holds instance and class; the class ("XTerm") is the window class. */
    if (XGetClassHint(d, (Window)(uintptr_t)hwnd, &hint)) n = copy_utf8(hint.res_class ? hint.res_class : "", buffer, max);
    else errno = 1400;
    if (hint.res_name) XFree(hint.res_name);
    if (hint.res_class) XFree(hint.res_class);
    x_unlock();
    return n;
}

static LONG window_long(HWND hwnd, int index)
{
    pthread_mutex_lock(&g_state);
    OwnWindow *w = find_own(hwnd);
    LONG own = w ? (LONG)(index == GWL_STYLE ? w->style : w->ex_style) : 0;
    pthread_mutex_unlock(&g_state);
    if (index != GWL_STYLE && index != GWL_EXSTYLE) { errno = 1413; return 0; } /* ERROR_INVALID_INDEX */
    if (w) return own;
    Display *d = x_lock();
    if (!d) return 0;
    XWindowAttributes a;
    LONG value = 0;
    if (XGetWindowAttributes(d, (Window)(uintptr_t)hwnd, &a)) {
        /* Menus and tooltips are override-redirect X windows, the tool windows of this desktop. */
        if (index == GWL_EXSTYLE) value = a.override_redirect ? (LONG)WS_EX_TOOLWINDOW : 0;
        else value = (LONG)(WS_OVERLAPPEDWINDOW | (a.map_state == IsViewable ? WS_VISIBLE : 0));
    }
    x_unlock();
    return value;
}

API LONG GetWindowLong(HWND hwnd, int index) { return window_long(hwnd, index); }

API DWORD GetWindowThreadProcessId(HWND hwnd, DWORD *pid)
{
    pthread_mutex_lock(&g_state);
    OwnWindow *w = find_own(hwnd);
    DWORD own_tid = w ? w->tid : 0;
    pthread_mutex_unlock(&g_state);
    if (w) {
        if (pid) *pid = (DWORD)getpid();
        return own_tid;
    }
    DWORD value = 0;
    Display *d = x_lock();
    if (d) {
        Atom actual;
        int format;
        unsigned long count, after;
        unsigned char *data = NULL;
        if (XGetWindowProperty(d, (Window)(uintptr_t)hwnd, XInternAtom(d, "_NET_WM_PID", False), 0, 1, False,
                               XA_CARDINAL, &actual, &format, &count, &after, &data) == Success &&
            data && format == 32 && count == 1)
            value = (DWORD)*(unsigned long *)data;
        if (data) XFree(data);
        x_unlock();
    }
    if (pid) *pid = value;
    /* X records no thread; the process id stands in for the thread id (0 when unknown). */
    return value;
}

API BOOL GetWindowRect(HWND hwnd, RECT *rect)
{
    Display *d = x_lock();
    if (!d || !rect) {
        if (d) x_unlock();
        return 0;
    }
    int ok = x_window_frame_rect(d, (Window)(uintptr_t)hwnd, 1, rect);
    x_unlock();
    if (!ok) errno = 1400;
    return ok;
}

/* ----------------------------------------------------------------- monitors */

API BOOL SetProcessDpiAwarenessContext(void *context) { return 1; }
API BOOL SetProcessDPIAware(void) { return 1; }

static int monitors(XMonitor *list)
{
    Display *d = x_lock();
    if (!d) return 0;
    int n = x_monitors(d, list, MAX_MONITORS);
    x_unlock();
    return n;
}

API BOOL EnumDisplayMonitors(void *hdc, const RECT *clip, MONITORENUMPROC proc, LPARAM data)
{
    XMonitor list[MAX_MONITORS];
    int n = monitors(list);
    for (int i = 0; i < n; i++) {
        RECT r = list[i].rect;
        if (clip) {
            if (clip->left > r.left) r.left = clip->left;
            if (clip->top > r.top) r.top = clip->top;
            if (clip->right < r.right) r.right = clip->right;
            if (clip->bottom < r.bottom) r.bottom = clip->bottom;
            if (r.left >= r.right || r.top >= r.bottom) continue;
        }
        /* HMONITOR is the monitor's number, from 1. */
        if (!proc((void *)(uintptr_t)(i + 1), NULL, &r, data)) break;
    }
    return n > 0;
}

API BOOL GetMonitorInfo(void *monitor, MONITORINFOEXW *info)
{
    if (!info || (info->cbSize != sizeof(MONITORINFOEXW) && info->cbSize != offsetof(MONITORINFOEXW, szDevice)))
        return 0;
    XMonitor list[MAX_MONITORS];
    int n = monitors(list);
    int i = (int)(uintptr_t)monitor - 1;
    if (i < 0 || i >= n) return 0;
    info->rcMonitor = list[i].rect;
    info->rcWork = list[i].rect;
    info->dwFlags = list[i].primary ? MONITORINFOF_PRIMARY : 0;
    if (info->cbSize == sizeof(MONITORINFOEXW)) {
        char name[32];
        snprintf(name, sizeof name, "\\\\.\\DISPLAY%d", i + 1);
        set_wstr(info->szDevice, 32, name);
    }
    return 1;
}

/*
 * Without a device name the adapters \\.\DISPLAYn are listed; with one, the monitor on it
 * (\\.\DISPLAYn\Monitor0), whose DeviceID is a monitor interface path with
 * EDD_GET_DEVICE_INTERFACE_NAME.
 */
API BOOL EnumDisplayDevices(const WCHAR *device, DWORD index, DISPLAY_DEVICEW *dd, DWORD flags)
{
    if (!dd || dd->cb != sizeof(DISPLAY_DEVICEW)) return 0;
    XMonitor list[MAX_MONITORS];
    int n = monitors(list), i;
    char text[160];
    memset((char *)dd + sizeof(DWORD), 0, sizeof *dd - sizeof(DWORD));
    if (!device) {
        if ((int)index >= n) return 0;
        i = (int)index;
        snprintf(text, sizeof text, "\\\\.\\DISPLAY%d", i + 1);
        set_wstr(dd->DeviceName, 32, text);
        snprintf(text, sizeof text, "X display output %s", list[i].name);
        set_wstr(dd->DeviceString, 128, text);
        dd->StateFlags = DISPLAY_DEVICE_ATTACHED_TO_DESKTOP | (list[i].primary ? DISPLAY_DEVICE_PRIMARY_DEVICE : 0);
        snprintf(text, sizeof text, "XRANDR\\%s", list[i].name);
        set_wstr(dd->DeviceID, 128, text);
        return 1;
    }
    char *name = utf16_to_utf8(device);
    int number = 0;
    char rest = 0;
    int parsed = sscanf(name, "\\\\.\\DISPLAY%d%c", &number, &rest) == 1;
    free(name);
    if (!parsed || number < 1 || number > n || index != 0) return 0;
    i = number - 1;
    snprintf(text, sizeof text, "\\\\.\\DISPLAY%d\\Monitor0", number);
    set_wstr(dd->DeviceName, 32, text);
    snprintf(text, sizeof text, "X monitor %s", list[i].name);
    set_wstr(dd->DeviceString, 128, text);
    dd->StateFlags = DISPLAY_DEVICE_ACTIVE | DISPLAY_DEVICE_ATTACHED;
    if (flags & EDD_GET_DEVICE_INTERFACE_NAME)
        snprintf(text, sizeof text, "\\\\?\\DISPLAY#XRANDR#%s&%d#{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}", list[i].name, number);
    else
        snprintf(text, sizeof text, "MONITOR\\XRANDR\\%s", list[i].name);
    set_wstr(dd->DeviceID, 128, text);
    return 1;
}
