/* Stand-in for Windows' user32.dll on X11: the functions that ParentProcess and ChildProcess call. */
#include <errno.h>
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>
#include <X11/extensions/XRes.h>

#define SPI_GETFOREGROUNDLOCKTIMEOUT 0x2000
#define SPI_SETFOREGROUNDLOCKTIMEOUT 0x2001
#define DEFAULT_FOREGROUND_LOCK_TIMEOUT 200000

static Display *display(void)
{
    static Display *dpy = NULL;
    if (dpy == NULL)
        dpy = XOpenDisplay(NULL);
    return dpy;
}

static int s_xErrorCode = Success;

static int OnXError(Display *dpy, XErrorEvent *error)
{
    s_xErrorCode = error->error_code;
    return 0;
}

/* Catches the X errors of this connection's requests until EndCatchXErrors, which tells whether there was one
   (and sets errno to EINVAL where there was). */
static XErrorHandler BeginCatchXErrors(void)
{
    s_xErrorCode = Success;
    return XSetErrorHandler(OnXError);
}

static int EndCatchXErrors(Display *dpy, XErrorHandler oldHandler)
{
    XSync(dpy, False);
    XSetErrorHandler(oldHandler);
    if (s_xErrorCode == Success)
        return 0;
    errno = EINVAL;
    return 1;
}

/* The foreground lock timeout belongs to the whole display: a CARDINAL property of the root window. */
int SystemParametersInfo(uint32_t uiAction, uint32_t uiParam, void *pvParam, uint32_t fWinIni)
{
    Display *dpy = display();
    Atom atom = XInternAtom(dpy, "_WIN32_FOREGROUNDLOCKTIMEOUT", False);
    if (uiAction == SPI_GETFOREGROUNDLOCKTIMEOUT)
    {
        Atom type;
        int format;
        unsigned long count, after;
        unsigned char *data = NULL;
        uint32_t value = DEFAULT_FOREGROUND_LOCK_TIMEOUT;
        if (XGetWindowProperty(dpy, DefaultRootWindow(dpy), atom, 0, 1, False, XA_CARDINAL,
                               &type, &format, &count, &after, &data) == Success && count == 1)
            value = (uint32_t)*(unsigned long *)data;
        if (data != NULL)
            XFree(data);
        *(uint32_t *)pvParam = value;
        return 1;
    }
    if (uiAction == SPI_SETFOREGROUNDLOCKTIMEOUT)
    {
        unsigned long value = (uint32_t)(uintptr_t)pvParam;
        XChangeProperty(dpy, DefaultRootWindow(dpy), atom, XA_CARDINAL, 32, PropModeReplace,
                        (unsigned char *)&value, 1);
        XSync(dpy, False);
        return 1;
    }
    errno = EINVAL;
    return 0;
}

/* Delivers the message as Mono's Windows Forms takes one from another process: a ClientMessage. */
int PostMessage(void *hWnd, uint32_t Msg, uintptr_t wParam, intptr_t lParam)
{
    if (hWnd == NULL)
    {
        errno = EINVAL;
        return 0;
    }
    Display *dpy = display();
    XEvent event = { 0 };
    event.xclient.type = ClientMessage;
    event.xclient.window = (Window)hWnd;
    event.xclient.message_type = XInternAtom(dpy, "_SWF_PostMessageAtom", False);
    event.xclient.format = 32;
    event.xclient.data.l[0] = (long)hWnd;
    event.xclient.data.l[1] = (long)Msg;
    event.xclient.data.l[2] = (long)wParam;
    event.xclient.data.l[3] = (long)lParam;
    XErrorHandler oldHandler = BeginCatchXErrors();
    XSendEvent(dpy, (Window)hWnd, False, NoEventMask, &event);
    return !EndCatchXErrors(dpy, oldHandler);
}

/* The window that has the input focus; with the focus PointerRoot, the top-level window under the pointer. */
void *GetForegroundWindow(void)
{
    Display *dpy = display();
    Window focus, root = DefaultRootWindow(dpy), rootReturn, child = None;
    int revert, x, y;
    unsigned int mask;
    XGetInputFocus(dpy, &focus, &revert);
    if (focus != PointerRoot)
        return (void *)focus;
    XQueryPointer(dpy, root, &rootReturn, &child, &x, &y, &x, &y, &mask);
    return (void *)(child != None ? child : root);
}

/* Raises the top-level window that holds hWnd and gives hWnd the input focus. */
int SetForegroundWindow(void *hWnd)
{
    if (hWnd == NULL)
    {
        errno = EINVAL;
        return 0;
    }
    Display *dpy = display();
    Window window = (Window)hWnd, root, parent, *children;
    unsigned int count;
    XErrorHandler oldHandler = BeginCatchXErrors();
    while (XQueryTree(dpy, window, &root, &parent, &children, &count))
    {
        if (children != NULL)
            XFree(children);
        if (parent == root)
            break;
        window = parent;
    }
    XRaiseWindow(dpy, window);
    XSetInputFocus(dpy, (Window)hWnd, RevertToParent, CurrentTime);
    return !EndCatchXErrors(dpy, oldHandler);
}

/* X knows no threads: the id of the process that owns the window, which is also that of its main thread. */
uint32_t GetWindowThreadProcessId(void *hWnd, uint32_t *lpdwProcessId)
{
    Display *dpy = display();
    XResClientIdSpec spec = { (XID)hWnd, XRES_CLIENT_ID_PID_MASK };
    XResClientIdValue *ids = NULL;
    long count = 0;
    pid_t pid = -1;
    XErrorHandler oldHandler = BeginCatchXErrors();
    if (XResQueryClientIds(dpy, 1, &spec, &count, &ids) == Success)
    {
        for (long i = 0; i < count && pid <= 0; i++)
            pid = XResGetClientPid(&ids[i]);
        XResClientIdsDestroy(count, ids);
    }
    EndCatchXErrors(dpy, oldHandler);
    if (pid <= 0)
    {
        errno = ESRCH;
        return 0;
    }
    if (lpdwProcessId != NULL)
        *lpdwProcessId = (uint32_t)pid;
    return (uint32_t)pid;
}

/* X keeps no input state per thread: only what Windows checks of the two ids. */
int AttachThreadInput(uint32_t idAttach, uint32_t idAttachTo, int fAttach)
{
    if (idAttach == 0 || idAttachTo == 0 || idAttach == idAttachTo)
    {
        errno = EINVAL;
        return 0;
    }
    return 1;
}
