/* Stand-in for the window-query functions of Windows' user32.dll that PageRegion imports, in C
   over Xlib; built into libuser32.so together with user32.c. A window handle is an X window id.
   - A top-level window is the client window that the window manager marks with WM_STATE (its
     frame and decorations count as part of it); without a window manager, a child of the root.
   - GetForegroundWindow is the window manager's _NET_ACTIVE_WINDOW, or when that is none the
     top-level holding the keyboard focus; without a window manager, the topmost window.
   - GetClassName gives the WM_CLASS class (e.g. "Chromium"); a window is visible when viewable
     and iconic when WM_STATE says IconicState.
   - EnumWindows goes through the top-levels from the top of the stack down; EnumChildWindows
     through all descendants, each parent before its children. The callback runs unlocked.
   It has a connection of its own, used under a mutex; X errors on it are ignored. */
#include <X11/Xlib.h>
#include <X11/Xutil.h>
#include <X11/Xatom.h>
#include <pthread.h>
#include <stdlib.h>
#include <string.h>

typedef struct { int x, y; } POINT;
typedef struct { int left, top, right, bottom; } RECT;
typedef int (*ENUMPROC)(Window, long);

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static Window root;
static Atom wm_state, net_active, net_check;
static XErrorHandler prev_handler;

static int ignore(Display *d, XErrorEvent *e) { return d == dpy ? 0 : prev_handler ? prev_handler(d, e) : 0; }

static int lock(void)
{
    pthread_mutex_lock(&mu);
    if (!dpy && (dpy = XOpenDisplay(NULL)))
    {
        root = DefaultRootWindow(dpy);
        wm_state = XInternAtom(dpy, "WM_STATE", False);
        net_active = XInternAtom(dpy, "_NET_ACTIVE_WINDOW", False);
        net_check = XInternAtom(dpy, "_NET_SUPPORTING_WM_CHECK", False);
        prev_handler = XSetErrorHandler(ignore);
    }
    if (!dpy) pthread_mutex_unlock(&mu);
    return dpy != NULL;
}

static void unlock(void) { pthread_mutex_unlock(&mu); }

/* First long of property p of w (via *v); 0 when w lacks it. */
static int prop(Window w, Atom p, long *v)
{
    Atom type; int format; unsigned long n, after; unsigned char *data = NULL;
    int ok = XGetWindowProperty(dpy, w, p, 0, 1, False, AnyPropertyType, &type, &format, &n, &after, &data) == Success
             && type != None && n > 0;
    if (ok && v) *v = format == 32 ? *(long *)data : 0;
    if (data) XFree(data);
    return ok;
}

static Window *children(Window w, unsigned *n)
{
    Window r, parent, *kids = NULL;
    if (!XQueryTree(dpy, w, &r, &parent, &kids, n)) *n = 0;
    return kids;
}

/* The WM_STATE window at or below w, or 0. */
static Window client_of(Window w)
{
    unsigned n, i;
    Window found = 0, *kids;
    if (prop(w, wm_state, NULL)) return w;
    kids = children(w, &n);
    for (i = 0; i < n && !found; i++) found = client_of(kids[i]);
    if (kids) XFree(kids);
    return found;
}

/* The top-level window that w belongs to, or 0 for the root or no window. */
static Window toplevel(Window w)
{
    Window r, parent, *kids, found = 0;
    unsigned n;
    while (w && w != root && XQueryTree(dpy, w, &r, &parent, &kids, &n))
    {
        if (kids) XFree(kids);
        if (prop(w, wm_state, NULL)) found = w;
        if (parent == r)
        {
            if (!found) found = client_of(w);
            return found ? found : w;
        }
        w = parent;
    }
    return 0;
}

/* Without a window manager: the topmost mapped top-level window that is no menu or tooltip
   (override-redirect); a window raised or newly shown lies on top there. */
static Window topmost(void)
{
    XWindowAttributes a;
    unsigned n, i;
    Window w = 0, *kids = children(root, &n);
    for (i = n; i-- > 0 && !w;)
        if (XGetWindowAttributes(dpy, kids[i], &a) && a.map_state == IsViewable && !a.override_redirect && a.class == InputOutput)
            w = kids[i];
    if (kids) XFree(kids);
    return w;
}

Window GetForegroundWindow(void)
{
    Window w = 0;
    int revert;
    long active = 0, check = 0;
    if (!lock()) return 0;
    /* a window manager that runs keeps a check window that names itself */
    if (!prop(root, net_check, &check) || !prop((Window)check, net_check, NULL) || !prop(root, net_active, &active))
        w = topmost();
    else if (!(w = active))
    {
        XGetInputFocus(dpy, &w, &revert);
        w = w == None || w == PointerRoot ? 0 : toplevel(w);
    }
    unlock();
    return w;
}

/* The deepest viewable window at the screen point. */
Window WindowFromPoint(POINT p)
{
    Window w, child;
    int x, y;
    if (!lock()) return 0;
    for (w = root; XTranslateCoordinates(dpy, root, w, p.x, p.y, &x, &y, &child) && child; w = child) {}
    unlock();
    return w == root ? 0 : w;
}

/* GA_PARENT (1): the parent window, 0 for a child of the root; otherwise the top-level window. */
Window GetAncestor(Window w, unsigned flags)
{
    Window r, parent = 0, *kids;
    unsigned n;
    if (!lock()) return 0;
    if (flags != 1) parent = toplevel(w);
    else if (XQueryTree(dpy, w, &r, &parent, &kids, &n))
    {
        if (kids) XFree(kids);
        if (parent == r) parent = 0;
    }
    unlock();
    return parent;
}

int GetWindowRect(Window w, RECT *r)
{
    XWindowAttributes a;
    Window child;
    int ok;
    if (!lock()) return 0;
    ok = XGetWindowAttributes(dpy, w, &a) && XTranslateCoordinates(dpy, w, root, 0, 0, &r->left, &r->top, &child);
    if (ok) { r->right = r->left + a.width; r->bottom = r->top + a.height; }
    unlock();
    return ok;
}

int GetClientRect(Window w, RECT *r)
{
    XWindowAttributes a;
    int ok;
    if (!lock()) return 0;
    ok = XGetWindowAttributes(dpy, w, &a);
    r->left = r->top = 0;
    r->right = ok ? a.width : 0;
    r->bottom = ok ? a.height : 0;
    unlock();
    return ok;
}

int ClientToScreen(Window w, POINT *p)
{
    Window child;
    int ok;
    if (!lock()) return 0;
    ok = XTranslateCoordinates(dpy, w, root, p->x, p->y, &p->x, &p->y, &child);
    unlock();
    return ok;
}

int IsWindowVisible(Window w)
{
    XWindowAttributes a;
    int ok;
    if (!lock()) return 0;
    ok = XGetWindowAttributes(dpy, w, &a) && a.map_state == IsViewable;
    unlock();
    return ok;
}

int IsIconic(Window w)
{
    long state = 0;
    if (!lock()) return 0;
    prop(w, wm_state, &state);
    unlock();
    return state == IconicState;
}

int GetClassNameA(Window w, char *buf, int size)
{
    XClassHint h = { NULL, NULL };
    int n = 0;
    if (size <= 0 || !lock()) return 0;
    if (XGetClassHint(dpy, w, &h) && h.res_class)
    {
        n = strlen(h.res_class) < (size_t)size ? (int)strlen(h.res_class) : size - 1;
        memcpy(buf, h.res_class, n);
    }
    buf[n] = 0;
    if (h.res_name) XFree(h.res_name);
    if (h.res_class) XFree(h.res_class);
    unlock();
    return n;
}

/* Appends the descendants of w (each before its children, the upper of two siblings first). */
static void descendants(Window w, Window **list, unsigned *count)
{
    unsigned n, i;
    Window *kids = children(w, &n);
    for (i = n; i-- > 0;)
    {
        *list = realloc(*list, (*count + 1) * sizeof(Window));
        (*list)[(*count)++] = kids[i];
        descendants(kids[i], list, count);
    }
    if (kids) XFree(kids);
}

static int enumerate(Window parent, int tops, ENUMPROC cb, long l)
{
    Window *list = NULL, *kids;
    unsigned n = 0, i;
    if (!lock()) return 0;
    if (tops)
    {
        kids = children(root, &n);
        list = malloc((n + 1) * sizeof(Window));
        for (i = 0; i < n; i++) list[i] = toplevel(kids[n - 1 - i]);
        if (kids) XFree(kids);
    }
    else
        descendants(parent, &list, &n);
    unlock();
    for (i = 0; i < n && cb(list[i], l); i++) {}
    free(list);
    return 1;
}

int EnumWindows(ENUMPROC cb, long l) { return enumerate(0, 1, cb, l); }

int EnumChildWindows(Window parent, ENUMPROC cb, long l) { return enumerate(parent, 0, cb, l); }
