/* Stand-in for Windows (user32.dll, shell32.dll), which these machines lack: the build makes both libraries
   from this file. It holds one main window, the taskbar, the cursor's display counter and two displays side
   by side, does to them what Windows would, and prints each change on one line. */
#include <stdint.h>
#include <stdio.h>
#include <string.h>

typedef struct { int left, top, right, bottom; } RECT;
typedef intptr_t (*WNDPROC)(void *, unsigned, uintptr_t, intptr_t);
typedef int (*MONITORENUMPROC)(void *, void *, RECT *, intptr_t);
typedef struct { unsigned cbSize; void *hWnd; unsigned uCallbackMessage, uEdge; RECT rc; intptr_t lParam; } APPBARDATA;
typedef struct { unsigned cbSize; RECT rcMonitor, rcWork; unsigned dwFlags; char szDevice[32]; } MONITORINFOEX;
typedef struct { unsigned cbSize, flags; void *hCursor; int x, y; } CURSORINFO;

#define MAIN_WINDOW ((void *)1)
#define TASKBAR ((void *)2)

static intptr_t DefaultProc(void *hWnd, unsigned msg, uintptr_t wParam, intptr_t lParam) { return 0; }

static RECT window = { 0, 0, 1024, 768 };
static int minimized, taskbarVisible = 1, cursorCount;
static intptr_t taskbarState = 2; /* ABS_ALWAYSONTOP */
static WNDPROC windowProc = DefaultProc;
static RECT monitors[2] = { { 0, 0, 1920, 1080 }, { 1920, 0, 3840, 1080 } };

#define SAY(...) (printf("[Windows] " __VA_ARGS__), printf("\n"), fflush(stdout))

void *FindWindow(const char *className, const char *windowName)
{
    if (className && !strcmp(className, "UnityWndClass")) return MAIN_WINDOW;
    if (className && !strcmp(className, "Shell_TrayWnd")) return TASKBAR;
    return 0;
}

int MoveWindow(void *hWnd, int x, int y, int width, int height, int repaint)
{
    if (hWnd != MAIN_WINDOW) return 0;
    window = (RECT){ x, y, x + width, y + height };
    SAY("window moved to (%d, %d) %d x %d", x, y, width, height);
    return 1;
}

int GetWindowRect(void *hWnd, RECT *rect)
{
    if (hWnd != MAIN_WINDOW) return 0;
    *rect = minimized ? (RECT){ -32000, -32000, -31840, -31972 } : window;
    return 1;
}

int ShowWindow(void *hWnd, int cmdShow)
{
    int wasVisible = hWnd == TASKBAR ? taskbarVisible : !minimized;
    if (hWnd == TASKBAR) taskbarVisible = cmdShow != 0;
    else if (hWnd == MAIN_WINDOW) minimized = cmdShow == 2 || cmdShow == 6 || cmdShow == 7;
    else return 0;
    SAY("%s %s", hWnd == TASKBAR ? "taskbar" : "window", hWnd == TASKBAR ? (taskbarVisible ? "shown" : "hidden") : (minimized ? "minimised" : "restored"));
    return wasVisible;
}

int ShowCursor(int show)
{
    cursorCount += show ? 1 : -1;
    SAY("cursor display counter %d (%s)", cursorCount, cursorCount >= 0 ? "shown" : "hidden");
    return cursorCount;
}

int GetCursorInfo(CURSORINFO *info)
{
    info->flags = cursorCount >= 0;
    return 1;
}

uintptr_t SHAppBarMessage(unsigned message, APPBARDATA *data)
{
    if (message == 4) return taskbarState; /* ABM_GETSTATE */
    if (message != 10) return 0;           /* ABM_SETSTATE */
    taskbarState = data->lParam;
    SAY("taskbar state %s", taskbarState & 1 ? "auto-hide" : "always visible");
    return 1;
}

int EnumDisplayMonitors(void *hdc, RECT *clip, MONITORENUMPROC callback, intptr_t data)
{
    for (intptr_t i = 0; i < 2; i++)
        if (!callback((void *)(i + 1), hdc, &monitors[i], data)) return 0;
    return 1;
}

int GetMonitorInfo(void *monitor, MONITORINFOEX *info)
{
    intptr_t i = (intptr_t)monitor - 1;
    if (i < 0 || i > 1) return 0;
    info->rcMonitor = info->rcWork = monitors[i];
    info->dwFlags = i == 0; /* MONITORINFOF_PRIMARY */
    snprintf(info->szDevice, sizeof info->szDevice, "\\\\.\\DISPLAY%d", (int)i + 1);
    return 1;
}

intptr_t SetWindowLongPtr(void *hWnd, int index, intptr_t value)
{
    if (hWnd != MAIN_WINDOW || index != -4) return 0; /* GWLP_WNDPROC */
    WNDPROC old = windowProc;
    windowProc = (WNDPROC)value;
    SAY("window procedure replaced");
    return (intptr_t)old;
}

intptr_t CallWindowProc(WNDPROC proc, void *hWnd, unsigned msg, uintptr_t wParam, intptr_t lParam)
{
    return proc(hWnd, msg, wParam, lParam);
}

intptr_t SendMessage(void *hWnd, unsigned msg, uintptr_t wParam, intptr_t lParam)
{
    return hWnd == MAIN_WINDOW ? windowProc(hWnd, msg, wParam, lParam) : 0;
}
