/* 替身：Windows 的 user32.dll 在 Mono/Linux 上不存在，这里只实现 BrateLix 调用的三个函数。
   构建时编译为 BrateLix.exe 旁的 libuser32.so，Mono 的 DllImport("user32.dll") 会找到它。 */
#include <pthread.h>
#include <stdint.h>
#include <stdlib.h>
#include <time.h>
#include <X11/Xlib.h>
#include <X11/extensions/scrnsaver.h>

typedef struct { uint32_t cbSize, dwTime; } LASTINPUTINFO;

static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static uint16_t *names[0x4000];
static int count;

static int same(const uint16_t *a, const uint16_t *b) {
    while (*a && *a == *b) a++, b++;
    return *a == *b;
}

/* 同一进程内同名返回同一个号，从 0xC000 起编号 */
int RegisterWindowMessage(const uint16_t *name) {
    int i, n = 0;
    if (!name || !*name) return 0;
    pthread_mutex_lock(&lock);
    for (i = 0; i < count && !same(names[i], name); i++) ;
    if (i == count && count < 0x4000) {
        while (name[n++]) ;
        names[count] = malloc(n * sizeof(uint16_t));
        for (n = 0; (names[count][n] = name[n]); n++) ;
        count++;
    }
    pthread_mutex_unlock(&lock);
    return i < count ? 0xC000 + i : 0;
}

/* X 显示器的真实空闲时间，换算到 Environment.TickCount 的时钟（开机以来的毫秒） */
int GetLastInputInfo(LASTINPUTINFO *info) {
    int ev, err, ok = 0;
    struct timespec ts;
    XScreenSaverInfo *ss;
    Display *d = XOpenDisplay(NULL);
    if (!d) return 0;
    if (XScreenSaverQueryExtension(d, &ev, &err) && (ss = XScreenSaverAllocInfo())) {
        if (XScreenSaverQueryInfo(d, DefaultRootWindow(d), ss)) {
            clock_gettime(CLOCK_MONOTONIC, &ts);
            info->dwTime = (uint32_t)((uint64_t)ts.tv_sec * 1000 + ts.tv_nsec / 1000000 - ss->idle);
            ok = 1;
        }
        XFree(ss);
    }
    XCloseDisplay(d);
    return ok;
}

/* 这里够不着别的进程的窗口 */
int PostMessage(void *hwnd, int msg, void *wparam, void *lparam) {
    return 0;
}
