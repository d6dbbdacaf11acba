/* Stand-in for Windows' user32 under Mono: the entry points PelroTec reaches, on the X screen.
 * Monitors are the X screen; input goes in through XTest; desktops, wallpaper and clipboard
 * formats give the plain answers of a single, unlocked desktop. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>
#include <X11/Xlib.h>
#include <X11/extensions/XTest.h>

typedef struct { int32_t left, top, right, bottom; } RECT;
typedef struct { uint32_t cbSize; RECT rcMonitor, rcWork; uint32_t dwFlags; uint16_t szDevice[32]; } MONITORINFOEXW;
typedef int (*MONITORENUMPROC)(void *monitor, void *hdc, RECT *rect, void *data);
typedef struct { int32_t dx, dy; uint32_t mouseData, dwFlags, time; void *extra; } MOUSEINPUT;
typedef struct { uint16_t wVk, wScan; uint32_t dwFlags, time; void *extra; } KEYBDINPUT;
typedef struct { uint32_t type; union { MOUSEINPUT mi; KEYBDINPUT ki; } u; } INPUT;

static Display *dpy;
static Display *display(void) { if (!dpy) { XInitThreads(); dpy = XOpenDisplay(NULL); } return dpy; }

static void put_w(uint16_t *dst, int max, const char *s) {
    int i = 0;
    for (; s[i] && i < max - 1; i++) dst[i] = (unsigned char)s[i];
    dst[i] = 0;
}

static RECT screen_rect(void) {
    RECT r = { 0, 0, 1024, 768 };
    Display *d = display();
    if (d) { r.right = DisplayWidth(d, DefaultScreen(d)); r.bottom = DisplayHeight(d, DefaultScreen(d)); }
    return r;
}

int EnumDisplayMonitors(void *hdc, void *clip, MONITORENUMPROC proc, void *data) {
    RECT r = screen_rect();
    proc((void *)1, hdc, &r, data);
    return 1;
}

int GetMonitorInfoW(void *monitor, MONITORINFOEXW *info) {
    if (monitor != (void *)1) return 0;
    info->rcMonitor = info->rcWork = screen_rect();
    info->dwFlags = 1; /* MONITORINFOF_PRIMARY */
    if (info->cbSize >= sizeof(MONITORINFOEXW)) put_w(info->szDevice, 32, "\\\\.\\DISPLAY1");
    return 1;
}

int SetCursorPos(int x, int y) {
    Display *d = display();
    if (!d) return 0;
    XTestFakeMotionEvent(d, -1, x, y, 0);
    XFlush(d);
    return 1;
}

/* Set 1 scan codes (with the E0 prefix as "extended") to evdev key codes; X key code = evdev + 8. */
static int evdev(uint16_t scan, int extended) {
    if (!extended) {
        if (scan == 0x73) return 89;  /* KEY_RO */
        if (scan == 0x7D) return 124; /* KEY_YEN */
        return scan;
    }
    switch (scan) {
    case 0x1C: return 96;  case 0x1D: return 97;  case 0x35: return 98;  case 0x37: return 99;
    case 0x38: return 100; case 0x47: return 102; case 0x48: return 103; case 0x49: return 104;
    case 0x4B: return 105; case 0x4D: return 106; case 0x4F: return 107; case 0x50: return 108;
    case 0x51: return 109; case 0x52: return 110; case 0x53: return 111; case 0x5B: return 125;
    case 0x5C: return 126; case 0x5D: return 127;
    }
    return 0;
}

static void wheel(Display *d, int32_t delta, int up, int down) {
    int n = abs(delta) / 120;
    if (n == 0) n = 1;
    for (int i = 0; i < n; i++) {
        XTestFakeButtonEvent(d, delta > 0 ? up : down, True, 0);
        XTestFakeButtonEvent(d, delta > 0 ? up : down, False, 0);
    }
}

unsigned SendInput(unsigned count, INPUT *inputs, int size) {
    Display *d = display();
    if (!d) return 0;
    for (unsigned i = 0; i < count; i++) {
        INPUT *in = (INPUT *)((char *)inputs + (size_t)i * size);
        if (in->type == 0) {
            uint32_t f = in->u.mi.dwFlags;
            if (f & 0x0002) XTestFakeButtonEvent(d, 1, True, 0);
            if (f & 0x0004) XTestFakeButtonEvent(d, 1, False, 0);
            if (f & 0x0020) XTestFakeButtonEvent(d, 2, True, 0);
            if (f & 0x0040) XTestFakeButtonEvent(d, 2, False, 0);
            if (f & 0x0008) XTestFakeButtonEvent(d, 3, True, 0);
            if (f & 0x0010) XTestFakeButtonEvent(d, 3, False, 0);
            if (f & 0x0800) wheel(d, (int32_t)in->u.mi.mouseData, 4, 5);
            if (f & 0x1000) wheel(d, (int32_t)in->u.mi.mouseData, 7, 6);
        } else if (in->type == 1) {
            int code = evdev(in->u.ki.wScan, in->u.ki.dwFlags & 0x1);
            if (code) XTestFakeKeyEvent(d, code + 8, !(in->u.ki.dwFlags & 0x2), 0);
        }
    }
    XFlush(d);
    return count;
}

/* Xvfb has no keyboard or mouse of its own to block: the lock succeeds. */
int BlockInput(int block) { return 1; }

void *OpenInputDesktop(uint32_t flags, int inherit, uint32_t access) { return (void *)1; }
int SetThreadDesktop(void *desk) { return 1; }
int CloseDesktop(void *desk) { return 1; }

int GetUserObjectInformationW(void *obj, int index, uint16_t *info, uint32_t length, uint32_t *needed) {
    if (needed) *needed = 16;
    if (index != 2 || length < 16) return 0;
    put_w(info, length / 2, "Default");
    return 1;
}

/* The wallpaper of an X screen without a desktop is its plain background: none to save or restore. */
int SystemParametersInfoW(unsigned action, unsigned param, void *value, unsigned winini) {
    if (action == 0x0073 && value && param > 0) ((uint16_t *)value)[0] = 0;
    return 1;
}

static uint16_t formats[32][64];
unsigned RegisterClipboardFormatW(const uint16_t *name) {
    for (int i = 0; i < 32; i++) {
        if (formats[i][0] == 0) { int n = 0; while (name[n] && n < 63) { formats[i][n] = name[n]; n++; } formats[i][n] = 0; return 0xC000 + i; }
        int n = 0; while (name[n] && formats[i][n] == name[n]) n++;
        if (name[n] == 0 && formats[i][n] == 0) return 0xC000 + i;
    }
    return 0;
}

/* Only the cue banner of a text box is sent here; Mono's text boxes have none. */
intptr_t SendMessageW(void *hwnd, int msg, intptr_t wparam, const void *lparam) { return 0; }

/* Ctrl + Alt + Del, as keys on the X screen. */
void SendSAS(int asUser) {
    Display *d = display();
    if (!d) return;
    int keys[] = { 29 + 8, 56 + 8, 111 + 8 };
    for (int i = 0; i < 3; i++) XTestFakeKeyEvent(d, keys[i], True, 0);
    for (int i = 2; i >= 0; i--) XTestFakeKeyEvent(d, keys[i], False, 0);
    XFlush(d);
}
