/* Stand-in for Windows' user32.dll (input, hotkeys, posted messages, activation) in C over Xlib
   and XTest; window.c holds the window-finding functions. Mono maps DllImport("user32.dll") to
   libuser32.so on LD_LIBRARY_PATH, and a Mono window's handle is its X window id.
   - Keys and wheel turns are injected with XTest; Windows virtual-key codes map to X keysyms.
   - PostMessage sends the ClientMessage "_SWF_PostMessageAtom" (l[0..3] = hwnd, msg, wParam,
     lParam), which Mono's X11 driver queues as a posted message for that window.
   - RegisterHotKey grabs the key combination on the root window (also with CapsLock and NumLock
     on); it fails when another X client holds that grab (BadAccess) or this process has the
     combination already. A thread of its own reads the grabbed presses and posts WM_HOTKEY.
   - Windows brings a window to the front when the program activates it. Mono asks the window
     manager for that (_NET_ACTIVE_WINDOW); with none running, that thread does it in its place,
     as SetForegroundWindow does: raise the top-level window and give it the keyboard focus.
   Calls come from several threads: they share one connection, taken under a mutex. X errors on
   it are caught by an error hook of that connection alone (every call ends with XSync), so they
   neither end the process nor touch the error handler Mono sets for its own connection. */
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/Xlibint.h>
#include <X11/keysym.h>
#include <X11/extensions/XTest.h>
#include <poll.h>
#include <pthread.h>
#include <stdlib.h>

typedef struct { int x, y; } POINT;

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static Display *dpy;
static Window root;
static Atom post_atom, net_active, wm_check;
static int x_error;

/* Registered hotkeys: owner window, id, the Windows combination and its X key and modifiers. */
static struct { Window hwnd; int id; unsigned mod, vk; KeyCode kc; unsigned mask; } hk[32];
static int nhk;

/* Keeps the first error and tells Xlib it is handled (a request with a reply then fails). */
static int on_error(Display *d, xError *e, XExtCodes *codes, int *ret)
{
    if (!x_error) x_error = e->errorCode;
    *ret = 0;
    return 1;
}

static void *event_thread(void *arg);

/* Takes the shared connection, opened on first use; 0 without a display. */
static int lock(void)
{
    pthread_mutex_lock(&mu);
    if (!dpy)
    {
        XInitThreads();
        if ((dpy = XOpenDisplay(NULL)))
        {
            pthread_t t;
            root = DefaultRootWindow(dpy);
            XESetError(dpy, XAddExtension(dpy)->extension, on_error);
            post_atom = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
            net_active = XInternAtom(dpy, "_NET_ACTIVE_WINDOW", False);
            wm_check = XInternAtom(dpy, "_NET_SUPPORTING_WM_CHECK", False);
            XSelectInput(dpy, root, SubstructureNotifyMask);
            pthread_create(&t, NULL, event_thread, NULL);
            pthread_detach(t);
        }
    }
    if (!dpy) { pthread_mutex_unlock(&mu); return 0; }
    x_error = 0;
    return 1;
}

/* Waits until the server has handled every request; the first X error since, or 0. */
static int sync_error(void)
{
    int e;
    XSync(dpy, False);
    e = x_error;
    x_error = 0;
    return e;
}

static int unlock(void)
{
    int e = sync_error();
    pthread_mutex_unlock(&mu);
    return e;
}

static KeySym vk_keysym(unsigned vk)
{
    static const struct { unsigned vk; KeySym ks; } t[] = {
        { 0x08, XK_BackSpace }, { 0x09, XK_Tab }, { 0x0D, XK_Return }, { 0x10, XK_Shift_L },
        { 0x11, XK_Control_L }, { 0x12, XK_Alt_L }, { 0x13, XK_Pause }, { 0x1B, XK_Escape },
        { 0x20, XK_space }, { 0x21, XK_Prior }, { 0x22, XK_Next }, { 0x23, XK_End }, { 0x24, XK_Home },
        { 0x25, XK_Left }, { 0x26, XK_Up }, { 0x27, XK_Right }, { 0x28, XK_Down }, { 0x2C, XK_Print },
        { 0x2D, XK_Insert }, { 0x2E, XK_Delete }, { 0x5B, XK_Super_L } };
    unsigned i;
    if (vk >= '0' && vk <= '9') return XK_0 + vk - '0';
    if (vk >= 'A' && vk <= 'Z') return XK_a + vk - 'A';
    if (vk >= 0x70 && vk <= 0x87) return XK_F1 + vk - 0x70;
    for (i = 0; i < sizeof t / sizeof t[0]; i++)
        if (t[i].vk == vk) return t[i].ks;
    return NoSymbol;
}

static KeyCode keycode(KeySym ks) { return ks == NoSymbol ? 0 : XKeysymToKeycode(dpy, ks); }

static void post(Window hwnd, unsigned msg, long wparam, long lparam)
{
    XEvent ev = { 0 };
    ev.xclient.type = ClientMessage;
    ev.xclient.window = hwnd;
    ev.xclient.message_type = post_atom;
    ev.xclient.format = 32;
    ev.xclient.data.l[0] = hwnd;
    ev.xclient.data.l[1] = msg;
    ev.xclient.data.l[2] = wparam;
    ev.xclient.data.l[3] = lparam;
    XSendEvent(dpy, hwnd, False, NoEventMask, &ev);
}

int PostMessage(Window hwnd, unsigned msg, long wparam, long lparam)
{
    if (!lock()) return 0;
    post(hwnd, msg, wparam, lparam);
    return !unlock();
}

/* flags: 2 = KEYEVENTF_KEYUP; the scan code and the extended flag have no X meaning. */
void keybd_event(unsigned char vk, unsigned char scan, unsigned flags, unsigned long extra)
{
    KeyCode kc;
    if (!lock()) return;
    if ((kc = keycode(vk_keysym(vk)))) XTestFakeKeyEvent(dpy, kc, !(flags & 2), CurrentTime);
    unlock();
}

/* Only MOUSEEVENTF_WHEEL (0x0800): data / 120 notches, positive away from the user (button 4). */
void mouse_event(unsigned flags, int dx, int dy, int data, unsigned long extra)
{
    int i, n = data / 120, button = n > 0 ? 4 : 5;
    if (!(flags & 0x0800) || !lock()) return;
    for (i = 0; i < abs(n); i++)
    {
        XTestFakeButtonEvent(dpy, button, True, CurrentTime);
        XTestFakeButtonEvent(dpy, button, False, CurrentTime);
    }
    unlock();
}

int SetCursorPos(int x, int y)
{
    if (!lock()) return 0;
    XWarpPointer(dpy, None, root, 0, 0, 0, 0, x, y);
    return !unlock();
}

int GetCursorPos(POINT *p)
{
    Window r, c;
    int wx, wy, ok;
    unsigned mask;
    if (!lock()) return 0;
    ok = XQueryPointer(dpy, root, &r, &c, &p->x, &p->y, &wx, &wy, &mask);
    return !unlock() && ok;
}

static int key_down(const char *keys, KeySym ks)
{
    KeyCode kc = keycode(ks);
    return kc && (keys[kc / 8] >> (kc % 8) & 1);
}

/* 0x8000 while the key or mouse button (VK_LBUTTON 1, VK_RBUTTON 2, VK_MBUTTON 4) is down;
   Shift, Ctrl and Alt count either side. */
short GetAsyncKeyState(int vk)
{
    static const unsigned buttons[] = { 0, Button1Mask, Button3Mask, 0, Button2Mask };
    char keys[32];
    Window r, c;
    int rx, ry, wx, wy, down;
    unsigned mask;
    KeySym ks = vk_keysym(vk);
    if (!lock()) return 0;
    if (vk >= 0 && vk <= 4 && buttons[vk])
        down = XQueryPointer(dpy, root, &r, &c, &rx, &ry, &wx, &wy, &mask) && (mask & buttons[vk]);
    else
    {
        XQueryKeymap(dpy, keys);
        down = key_down(keys, ks) ||
            key_down(keys, ks == XK_Shift_L ? XK_Shift_R : ks == XK_Control_L ? XK_Control_R :
                     ks == XK_Alt_L ? XK_Alt_R : NoSymbol);
    }
    unlock();
    return down ? (short)0x8000 : 0;
}

/* Grabs or releases a combination, also with CapsLock (Lock) and NumLock (Mod2) on. */
static void grab(KeyCode kc, unsigned mask, int on)
{
    static const unsigned locks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };
    int i;
    for (i = 0; i < 4; i++)
        if (on) XGrabKey(dpy, kc, mask | locks[i], root, False, GrabModeAsync, GrabModeAsync);
        else XUngrabKey(dpy, kc, mask | locks[i], root);
}

/* mod: MOD_ALT 1, MOD_CONTROL 2, MOD_SHIFT 4, MOD_WIN 8. */
int RegisterHotKey(Window hwnd, int id, unsigned mod, unsigned vk)
{
    unsigned mask = (mod & 1 ? Mod1Mask : 0) | (mod & 2 ? ControlMask : 0) |
                    (mod & 4 ? ShiftMask : 0) | (mod & 8 ? Mod4Mask : 0);
    KeyCode kc;
    int i, ok;
    if (!lock()) return 0;
    kc = keycode(vk_keysym(vk));
    ok = kc && nhk < (int)(sizeof hk / sizeof hk[0]);
    for (i = 0; ok && i < nhk; i++)
        ok = hk[i].kc != kc || hk[i].mask != mask;
    if (ok)
    {
        grab(kc, mask, 1);
        if (sync_error()) { grab(kc, mask, 0); ok = 0; }   /* BadAccess: another client has it */
    }
    if (ok)
    {
        hk[nhk].hwnd = hwnd; hk[nhk].id = id; hk[nhk].mod = mod; hk[nhk].vk = vk;
        hk[nhk].kc = kc; hk[nhk].mask = mask;
        nhk++;
    }
    unlock();
    return ok;
}

int UnregisterHotKey(Window hwnd, int id)
{
    int i, found = 0;
    if (!lock()) return 0;
    for (i = nhk - 1; i >= 0; i--)
        if (hk[i].hwnd == hwnd && hk[i].id == id)
        {
            grab(hk[i].kc, hk[i].mask, 0);
            hk[i] = hk[--nhk];
            found = 1;
        }
    unlock();
    return found;
}

/* Raises the window's top-level X window and gives it the keyboard focus. */
static void activate(Window w)
{
    Window r, parent, *kids;
    unsigned n;
    while (XQueryTree(dpy, w, &r, &parent, &kids, &n))
    {
        if (kids) XFree(kids);
        if (parent == r) break;
        w = parent;
    }
    XRaiseWindow(dpy, w);
    XSetInputFocus(dpy, w, RevertToPointerRoot, CurrentTime);
}

int SetForegroundWindow(Window hwnd)
{
    if (!lock()) return 0;
    activate(hwnd);
    return !unlock();
}

static int wm_running(void)
{
    Atom type;
    int format;
    unsigned long n = 0, after;
    unsigned char *data = NULL;
    XGetWindowProperty(dpy, root, wm_check, 0, 1, False, XA_WINDOW, &type, &format, &n, &after, &data);
    if (data) XFree(data);
    return n > 0;
}

/* Reads the grabbed key presses and posts WM_HOTKEY (wParam id, lParam mod | vk << 16); without a
   window manager, carries out the requests to activate a window. */
static void *event_thread(void *arg)
{
    const unsigned mods = ShiftMask | ControlMask | Mod1Mask | Mod4Mask;
    struct pollfd p;
    XEvent ev;
    int i;
    for (;;)
    {
        lock();
        p.fd = ConnectionNumber(dpy);
        p.events = POLLIN;
        while (XPending(dpy))
        {
            XNextEvent(dpy, &ev);
            for (i = 0; ev.type == KeyPress && i < nhk; i++)
                if (hk[i].kc == ev.xkey.keycode && hk[i].mask == (ev.xkey.state & mods))
                    post(hk[i].hwnd, 0x0312, hk[i].id, hk[i].mod | hk[i].vk << 16);
            if (ev.type == ClientMessage && ev.xclient.message_type == net_active && !wm_running())
                activate(ev.xclient.window);
        }
        unlock();
        poll(&p, 1, 100);
    }
    return NULL;
}

/* Under Mono an icon handle is a libgdiplus image that lives as long as the process. */
int DestroyIcon(void *icon)
{
    return 1;
}
