// Stand-in for Windows' input system (user32.dll and the two kernel32.dll calls), so that the helper
// runs under Mono here: only the calls that src/VoiceInputWindows.cs imports. Input events come from
// the file named by USER32_INPUT, one a line: "key <message> <scanCode> [flags]" or
// "mouse <message> <mouseData> [flags]", with "lost " before either for an event that no hook sees.
// Built by stubs/run into libuser32.so, which Mono loads as user32.dll and, through LD_PRELOAD, as
// kernel32.dll too.
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <sys/syscall.h>
#include <time.h>
#include <unistd.h>

typedef intptr_t (*Hook)(int code, uintptr_t message, intptr_t data);
typedef void (*TimerProc)(void *window, unsigned message, uintptr_t timer, unsigned time);
typedef struct { int x, y; } Point;
typedef struct { void *window; unsigned message; uintptr_t wparam; intptr_t lparam; unsigned time; Point position; unsigned private_; } Message;
typedef struct { unsigned virtual_key, scan_code, flags, time; uintptr_t extra; } Keyboard;
typedef struct { Point position; unsigned data, flags, time; uintptr_t extra; } Mouse;
enum { KeyboardHook = 13, MouseHook = 14, Quit = 0x12, Timer = 0x113, Queued = 16 };
enum { KeyDown = 256, KeyUp = 257, SysKeyDown = 260, SysKeyUp = 261, MiddleDown = 519, MiddleUp = 520, ExtraDown = 523, ExtraUp = 524 };

static Hook keyboard, mouse;
static FILE *input;
static char down[256];
static TimerProc timer;
static unsigned interval;
static long due;
static Message posted[Queued];
static int count;
static pthread_mutex_t lock = PTHREAD_MUTEX_INITIALIZER;
static pthread_cond_t wake = PTHREAD_COND_INITIALIZER;

static long now(void) { struct timespec t; clock_gettime(CLOCK_MONOTONIC, &t); return t.tv_sec * 1000L + t.tv_nsec / 1000000; }
// Scan code to virtual key by a US layout; row holds the letters of scan codes 16 to 50.
static unsigned layout(unsigned scan) {
    static const char row[] = "QWERTYUIOP\0\0\0\0ASDFGHJKL\0\0\0\0\0ZXCVBNM";
    if (scan >= 16 && scan <= 50 && row[scan - 16]) return row[scan - 16];
    if (scan >= 2 && scan <= 11) return scan == 11 ? '0' : '0' + scan - 1;
    if (scan >= 59 && scan <= 68) return 0x70 + scan - 59;
    switch (scan) { case 87: return 0x7A; case 88: return 0x7B; case 57: return 0x20; case 58: return 0x14; case 41: return 0xC0;
    case 42: case 54: return 0x10; case 29: return 0x11; case 56: return 0x12; case 91: return 0x5B; case 92: return 0x5C; }
    return 0;
}
// The hook sees the event before the key state changes, as a low-level hook does on Windows.
static void event(char *line, int deliver) {
    char kind[8]; long message, value, flags = 0;
    if (strncmp(line, "lost ", 5) == 0) { deliver = 0; line += 5; }
    if (sscanf(line, "%7s %li %li %li", kind, &message, &value, &flags) < 3) return;
    if (strcmp(kind, "key") == 0) {
        Keyboard hook = { layout(value), value, flags, now(), 0 };
        if (deliver && keyboard) keyboard(0, message, (intptr_t)&hook);
        if (hook.virtual_key && (message == KeyDown || message == SysKeyDown || message == KeyUp || message == SysKeyUp)) down[hook.virtual_key] = message == KeyDown || message == SysKeyDown;
    } else if (strcmp(kind, "mouse") == 0) {
        Mouse hook = { { 0, 0 }, value, flags, now(), 0 };
        if (deliver && mouse) mouse(0, message, (intptr_t)&hook);
        if (message == MiddleDown || message == MiddleUp) down[4] = message == MiddleDown;
        if ((message == ExtraDown || message == ExtraUp) && (value >> 16 == 1 || value >> 16 == 2)) down[4 + (value >> 16)] = message == ExtraDown;
    }
}
// Reads the complete lines appended since the last read; a line still being written waits.
static void poll_input(int deliver) {
    char line[256]; long at; const char *path = getenv("USER32_INPUT");
    if (!input && (!path || !(input = fopen(path, "r")))) return;
    while (at = ftell(input), fgets(line, sizeof line, input)) if (strchr(line, '\n')) event(line, deliver); else { fseek(input, at, SEEK_SET); break; }
    clearerr(input);
}

// Lines already in the file when the first hook is installed happened before the helper started.
void *SetWindowsHookEx(int kind, Hook callback, void *module, unsigned thread) {
    if (kind != KeyboardHook && kind != MouseHook) return NULL;
    if (!input) poll_input(0);
    if (kind == KeyboardHook) keyboard = callback; else mouse = callback;
    return (void *)(intptr_t)kind;
}
int UnhookWindowsHookEx(void *hook) {
    Hook *slot = (intptr_t)hook == KeyboardHook ? &keyboard : (intptr_t)hook == MouseHook ? &mouse : NULL;
    if (!slot || !*slot) return 0;
    *slot = NULL; return 1;
}
intptr_t CallNextHookEx(void *hook, int code, uintptr_t message, intptr_t data) { return 0; }
uintptr_t SetTimer(void *window, uintptr_t id, unsigned milliseconds, TimerProc callback) { timer = callback; interval = milliseconds; due = now() + milliseconds; return 1; }
int KillTimer(void *window, uintptr_t id) { if (!timer) return 0; timer = NULL; return 1; }
int PeekMessage(Message *message, void *window, unsigned min, unsigned max, unsigned remove) { return 0; }
int PostThreadMessage(unsigned thread, unsigned message, uintptr_t wparam, intptr_t lparam) {
    pthread_mutex_lock(&lock);
    int room = count < Queued;
    if (room) { posted[count++] = (Message){ NULL, message, wparam, lparam, now(), { 0, 0 }, 0 }; pthread_cond_signal(&wake); }
    pthread_mutex_unlock(&lock);
    return room;
}
// Waits until there is work: input lines go to the hooks first, then a due timer, then a posted message.
int GetMessage(Message *message, void *window, unsigned min, unsigned max) {
    for (;;) {
        // A message counted before the file is read comes back only after the lines written before it.
        pthread_mutex_lock(&lock); int waiting = count; pthread_mutex_unlock(&lock);
        poll_input(1);
        long time = now();
        if (timer && time >= due) { due = time + interval; *message = (Message){ NULL, Timer, 1, (intptr_t)timer, time, { 0, 0 }, 0 }; return 1; }
        pthread_mutex_lock(&lock);
        if (waiting) { *message = posted[0]; memmove(posted, posted + 1, --count * sizeof *posted); pthread_mutex_unlock(&lock); return message->message != Quit; }
        long wait = timer && due - time < 10 ? due - time : 10; struct timespec until; clock_gettime(CLOCK_REALTIME, &until);
        until.tv_nsec += wait * 1000000; if (until.tv_nsec >= 1000000000) { until.tv_sec++; until.tv_nsec -= 1000000000; }
        if (!count) pthread_cond_timedwait(&wake, &lock, &until);
        pthread_mutex_unlock(&lock);
    }
}
int TranslateMessage(Message *message) { return 0; }
intptr_t DispatchMessage(Message *message) {
    if (message->message == Timer && message->lparam) ((TimerProc)message->lparam)(message->window, Timer, message->wparam, message->time);
    return 0;
}
short GetAsyncKeyState(int key) { return key >= 0 && key < 256 && down[key] ? (short)0x8000 : 0; }
unsigned MapVirtualKey(unsigned code, unsigned type) { return type == 1 ? layout(code) : 0; }
// Any non-zero handle serves: the hooks are set for every thread, so the module is not used.
void *GetModuleHandle(const char *name) { return &input; }
unsigned GetCurrentThreadId(void) { return (unsigned)syscall(SYS_gettid); }
