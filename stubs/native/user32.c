/* Stand-in for Windows user32.dll: only the functions DorraVik imports, over a small in-process
   window table, plus StandIn* functions through which the host program and tests drive it.
   Not Windows. */
#include <pthread.h>
#include <stdlib.h>
#include <string.h>
#include <unistd.h>
#include "standin.h"

typedef intptr_t (*WNDPROC)(void *, uint32_t, intptr_t, intptr_t);
typedef struct { int x, y; } POINT;
typedef struct { int cx, cy; } SIZE;
typedef struct { int left, top, right, bottom; } RECT;
typedef struct { void *hwnd; uint32_t message; intptr_t wParam, lParam; uint32_t time; POINT pt; } MSG;
typedef struct { uint8_t BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; } BLENDFUNCTION;
typedef struct {
    uint32_t cbSize, style; WNDPROC lpfnWndProc; int cbClsExtra, cbWndExtra;
    void *hInstance, *hIcon, *hCursor, *hbrBackground;
    const uint16_t *lpszMenuName, *lpszClassName; void *hIconSm;
} WNDCLASSEXW;

#define MAX_WINDOWS 64
#define MAX_CLASSES 32
#define MAX_NAME 128

typedef struct {
    void *handle, *owner; uint16_t cls[MAX_NAME], title[MAX_NAME]; uint32_t pid;
    int x, y, width, height, iconic, visible; WNDPROC proc;
    int fx, fy, fw, fh, alpha, presents; uint8_t *pixels; /* last presented frame, top-down BGRA */
} Window;
typedef struct { uint16_t name[MAX_NAME]; WNDPROC proc; } Class;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static Window windows[MAX_WINDOWS];
static Class classes[MAX_CLASSES];
static intptr_t next_handle = 0x10010;
static void *foreground;
static uint8_t keys[256];
static POINT cursor = { -10000, -10000 };

static int u16len(const uint16_t *s) { int n = 0; while (s && s[n]) n++; return n; }
static int u16eq(const uint16_t *a, const uint16_t *b) { while (*a && *a == *b) a++, b++; return *a == *b; }
static int u16copy(uint16_t *dst, int max, const uint16_t *src) {
    int n = u16len(src);
    if (!dst || max <= 0) return 0;
    if (n > max - 1) n = max - 1;
    memcpy(dst, src, n * 2);
    dst[n] = 0;
    return n;
}

/* Call with the lock held. */
static Window *find(void *w) {
    for (int i = 0; w && i < MAX_WINDOWS; i++) if (windows[i].handle == w) return &windows[i];
    return 0;
}
static Class *find_class(const uint16_t *name) {
    if ((uintptr_t)name < 0x10000) /* an atom */
        return (uintptr_t)name >= 0xC000 && (uintptr_t)name < 0xC000 + MAX_CLASSES && classes[(uintptr_t)name - 0xC000].name[0]
            ? &classes[(uintptr_t)name - 0xC000] : 0;
    for (int i = 0; i < MAX_CLASSES; i++) if (classes[i].name[0] && u16eq(classes[i].name, name)) return &classes[i];
    return 0;
}
static void *add_window(const uint16_t *cls, const uint16_t *title, int pid, int x, int y, int w, int h, int visible, WNDPROC proc) {
    for (int i = 0; i < MAX_WINDOWS; i++) {
        Window *win = &windows[i];
        if (win->handle) continue;
        memset(win, 0, sizeof *win);
        win->handle = (void *)next_handle; next_handle += 4;
        u16copy(win->cls, MAX_NAME, cls); u16copy(win->title, MAX_NAME, title);
        win->pid = pid; win->x = x; win->y = y; win->width = w; win->height = h;
        win->visible = visible; win->proc = proc; win->alpha = 255;
        return win->handle;
    }
    return 0;
}

EXPORT short GetAsyncKeyState(int vk) {
    pthread_mutex_lock(&lock);
    short down = vk >= 0 && vk < 256 && keys[vk] ? (short)0x8000 : 0;
    pthread_mutex_unlock(&lock);
    return down;
}

EXPORT void *GetForegroundWindow(void) {
    pthread_mutex_lock(&lock); void *w = foreground; pthread_mutex_unlock(&lock);
    return w;
}

EXPORT int SetForegroundWindow(void *w) {
    pthread_mutex_lock(&lock);
    int ok = find(w) != 0;
    if (ok) foreground = w;
    pthread_mutex_unlock(&lock);
    return ok;
}

EXPORT uint32_t GetWindowThreadProcessId(void *w, uint32_t *pid) {
    pthread_mutex_lock(&lock);
    Window *win = find(w);
    if (pid) *pid = win ? win->pid : 0;
    pthread_mutex_unlock(&lock);
    return win ? 1 : 0;
}

EXPORT int IsWindow(void *w) { pthread_mutex_lock(&lock); int r = find(w) != 0; pthread_mutex_unlock(&lock); return r; }

EXPORT int IsIconic(void *w) {
    pthread_mutex_lock(&lock); Window *win = find(w); int r = win && win->iconic; pthread_mutex_unlock(&lock);
    return r;
}

EXPORT int ShowWindow(void *w, int cmd) {
    pthread_mutex_lock(&lock);
    Window *win = find(w);
    int was = win && win->visible;
    if (win) { win->visible = cmd != 0; if (cmd == 9) win->iconic = 0; }
    pthread_mutex_unlock(&lock);
    return was;
}

EXPORT int EnumWindows(int (*cb)(void *, intptr_t), intptr_t lparam) {
    void *snapshot[MAX_WINDOWS]; int n = 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; i < MAX_WINDOWS; i++) if (windows[i].handle) snapshot[n++] = windows[i].handle;
    pthread_mutex_unlock(&lock);
    for (int i = 0; i < n; i++) if (!cb(snapshot[i], lparam)) break;
    return 1;
}

static int copy_name(void *w, uint16_t *buf, int max, int title) {
    pthread_mutex_lock(&lock);
    Window *win = find(w);
    int n = win ? u16copy(buf, max, title ? win->title : win->cls) : 0;
    if (!win && buf && max > 0) buf[0] = 0;
    pthread_mutex_unlock(&lock);
    return n;
}
EXPORT int GetWindowTextW(void *w, uint16_t *buf, int max) { return copy_name(w, buf, max, 1); }
EXPORT int GetClassNameW(void *w, uint16_t *buf, int max) { return copy_name(w, buf, max, 0); }

EXPORT uint16_t RegisterClassExW(const WNDCLASSEXW *wc) {
    uint16_t atom = 0;
    if (!wc || (uintptr_t)wc->lpszClassName < 0x10000 || !wc->lpszClassName[0]) return 0;
    pthread_mutex_lock(&lock);
    for (int i = 0; !find_class(wc->lpszClassName) && i < MAX_CLASSES; i++)
        if (!classes[i].name[0]) {
            u16copy(classes[i].name, MAX_NAME, wc->lpszClassName);
            classes[i].proc = wc->lpfnWndProc;
            atom = 0xC000 + i;
            break;
        }
    pthread_mutex_unlock(&lock);
    return atom;
}

EXPORT int UnregisterClassW(const uint16_t *name, void *instance) {
    (void)instance;
    pthread_mutex_lock(&lock);
    Class *c = find_class(name);
    if (c) memset(c, 0, sizeof *c);
    pthread_mutex_unlock(&lock);
    return c != 0;
}

EXPORT void *CreateWindowExW(uint32_t exStyle, const uint16_t *className, const uint16_t *title, uint32_t style,
                             int x, int y, int w, int h, void *parent, void *menu, void *instance, void *param) {
    (void)exStyle; (void)style; (void)menu; (void)instance; (void)param;
    void *handle = 0;
    pthread_mutex_lock(&lock);
    Class *c = find_class(className);
    if (c) handle = add_window(c->name, title, getpid(), x, y, w, h, 0, c->proc);
    if (handle) find(handle)->owner = parent;
    pthread_mutex_unlock(&lock);
    return handle;
}

EXPORT int DestroyWindow(void *w) {
    pthread_mutex_lock(&lock);
    Window *win = find(w);
    WNDPROC proc = win ? win->proc : 0;
    pthread_mutex_unlock(&lock);
    if (!win) return 0;
    if (proc) proc(w, 0x0002 /* WM_DESTROY */, 0, 0);
    pthread_mutex_lock(&lock);
    if ((win = find(w))) { free(win->pixels); memset(win, 0, sizeof *win); }
    if (foreground == w) foreground = 0;
    pthread_mutex_unlock(&lock);
    return 1;
}

EXPORT intptr_t DefWindowProcW(void *w, uint32_t msg, intptr_t wp, intptr_t lp) { (void)w; (void)msg; (void)wp; (void)lp; return 0; }

/* There is no message queue: nothing is ever posted. */
EXPORT int PeekMessageW(MSG *msg, void *w, uint32_t first, uint32_t last, uint32_t remove) {
    (void)msg; (void)w; (void)first; (void)last; (void)remove; return 0;
}
EXPORT int TranslateMessage(const MSG *msg) { (void)msg; return 0; }

EXPORT intptr_t DispatchMessageW(const MSG *msg) {
    if (!msg) return 0;
    pthread_mutex_lock(&lock);
    Window *win = find(msg->hwnd);
    WNDPROC proc = win ? win->proc : 0;
    pthread_mutex_unlock(&lock);
    return proc ? proc(msg->hwnd, msg->message, msg->wParam, msg->lParam) : 0;
}

EXPORT intptr_t SetWindowLongPtrW(void *w, int index, intptr_t value) {
    intptr_t old = 0;
    pthread_mutex_lock(&lock);
    Window *win = find(w);
    if (win && index == -8 /* GWLP_HWNDPARENT */) { old = (intptr_t)win->owner; win->owner = (void *)value; }
    pthread_mutex_unlock(&lock);
    return old;
}

EXPORT int GetClientRect(void *w, RECT *r) {
    pthread_mutex_lock(&lock);
    Window *win = find(w);
    if (win && r) { r->left = r->top = 0; r->right = win->width; r->bottom = win->height; }
    pthread_mutex_unlock(&lock);
    return win && r;
}

EXPORT int ClientToScreen(void *w, POINT *p) {
    pthread_mutex_lock(&lock);
    Window *win = find(w);
    if (win && p) { p->x += win->x; p->y += win->y; }
    pthread_mutex_unlock(&lock);
    return win && p;
}

EXPORT int GetCursorPos(POINT *p) {
    if (!p) return 0;
    pthread_mutex_lock(&lock); *p = cursor; pthread_mutex_unlock(&lock);
    return 1;
}

/* The screen DC is a pseudo handle; it is never dereferenced. */
EXPORT void *GetDC(void *w) { (void)w; return (void *)(intptr_t)0x5C0EE4; }
EXPORT int ReleaseDC(void *w, void *dc) { (void)w; (void)dc; return 1; }

EXPORT int UpdateLayeredWindow(void *w, void *hdcDst, POINT *pptDst, SIZE *psize, void *hdcSrc, POINT *pptSrc,
                               uint32_t key, BLENDFUNCTION *blend, uint32_t flags) {
    (void)hdcDst; (void)key; (void)flags;
    const StandInDC *dc = hdcSrc;
    const StandInBitmap *bm = 0;
    int sx = pptSrc ? pptSrc->x : 0, sy = pptSrc ? pptSrc->y : 0;
    if (hdcSrc) { /* The source must be a DIB selected into a stand-in DC, large enough for the copy. */
        if (!psize || dc->magic != STANDIN_DC_MAGIC || !(bm = dc->bitmap) || bm->magic != STANDIN_BITMAP_MAGIC
            || !bm->bits || psize->cx <= 0 || psize->cy <= 0 || sx < 0 || sy < 0
            || sx + psize->cx > bm->width || sy + psize->cy > bm->height) return 0;
    }
    pthread_mutex_lock(&lock);
    Window *win = find(w);
    if (win && bm) {
        uint8_t *pixels = realloc(win->pixels, (size_t)psize->cx * psize->cy * 4);
        if (!pixels) win = 0;
        else {
            for (int row = 0; row < psize->cy; row++) {
                int src_row = bm->top_down ? sy + row : bm->height - 1 - (sy + row);
                memcpy(pixels + (size_t)row * psize->cx * 4, bm->bits + ((size_t)src_row * bm->width + sx) * 4, (size_t)psize->cx * 4);
            }
            win->pixels = pixels;
            win->fw = win->width = psize->cx;
            win->fh = win->height = psize->cy;
        }
    }
    if (win) {
        if (pptDst) { win->x = pptDst->x; win->y = pptDst->y; }
        win->fx = win->x; win->fy = win->y;
        if (blend) win->alpha = blend->SourceConstantAlpha;
        win->presents++;
    }
    pthread_mutex_unlock(&lock);
    return win != 0;
}

/* ---- Host control functions (not in Windows). ---- */

EXPORT void *StandInCreateWindow(const uint16_t *className, const uint16_t *title, int pid, int x, int y, int width, int height) {
    pthread_mutex_lock(&lock);
    void *w = add_window(className, title, pid, x, y, width, height, 1, 0);
    pthread_mutex_unlock(&lock);
    return w;
}

EXPORT void StandInSetForeground(void *w) { pthread_mutex_lock(&lock); foreground = w; pthread_mutex_unlock(&lock); }

EXPORT void StandInSetKey(int vk, int down) {
    pthread_mutex_lock(&lock); if (vk >= 0 && vk < 256) keys[vk] = down != 0; pthread_mutex_unlock(&lock);
}

EXPORT int StandInFrame(void *w, int *x, int *y, int *width, int *height, int *alpha, int *visible, uint8_t *pixels, int capacity) {
    pthread_mutex_lock(&lock);
    Window none = { 0 }, *win = find(w);
    if (!win) win = &none;
    if (x) *x = win->fx;
    if (y) *y = win->fy;
    if (width) *width = win->fw;
    if (height) *height = win->fh;
    if (alpha) *alpha = win->alpha;
    if (visible) *visible = win->visible;
    size_t n = (size_t)win->fw * win->fh * 4;
    if (pixels && capacity > 0 && win->pixels) memcpy(pixels, win->pixels, n < (size_t)capacity ? n : (size_t)capacity);
    int presents = win->presents;
    pthread_mutex_unlock(&lock);
    return presents;
}
