/* Stand-in for the Win32 window calls of src/Configuration (user32.dll): one window and one monitor held in memory.
 * The build compiles it with gcc into libuser32.dll.so next to the program, the name the runtime probes for
 * DllImport("user32.dll") on Linux. StandInSetWindow and StandInGetWindow let tests set and read the window. */
#include <stdint.h>

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { int32_t x, y; } POINT;
typedef struct { int32_t length, flags, showCmd; POINT ptMinPosition, ptMaxPosition; RECT rcNormalPosition; } WINDOWPLACEMENT;
typedef struct { int32_t cbSize; RECT rcMonitor, rcWork; int32_t dwFlags; } MONITORINFO;
typedef intptr_t (*WNDPROC)(void *hwnd, uint32_t message, intptr_t wParam, intptr_t lParam);

#define GWLP_WNDPROC (-4)
#define GWL_STYLE (-16)
#define GWL_EXSTYLE (-20)
#define SW_SHOWNORMAL 1
#define SW_MAXIMIZE 3
#define SW_RESTORE 9
#define SWP_NOSIZE 0x0001
#define SWP_NOMOVE 0x0002
#define MONITORINFOF_PRIMARY 1

/* The frame AdjustWindowRectEx adds at 96 dpi: 8 px borders and a 31 px title bar, so 1280x768 becomes 1296x807. */
#define FRAME_SIDE 8
#define FRAME_TOP 31
#define FRAME_BOTTOM 8

static intptr_t StandInWindowProc(void *hwnd, uint32_t message, intptr_t wParam, intptr_t lParam)
{
    return 0;
}

static void *const Window = (void *)0x10010;
static void *const Monitor = (void *)0x20020;

/* A 1920x1080 monitor whose work area leaves 40 px for a taskbar at the bottom. */
static const RECT MonitorRect = { 0, 0, 1920, 1080 };
static const RECT WorkArea = { 0, 0, 1920, 1040 };

/* rect is the window's outer rectangle now; normal is its restored rectangle (the same unless maximized). */
static RECT rect = { 100, 100, 1396, 907 };
static RECT normal = { 100, 100, 1396, 907 };
static int maximized = 0;
static uint32_t style = 0x10CF0000;   /* WS_VISIBLE | WS_OVERLAPPEDWINDOW */
static uint32_t exStyle = 0x00040100; /* WS_EX_APPWINDOW | WS_EX_WINDOWEDGE */
static intptr_t windowProc = (intptr_t)StandInWindowProc;

static void AddFrame(RECT *r, uint32_t dpi)
{
    r->left -= FRAME_SIDE * (int32_t)dpi / 96;
    r->top -= FRAME_TOP * (int32_t)dpi / 96;
    r->right += FRAME_SIDE * (int32_t)dpi / 96;
    r->bottom += FRAME_BOTTOM * (int32_t)dpi / 96;
}

void *GetActiveWindow(void)
{
    return Window;
}

int GetWindowRect(void *hwnd, RECT *r)
{
    if (hwnd != Window || !r) return 0;
    *r = rect;
    return 1;
}

int SetWindowPos(void *hwnd, void *after, int32_t x, int32_t y, int32_t cx, int32_t cy, uint32_t flags)
{
    if (hwnd != Window) return 0;
    if (!(flags & SWP_NOMOVE))
    {
        rect.right += x - rect.left;
        rect.bottom += y - rect.top;
        rect.left = x;
        rect.top = y;
    }
    if (!(flags & SWP_NOSIZE))
    {
        rect.right = rect.left + cx;
        rect.bottom = rect.top + cy;
    }
    if (!maximized) normal = rect;
    return 1;
}

/* Returns whether the window was visible before, which it always is. */
int ShowWindow(void *hwnd, int32_t cmd)
{
    if (hwnd != Window) return 0;
    if (cmd == SW_MAXIMIZE)
    {
        maximized = 1;
        rect = WorkArea;
    }
    else if (cmd == SW_RESTORE || cmd == SW_SHOWNORMAL)
    {
        maximized = 0;
        rect = normal;
    }
    return 1;
}

int IsZoomed(void *hwnd)
{
    return hwnd == Window && maximized;
}

int GetWindowPlacement(void *hwnd, WINDOWPLACEMENT *wp)
{
    if (hwnd != Window || !wp || wp->length != (int32_t)sizeof(WINDOWPLACEMENT)) return 0;
    wp->flags = 0;
    wp->showCmd = maximized ? SW_MAXIMIZE : SW_SHOWNORMAL;
    wp->ptMinPosition = (POINT){ -1, -1 };
    wp->ptMaxPosition = (POINT){ -1, -1 };
    wp->rcNormalPosition = normal;
    return 1;
}

uint32_t GetWindowLong(void *hwnd, int32_t index)
{
    if (hwnd != Window) return 0;
    if (index == GWL_STYLE) return style;
    if (index == GWL_EXSTYLE) return exStyle;
    return 0;
}

/* Returns the previous value; the one window's procedure, style and extended style can be replaced. */
intptr_t SetWindowLongPtr(void *hwnd, int32_t index, intptr_t value)
{
    intptr_t previous;
    if (hwnd != Window) return 0;
    if (index == GWLP_WNDPROC)
    {
        previous = windowProc;
        windowProc = value;
    }
    else if (index == GWL_STYLE)
    {
        previous = style;
        style = (uint32_t)value;
    }
    else if (index == GWL_EXSTYLE)
    {
        previous = exStyle;
        exStyle = (uint32_t)value;
    }
    else
    {
        return 0;
    }
    return previous;
}

intptr_t CallWindowProc(intptr_t proc, void *hwnd, uint32_t message, intptr_t wParam, intptr_t lParam)
{
    if (!proc) return 0;
    return ((WNDPROC)proc)(hwnd, message, wParam, lParam);
}

int AdjustWindowRectEx(RECT *r, uint32_t windowStyle, int hasMenu, uint32_t extendedStyle)
{
    if (!r) return 0;
    AddFrame(r, 96);
    return 1;
}

uint32_t GetDpiForWindow(void *hwnd)
{
    return hwnd == Window ? 96 : 0;
}

int AdjustWindowRectExForDpi(RECT *r, uint32_t windowStyle, int hasMenu, uint32_t extendedStyle, uint32_t dpi)
{
    if (!r || dpi == 0) return 0;
    AddFrame(r, dpi);
    return 1;
}

void *MonitorFromWindow(void *hwnd, uint32_t flags)
{
    return Monitor;
}

int GetMonitorInfo(void *monitor, MONITORINFO *mi)
{
    if (monitor != Monitor || !mi || mi->cbSize < (int32_t)sizeof(MONITORINFO)) return 0;
    mi->rcMonitor = MonitorRect;
    mi->rcWork = WorkArea;
    mi->dwFlags = MONITORINFOF_PRIMARY;
    return 1;
}

/* For tests: puts the window at the given restored rectangle, maximized (filling the work area) or not. */
void StandInSetWindow(int32_t left, int32_t top, int32_t right, int32_t bottom, int32_t isMaximized)
{
    normal = (RECT){ left, top, right, bottom };
    maximized = isMaximized != 0;
    rect = maximized ? WorkArea : normal;
}

/* For tests: reads the window's outer rectangle and whether it is maximized. */
void StandInGetWindow(RECT *r, int32_t *isMaximized)
{
    *r = rect;
    *isMaximized = maximized;
}
