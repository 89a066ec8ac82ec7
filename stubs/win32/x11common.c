/*
 * The X display behind the Windows desktop stand-in (user32, dwmapi): one connection to
 * $DISPLAY per library, a lock around every Xlib call, window titles and frames, and the
 * monitors (XRandR, or the screen as one monitor) that stand in for Windows' monitors.
 */
#include "win32.h"

#include <X11/Xatom.h>
#include <X11/Xutil.h>
#include <X11/extensions/Xrandr.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>

static pthread_mutex_t g_lock = PTHREAD_MUTEX_INITIALIZER;
static Display *g_display;
static int g_opened;
static int g_error;

static XErrorHandler g_previous_handler;

/* The handler is per process; an error on another library's connection goes to its handler. */
static int on_x_error(Display *d, XErrorEvent *e)
{
    if (d != g_display && g_previous_handler) return g_previous_handler(d, e);
    g_error = e->error_code;
    return 0;
}

Display *x_lock(void)
{
    pthread_mutex_lock(&g_lock);
    if (!g_opened) {
        g_opened = 1;
        g_display = XOpenDisplay(NULL);
        g_previous_handler = XSetErrorHandler(on_x_error);
    }
    if (!g_display) {
        pthread_mutex_unlock(&g_lock);
        return NULL;
    }
    g_error = 0;
    return g_display;
}

void x_unlock(void)
{
    pthread_mutex_unlock(&g_lock);
}

int x_error(void)
{
    return g_error;
}

static char *get_utf8_property(Display *d, Window w, Atom property, Atom type)
{
    Atom actual;
    int format;
    unsigned long count, after;
    unsigned char *data = NULL;
    if (XGetWindowProperty(d, w, property, 0, 65536, False, type, &actual, &format, &count, &after, &data) != Success)
        return NULL;
    char *result = NULL;
    if (data && actual == type && format == 8)
        result = strndup((const char *)data, count);
    if (data) XFree(data);
    return result;
}

char *x_window_title(Display *d, Window w)
{
    char *title = get_utf8_property(d, w, XInternAtom(d, "_NET_WM_NAME", False), XInternAtom(d, "UTF8_STRING", False));
    if (title) return title;
    XTextProperty text;
    if (!XGetWMName(d, w, &text) || !text.value) return NULL;
    char **list = NULL;
    int count = 0;
    if (Xutf8TextPropertyToTextList(d, &text, &list, &count) >= Success && count > 0 && list)
        title = strdup(list[0]);
    else
        title = strndup((const char *)text.value, text.nitems);
    if (list) XFreeStringList(list);
    XFree(text.value);
    return title;
}

int x_window_frame_rect(Display *d, Window w, int with_border, RECT *r)
{
    /* A window manager reparents a client into its frame; the frame is the root's child. */
    Window frame = w, root, parent, *children;
    unsigned int n;
    for (;;) {
        if (!XQueryTree(d, frame, &root, &parent, &children, &n)) return 0;
        if (children) XFree(children);
        if (parent == root || parent == None) break;
        frame = parent;
    }
    XWindowAttributes a;
    if (!XGetWindowAttributes(d, frame, &a)) return 0;
    int inset = with_border ? 0 : a.border_width;
    int extra = with_border ? 2 * a.border_width : 0;
    r->left = a.x + inset;
    r->top = a.y + inset;
    r->right = a.x + inset + a.width + extra;
    r->bottom = a.y + inset + a.height + extra;
    return 1;
}

int x_monitors(Display *d, XMonitor *out, int max)
{
    int count = 0, event, error;
    Window root = DefaultRootWindow(d);
    if (XRRQueryExtension(d, &event, &error)) {
        int n = 0;
        XRRMonitorInfo *monitors = XRRGetMonitors(d, root, True, &n);
        /* Two passes put the primary monitor first. */
        for (int pass = 0; pass < 2 && monitors; pass++)
            for (int i = 0; i < n && count < max; i++) {
                if ((pass == 0) != (monitors[i].primary != 0)) continue;
                XMonitor *m = &out[count++];
                m->rect.left = monitors[i].x;
                m->rect.top = monitors[i].y;
                m->rect.right = monitors[i].x + monitors[i].width;
                m->rect.bottom = monitors[i].y + monitors[i].height;
                m->primary = count == 1;
                char *name = monitors[i].name ? XGetAtomName(d, monitors[i].name) : NULL;
                strncpy(m->name, name ? name : "monitor", sizeof m->name - 1);
                m->name[sizeof m->name - 1] = 0;
                if (name) XFree(name);
            }
        if (monitors) XRRFreeMonitors(monitors);
    }
    if (count == 0 && max > 0) {
        XMonitor *m = &out[count++];
        m->rect.left = m->rect.top = 0;
        m->rect.right = DisplayWidth(d, DefaultScreen(d));
        m->rect.bottom = DisplayHeight(d, DefaultScreen(d));
        m->primary = 1;
        strcpy(m->name, "screen");
    }
    return count;
}
