/*
 * Stand-in for Windows, used outside Windows only: the six calls that NekoKeyLock.exe imports from
 * user32.dll and kernel32.dll. Windows with its keyboard and mouse is the host and is not rebuilt.
 * The keyboard and the mouse are the program's standard input, one event a line:
 *   down VK | up VK      a key (decimal virtual-key code), e.g. "down 65" for A
 *   mouse                the mouse
 * each with an optional last word "injected". Each event is handed to the kept hook, and one line
 * tells its answer: "blocked" where the hook returned nonzero, else "passed".
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

typedef intptr_t (*HookProc)(int code, intptr_t w, intptr_t l);

static HookProc hooks[2];           /* WH_KEYBOARD_LL (13), WH_MOUSE_LL (14) */
static intptr_t handles[2];
static intptr_t nextHandle = 1;
static uint32_t lastInput;

/* The milliseconds of Environment.TickCount under Mono. */
static uint32_t Ticks(void)
{
    struct timespec t;
    clock_gettime(CLOCK_MONOTONIC, &t);
    return (uint32_t)(t.tv_sec * 1000 + t.tv_nsec / 1000000);
}

__attribute__((constructor)) static void Loaded(void) { lastInput = Ticks(); }

/* Hands one event line to the kept hook: 1 blocked, 0 passed, -1 not an event. */
int HandInEvent(const char *line)
{
    char what[16] = "", a[16] = "", b[16] = "";
    sscanf(line, "%15s %15s %15s", what, a, b);
    int mouse = strcmp(what, "mouse") == 0, down = strcmp(what, "down") == 0;
    if (!mouse && !((down || strcmp(what, "up") == 0) && a[0] >= '0' && a[0] <= '9'))
        return -1;
    int injected = strcmp(mouse ? a : b, "injected") == 0;
    lastInput = Ticks();

    if (mouse) {
        struct { int32_t x, y; uint32_t data, flags, time; uintptr_t extra; } m = { 0 };
        m.flags = injected ? 1 : 0;
        m.time = lastInput;
        return hooks[1] && hooks[1](0, 0x200, (intptr_t)&m) != 0;
    }
    struct { uint32_t vk, scan, flags, time; uintptr_t extra; } k = { 0 };
    k.vk = (uint32_t)atoi(a);
    k.flags = injected ? 0x10 : 0;
    k.time = lastInput;
    return hooks[0] && hooks[0](0, down ? 0x100 : 0x101, (intptr_t)&k) != 0;
}

static void *ReadInput(void *unused)
{
    char line[256];
    while (fgets(line, sizeof line, stdin)) {
        int r = HandInEvent(line);
        if (r >= 0) {
            printf("%s\n", r ? "blocked" : "passed");
            fflush(stdout);
        }
    }
    return unused;
}

static void StartReader(void)
{
    pthread_t t;
    if (pthread_create(&t, NULL, ReadInput, NULL) == 0) pthread_detach(t);
}

intptr_t SetWindowsHookEx(int id, HookProc fn, intptr_t module, uint32_t thread)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    if (id != 13 && id != 14) return 0;
    hooks[id - 13] = fn;
    handles[id - 13] = nextHandle++;
    pthread_once(&once, StartReader);
    return handles[id - 13];
}

int UnhookWindowsHookEx(intptr_t h)
{
    for (int i = 0; i < 2; i++)
        if (h != 0 && handles[i] == h) { hooks[i] = NULL; handles[i] = 0; return 1; }
    return 0;
}

intptr_t CallNextHookEx(intptr_t h, int code, intptr_t w, intptr_t l) { return 0; }

typedef struct { uint32_t cbSize, dwTime; } LASTINPUTINFO;

int GetLastInputInfo(LASTINPUTINFO *i)
{
    i->dwTime = lastInput;
    return 1;
}

intptr_t GetModuleHandle(const void *name) { return 1; }

int SetProcessWorkingSetSize(intptr_t process, intptr_t min, intptr_t max) { return 1; }
