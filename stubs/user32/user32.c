/* Stand-in for user32.dll's RegisterHotKey, UnregisterHotKey and SetForegroundWindow on X11,
 * which has no user32.dll. Mono looks for libuser32.so when code imports user32.dll; the build
 * compiles this file into it (cc, linked with libX11).
 * A hot key is grabbed on the root window through an X connection of its own, which a thread
 * then listens on. Each press is posted to the window that registered the key as WM_HOTKEY, in
 * the form Mono's X11 driver takes as a posted message: a ClientMessage of type
 * _SWF_PostMessageAtom, format 32, data.l = {handle, message, wParam, lParam}. */
#include <X11/XKBlib.h>
#include <X11/Xlib.h>
#include <X11/keysym.h>
#include <poll.h>
#include <pthread.h>
#include <stdlib.h>
#include <unistd.h>

#define MOD_ALT 0x0001
#define MOD_CONTROL 0x0002
#define MOD_SHIFT 0x0004
#define MOD_NOREPEAT 0x4000
#define WM_HOTKEY 0x0312

struct hotkey {
    struct hotkey *next;
    Window hwnd;
    int id;
    unsigned int mod, vk;  /* as the caller gave them */
    Display *dpy;          /* the connection that holds the grab */
    int wake[2];           /* a byte written here ends the listening thread */
    pthread_t thread;
};

static struct hotkey *keys;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static int failed;

/* CapsLock and NumLock (Mod2) must not stop the key, so it is grabbed with them too */
static const unsigned int locks[] = { 0, LockMask, Mod2Mask, LockMask | Mod2Mask };

static int on_error(Display *d, XErrorEvent *e)
{
    (void)d; (void)e;
    failed = 1;
    return 0;
}

/* Runs the requests that calls() makes on dpy and says whether the server refused any. The
 * error handler is the process's own, so it is swapped only for this while. */
static int sync_ok(Display *dpy, void (*calls)(Display *, void *), void *arg)
{
    int ok;
    pthread_mutex_lock(&lock);
    XErrorHandler old = XSetErrorHandler(on_error);
    failed = 0;
    calls(dpy, arg);
    XSync(dpy, False);
    XSetErrorHandler(old);
    ok = !failed;
    pthread_mutex_unlock(&lock);
    return ok;
}

static void *listen_keys(void *arg)
{
    struct hotkey *k = arg;
    Atom post = XInternAtom(k->dpy, "_SWF_PostMessageAtom", False);
    struct pollfd fds[2] = { { ConnectionNumber(k->dpy), POLLIN, 0 }, { k->wake[0], POLLIN, 0 } };
    int down = 0;
    for (;;) {
        while (XPending(k->dpy)) {
            XEvent ev, msg = { 0 };
            XNextEvent(k->dpy, &ev);
            if (ev.type == KeyRelease) down = 0;
            if (ev.type != KeyPress || (down && (k->mod & MOD_NOREPEAT))) continue;
            down = 1;
            msg.xclient.type = ClientMessage;
            msg.xclient.window = k->hwnd;
            msg.xclient.message_type = post;
            msg.xclient.format = 32;
            msg.xclient.data.l[0] = (long)k->hwnd;
            msg.xclient.data.l[1] = WM_HOTKEY;
            msg.xclient.data.l[2] = k->id;
            msg.xclient.data.l[3] = (long)((k->vk << 16) | (k->mod & 0x0F));
            XSendEvent(k->dpy, k->hwnd, False, NoEventMask, &msg);
            XFlush(k->dpy);
        }
        poll(fds, 2, -1);
        if (fds[1].revents) break;
    }
    XCloseDisplay(k->dpy);  /* closing the connection releases its grabs */
    return NULL;
}

static void grab(Display *dpy, void *arg)
{
    struct hotkey *k = arg;
    KeySym sym = k->vk <= '9' ? XK_0 + (k->vk - '0') : XK_a + (k->vk - 'A');
    unsigned int mods = (k->mod & MOD_CONTROL ? ControlMask : 0) | (k->mod & MOD_ALT ? Mod1Mask : 0)
                        | (k->mod & MOD_SHIFT ? ShiftMask : 0);
    size_t i;
    for (i = 0; i < sizeof locks / sizeof locks[0]; i++)
        XGrabKey(dpy, XKeysymToKeycode(dpy, sym), mods | locks[i], DefaultRootWindow(dpy), False,
                 GrabModeAsync, GrabModeAsync);
}

/* A letter's or digit's virtual-key code is its upper-case character. Gives 0 when the key is
 * none of those, or the server refuses the grab (another program holds it: BadAccess). */
int RegisterHotKey(void *hwnd, int id, unsigned int mod, unsigned int vk)
{
    struct hotkey *k;
    if (!((vk >= 'A' && vk <= 'Z') || (vk >= '0' && vk <= '9'))) return 0;
    k = calloc(1, sizeof *k);
    k->hwnd = (Window)hwnd;
    k->id = id;
    k->mod = mod;
    k->vk = vk;
    if (!(k->dpy = XOpenDisplay(NULL))) { free(k); return 0; }
    if (!sync_ok(k->dpy, grab, k) || pipe(k->wake) != 0) {
        XCloseDisplay(k->dpy);
        free(k);
        return 0;
    }
    /* A held key then sends presses alone, so MOD_NOREPEAT can tell a repeat from a new press */
    XkbSetDetectableAutoRepeat(k->dpy, True, NULL);
    pthread_mutex_lock(&lock);
    k->next = keys;
    keys = k;
    pthread_mutex_unlock(&lock);
    pthread_create(&k->thread, NULL, listen_keys, k);
    return 1;
}

int UnregisterHotKey(void *hwnd, int id)
{
    struct hotkey **p, *k = NULL;
    pthread_mutex_lock(&lock);
    for (p = &keys; *p; p = &(*p)->next)
        if ((*p)->hwnd == (Window)hwnd && (*p)->id == id) {
            k = *p;
            *p = k->next;
            break;
        }
    pthread_mutex_unlock(&lock);
    if (!k) return 0;
    if (write(k->wake[1], "", 1) != 1) return 0;
    pthread_join(k->thread, NULL);
    close(k->wake[0]);
    close(k->wake[1]);
    free(k);
    return 1;
}

static void raise_and_focus(Display *dpy, void *arg)
{
    Window w = *(Window *)arg, top = w, root, parent, *children;
    unsigned int n;
    /* The handle may be a child of the top-level window (or of a window manager's frame) */
    while (XQueryTree(dpy, top, &root, &parent, &children, &n)) {
        if (children) XFree(children);
        if (parent == root) break;
        top = parent;
    }
    XRaiseWindow(dpy, top);
    /* Once the window closes, the focus goes back to where the pointer is, not to None, so the
     * hot key grabbed on the root window still sees the keys */
    XSetInputFocus(dpy, w, RevertToPointerRoot, CurrentTime);
}

int SetForegroundWindow(void *hwnd)
{
    Window w = (Window)hwnd;
    int ok;
    Display *dpy = XOpenDisplay(NULL);
    if (!dpy) return 0;
    ok = sync_ok(dpy, raise_and_focus, &w);
    XCloseDisplay(dpy);
    return ok;
}
