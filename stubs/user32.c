/* Stand-in for Windows' user32.dll on X11: the functions that ParentProcess and ChildProcess call. */
#include <errno.h>
#include <stdint.h>
#include <X11/Xlib.h>
#include <X11/Xatom.h>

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
    XSendEvent(dpy, (Window)hWnd, False, NoEventMask, &event);
    XSync(dpy, False);
    return 1;
}
