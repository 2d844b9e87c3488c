/*
 * Stand-in for the Windows desktop API (user32.dll, gdi32.dll) that czsmcap's capture path
 * calls, for running under Mono on an X server. Not the Windows API: it answers from Xlib
 * only the members czsmcap reaches on Mono, and draws nothing (the renderer is not rebuilt).
 * czsmcap.exe.config maps both DLL names to this library (libczsmwin32.so), found through
 * LD_LIBRARY_PATH.
 */
#include <stdint.h>
#include <string.h>
#include <X11/Xlib.h>

#define VERTRES 10
#define DESKTOPVERTRES 117
#define CURSOR_SHOWING 0x00000001
#define CURSOR_SIZE 32

typedef struct { int32_t x, y; } POINTAPI;
typedef struct { int32_t cbSize, flags; void *hCursor; POINTAPI ptScreenPos; } CURSORINFO;
typedef struct { int32_t fIcon, xHotspot, yHotspot; void *hbmMask, *hbmColor; } ICONINFO;
typedef struct {
    int32_t bmType, bmWidth, bmHeight, bmWidthBytes;
    uint16_t bmPlanes, bmBitsPixel;
    void *bmBits;
} BITMAP;

/* Handles handed out; only their being non-zero matters to the caller. */
#define HCURSOR ((void *)1)
#define HBMMASK ((void *)2)
#define HBMCOLOR ((void *)3)

static Display *display;

static Display *getDisplay(void)
{
    if (display == NULL)
        display = XOpenDisplay(NULL);
    return display;
}

int GetDeviceCaps(void *hdc, int nIndex)
{
    Display *d = getDisplay();
    if (d == NULL)
        return 0;
    /* X has no logical and physical heights apart: both are the screen's height. */
    if (nIndex == VERTRES || nIndex == DESKTOPVERTRES)
        return DisplayHeight(d, DefaultScreen(d));
    return 0;
}

int GetCursorInfo(CURSORINFO *pci)
{
    Display *d = getDisplay();
    Window root, child;
    int rootx, rooty, winx, winy;
    unsigned int mask;
    if (d == NULL || !XQueryPointer(d, DefaultRootWindow(d), &root, &child,
                                    &rootx, &rooty, &winx, &winy, &mask))
        return 0;
    pci->flags = CURSOR_SHOWING;
    pci->hCursor = HCURSOR;
    pci->ptScreenPos.x = rootx;
    pci->ptScreenPos.y = rooty;
    return 1;
}

int GetIconInfo(void *hIcon, ICONINFO *piconinfo)
{
    if (hIcon == NULL)
        return 0;
    /* An arrow's hot spot is its tip, the bitmap's top-left corner. */
    piconinfo->fIcon = 0;
    piconinfo->xHotspot = 0;
    piconinfo->yHotspot = 0;
    piconinfo->hbmMask = HBMMASK;
    piconinfo->hbmColor = HBMCOLOR;
    return 1;
}

int GetObject(void *hgdiobj, int cbBuffer, BITMAP *bmp)
{
    if (hgdiobj != HBMCOLOR && hgdiobj != HBMMASK)
        return 0;
    memset(bmp, 0, sizeof(BITMAP));
    bmp->bmWidth = CURSOR_SIZE;
    bmp->bmHeight = CURSOR_SIZE;
    bmp->bmWidthBytes = CURSOR_SIZE * 4;
    bmp->bmPlanes = 1;
    bmp->bmBitsPixel = 32;
    return sizeof(BITMAP);
}

int DeleteObject(void *hObject)
{
    return 1;
}

int DrawIconEx(void *hdc, int xLeft, int yTop, void *hIcon, int cxWidth, int cyHeight,
               int istepIfAniCur, void *hbrFlickerFreeDraw, int diFlags)
{
    return 1;
}
