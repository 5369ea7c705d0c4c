/*
 * Stand-in for the parts of Windows' user32, gdi32 and kernel32 that GlowWindow and PopupWatcher
 * call. Windows' window manager is the host of the tray program; off Windows this plain
 * replacement lets that code run:
 *  - UpdateLayeredWindow writes one line a call to standard error, which is how a blink is seen.
 *  - The windows on screen are the lines of the text file named by STUB_WINDOWS,
 *    "<class> <process id> <width> <height> <extended style in hex>" each; a window's handle is its
 *    line number. No window is in front, and every window is at 96 DPI.
 *  - A process's image path is read from /proc/<pid>/exe.
 * The tray program's AlimBlink.exe.config maps user32.dll, gdi32.dll and kernel32.dll here.
 */
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>

typedef int BOOL;
typedef uint16_t WCHAR;
typedef struct { int x, y; } POINT;
typedef struct { int cx, cy; } SIZE;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { uint8_t op, flags, alpha, format; } BLENDFUNCTION;
typedef BOOL (*ENUMPROC)(void *window, void *param);

typedef struct {
    char class_name[256];
    unsigned pid;
    int width, height;
    unsigned ex_style;
} WINDOW;

#define GWL_EXSTYLE (-20)

/* ---- user32: layered windows ------------------------------------------------------------- */

BOOL UpdateLayeredWindow(void *window, void *screen, POINT *pos, SIZE *size, void *source,
                         POINT *source_pos, int key, BLENDFUNCTION *blend, int flags)
{
    if (pos && size)
        fprintf(stderr, "UpdateLayeredWindow %p at %d,%d size %dx%d\n", window, pos->x, pos->y, size->cx, size->cy);
    else
        fprintf(stderr, "UpdateLayeredWindow %p alpha %d\n", window, blend ? blend->alpha : 255);
    return 1;
}

BOOL ShowWindow(void *window, int command) { return 1; }

/* Device contexts are only passed along by the callers, so any distinct non-null value serves. */
static intptr_t next_dc = 0x100;

void *GetDC(void *window) { return (void *)next_dc++; }
int ReleaseDC(void *window, void *dc) { return 1; }

/* ---- gdi32 ------------------------------------------------------------------------------- */

void *CreateCompatibleDC(void *dc) { return (void *)next_dc++; }
/* A new memory DC holds a stock 1x1 bitmap; this handle stands for it. */
void *SelectObject(void *dc, void *object) { return (void *)0x1; }
BOOL DeleteObject(void *object) { return 1; }
BOOL DeleteDC(void *dc) { return 1; }

/* ---- user32: the windows on screen ------------------------------------------------------- */

static int parse_window(const char *line, WINDOW *window)
{
    return sscanf(line, "%255s %u %d %d %x", window->class_name, &window->pid,
                  &window->width, &window->height, &window->ex_style) == 5;
}

/* Reads line number `handle` of the STUB_WINDOWS file; 0 when there is no such window. */
static int read_window(intptr_t handle, WINDOW *window)
{
    const char *path = getenv("STUB_WINDOWS");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[512];
    intptr_t number = 0;
    int found = 0;
    if (!file) return 0;
    while (fgets(line, sizeof line, file)) {
        if (++number != handle) continue;
        found = parse_window(line, window);
        break;
    }
    fclose(file);
    return found;
}

BOOL EnumWindows(ENUMPROC callback, void *param)
{
    const char *path = getenv("STUB_WINDOWS");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[512];
    intptr_t handle = 0;
    WINDOW window;
    if (!file) return 1;
    while (fgets(line, sizeof line, file)) {
        handle++;
        if (parse_window(line, &window) && !callback((void *)handle, param)) break;
    }
    fclose(file);
    return 1;
}

BOOL IsWindowVisible(void *handle)
{
    WINDOW window;
    return read_window((intptr_t)handle, &window);
}

/* UTF-8 to UTF-16, cut to fit `size` units with the closing null; returns the units written. */
static int to_utf16(const char *text, WCHAR *out, int size)
{
    const unsigned char *s = (const unsigned char *)text;
    int n = 0;
    while (*s && n < size - 1) {
        uint32_t c = *s++;
        int extra = c >= 0xF0 ? 3 : c >= 0xE0 ? 2 : c >= 0xC0 ? 1 : 0;
        if (extra) c &= 0x3F >> extra;
        while (extra-- > 0 && (*s & 0xC0) == 0x80) c = (c << 6) | (*s++ & 0x3F);
        if (c >= 0x10000) {
            if (n + 2 > size - 1) break;
            c -= 0x10000;
            out[n++] = (WCHAR)(0xD800 + (c >> 10));
            out[n++] = (WCHAR)(0xDC00 + (c & 0x3FF));
        } else {
            out[n++] = (WCHAR)c;
        }
    }
    if (size > 0) out[n] = 0;
    return n;
}

int GetClassName(void *handle, WCHAR *name, int size)
{
    WINDOW window;
    if (!read_window((intptr_t)handle, &window)) return 0;
    return to_utf16(window.class_name, name, size);
}

unsigned GetWindowThreadProcessId(void *handle, unsigned *pid)
{
    WINDOW window;
    if (!read_window((intptr_t)handle, &window)) return 0;
    if (pid) *pid = window.pid;
    return window.pid;
}

BOOL GetWindowRect(void *handle, RECT *rect)
{
    WINDOW window;
    if (!read_window((intptr_t)handle, &window)) return 0;
    rect->left = rect->top = 0;
    rect->right = window.width;
    rect->bottom = window.height;
    return 1;
}

void *GetForegroundWindow(void) { return NULL; }

unsigned GetDpiForWindow(void *handle) { return 96; }

int GetWindowLong(void *handle, int index)
{
    WINDOW window;
    if (index != GWL_EXSTYLE || !read_window((intptr_t)handle, &window)) return 0;
    return (int)window.ex_style;
}

/* ---- kernel32: processes; a process handle is its id ------------------------------------- */

void *OpenProcess(int rights, BOOL inherit, unsigned pid)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%u", pid);
    return pid != 0 && access(path, F_OK) == 0 ? (void *)(intptr_t)pid : NULL;
}

BOOL QueryFullProcessImageName(void *process, int flags, WCHAR *name, int *size)
{
    char link[64], target[4096];
    ssize_t length;
    snprintf(link, sizeof link, "/proc/%u/exe", (unsigned)(intptr_t)process);
    length = readlink(link, target, sizeof target - 1);
    if (length < 0 || length >= *size) return 0;
    target[length] = 0;
    *size = to_utf16(target, name, *size);
    return 1;
}

BOOL CloseHandle(void *handle) { return 1; }
