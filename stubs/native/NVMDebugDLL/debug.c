/*
 * Stand-in for NVMDebugDLL.dll (see nvm.h): memories, breakpoints and the run engine of the debugger.
 * It runs no NVM code. The loaded file is the code memory (ROM); a run moves the PC only to the
 * addresses that the debugger gives (a breakpoint, a run-to address, the end of a step range) and
 * reports the stop later from its own thread. A PC at or past the end of the loaded file means that
 * the program has ended.
 */
#include <stdio.h>
#include <string.h>
#include "nvm.h"

/* MemoryType and RunMode of NVMDebuggerWrapper.cs */
enum { MEM_AUTO, MEM_RAM, MEM_ROM, MEM_CONST, MEM_E2P, MEM_STACK };
enum { RUN_FREE, RUN_B, RUN_TO, RUN_STEPINSIDE, RUN_STEPOVER, RUN_PAUSE };

#define MAX_BREAKPOINTS 16
#define MAIN_TASK 2         /* the task of an application: the one of a plain .sym */

/* TAppDebugInfo of NVMDebuggerWrapper.cs (Pack=1, 72 bytes) */
struct app_debug_info {
    uint32_t InvalidODEAccess, E2PReadCount, E2PWriteCount, InstructionCount;
    uint32_t CanSpeed, Com1Speed, Com2Speed, Com3Speed;
    uint8_t Com1Flags, Com2Flags, Com3Flags, Free1;
    uint16_t Com1Timeout, Com2Timeout, Com3Timeout, Free2;
    uint8_t HWError, BreakOnInvalidODE, TaskID, ThreadID;
    uint32_t MaxStack, AppPC, AppSP, AppMP, AppSP0;
    uint8_t LanguageMux, Free3, Free4, Free5;
} __attribute__((packed));
_Static_assert(sizeof(struct app_debug_info) == 72, "TAppDebugInfo is 72 bytes");

static unsigned char ram[0x10000], rom[0x10000], e2p[0x1000], stack[0x1000];
static int code_size;       /* bytes of the loaded file in rom */
static int task_id;         /* the current thread: 0 until an application is loaded */
static int pc;
static int fresh;           /* reset and not run yet: a breakpoint at the PC stops too */
static int status = errNVMInit;     /* the last event: errNVMOk while running */
static int bp_set[MAX_BREAKPOINTS], bp_task[MAX_BREAKPOINTS], bp_addr[MAX_BREAKPOINTS];

/* the run thread and its one pending request */
static pthread_t runner;
static int runner_started, runner_quit;
static pthread_cond_t run_cond = PTHREAD_COND_INITIALIZER;
static int req_pending, req_mode, req_addr, req_len;

void debug_reset(void)
{
    memset(ram, 0, sizeof ram);
    memset(stack, 0, sizeof stack);
    pc = 0;
    fresh = 1;
    req_pending = 0;
}

/* the bytes of a memory at addr (frame: the stack frame for MEM_STACK), or NULL outside it */
unsigned char *debug_memory(int type, int addr, int len, int frame)
{
    unsigned char *m;
    int size;
    switch (type) {
    case MEM_AUTO: case MEM_RAM: m = ram; size = sizeof ram; break;
    case MEM_ROM: case MEM_CONST: m = rom; size = sizeof rom; break;
    case MEM_E2P: m = e2p; size = sizeof e2p; break;
    case MEM_STACK: m = stack; size = sizeof stack; addr += frame; break;
    default: return NULL;
    }
    if (addr < 0 || len < 0 || addr + len > size)
        return NULL;
    return m + addr;
}

/* moves the PC as the run mode asks; returns the event to report (nvm_lock held) */
static int run_once(int mode, int addr, int len)
{
    int i, stop = -1;
    switch (mode) {
    case RUN_TO:
        stop = addr;
        /* fall through: an enabled breakpoint on the way stops it first */
    case RUN_B:
        for (i = 0; i < MAX_BREAKPOINTS; i++)
            if (bp_set[i] && bp_task[i] == task_id && (bp_addr[i] > pc || (fresh && bp_addr[i] == pc))
                && (stop < 0 || bp_addr[i] < stop))
                stop = bp_addr[i];
        break;
    case RUN_STEPINSIDE: case RUN_STEPOVER: stop = addr + len; break;
    case RUN_PAUSE: stop = pc; break;
    }
    fresh = 0;
    if (stop < 0 || (mode != RUN_PAUSE && stop >= code_size)) {
        pc = code_size;
        return errNVMTerminated;
    }
    pc = stop;
    return errNVMBreakpoint;
}

static void *run_thread(void *arg)
{
    pthread_mutex_lock(&nvm_lock);
    for (;;) {
        int event, task, at;
        while (!req_pending && !runner_quit)
            pthread_cond_wait(&run_cond, &nvm_lock);
        if (runner_quit)
            break;
        req_pending = 0;
        event = status = run_once(req_mode, req_addr, req_len);
        task = task_id;
        at = pc;
        pthread_mutex_unlock(&nvm_lock);
        nvm_log(50, "thread %d stopped at PC %d: event %d", task, at, event);
        nvm_status(task, event);
        pthread_mutex_lock(&nvm_lock);
    }
    pthread_mutex_unlock(&nvm_lock);
    return arg;
}

void debug_done(void)
{
    int started;
    pthread_mutex_lock(&nvm_lock);
    started = runner_started;
    runner_started = 0;
    runner_quit = 1;
    req_pending = 0;
    pthread_cond_signal(&run_cond);
    pthread_mutex_unlock(&nvm_lock);
    if (started && !pthread_equal(runner, pthread_self()))
        pthread_join(runner, NULL);
}

EXPORT int LoadBin(const char *path)
{
    FILE *f = fopen(path, "rb");
    if (!f) {
        nvm_log(10, "cannot open %s", path);
        return -1;
    }
    pthread_mutex_lock(&nvm_lock);
    memset(rom, 0, sizeof rom);
    code_size = (int)fread(rom, 1, sizeof rom, f);
    task_id = MAIN_TASK;
    debug_reset();
    pthread_mutex_unlock(&nvm_lock);
    fclose(f);
    nvm_log(30, "loaded %s (%d bytes)", path, code_size);
    return 0;
}

EXPORT int GetThreadID(void)
{
    return task_id;
}

EXPORT int SetThreadID(int id)
{
    return task_id && id == task_id ? 0 : -1;
}

EXPORT int SetBreakpoint(int index, int task, int addr)
{
    if (index < 0 || index >= MAX_BREAKPOINTS || addr < 0)
        return -1;
    pthread_mutex_lock(&nvm_lock);
    debug_breakpoint(index, task, addr);
    pthread_mutex_unlock(&nvm_lock);
    return 0;
}

/* sets breakpoint index (nvm_lock held); a negative addr clears it */
void debug_breakpoint(int index, int task, int addr)
{
    bp_set[index] = addr >= 0;
    bp_task[index] = task;
    bp_addr[index] = addr;
}

EXPORT int GetMaxBreakpoints(void)
{
    return MAX_BREAKPOINTS;
}

EXPORT void ClearAllBreakpoints(void)
{
    int i;
    pthread_mutex_lock(&nvm_lock);
    for (i = 0; i < MAX_BREAKPOINTS; i++)
        bp_set[i] = 0;
    pthread_mutex_unlock(&nvm_lock);
}

EXPORT int GetAppPC(void)
{
    return pc;
}

EXPORT int GetAppStatus(void)
{
    return status;
}

EXPORT int WriteMemory(int type, int addr, int len, const unsigned char *buf)
{
    unsigned char *m;
    pthread_mutex_lock(&nvm_lock);
    m = debug_memory(type, addr, len, 0);
    if (m)
        memcpy(m, buf, len);
    pthread_mutex_unlock(&nvm_lock);
    return m ? 0 : -1;
}

EXPORT int ReadBacktraceStack(int type, int addr, int len, unsigned char *buf, int sp0)
{
    unsigned char *m;
    pthread_mutex_lock(&nvm_lock);
    m = debug_memory(type, addr, len, sp0);
    if (m)
        memcpy(buf, m, len);
    pthread_mutex_unlock(&nvm_lock);
    return m != NULL;
}

/* reads a memory; a stack address is one of the current frame */
EXPORT int ReadMemory(int type, int addr, int len, unsigned char *buf)
{
    return ReadBacktraceStack(type, addr, len, buf, 0);
}

/* one frame: the current one, its stack frame at the bottom of the stack */
EXPORT int GetBacktrace(int max, int *pcs, int *frames)
{
    if (max < 1)
        return 0;
    pcs[0] = pc;
    frames[0] = 0;
    return 1;
}

EXPORT int ReadAppDebugInfo(struct app_debug_info *info, int size)
{
    if (size < (int)sizeof *info)
        return 0;
    memset(info, 0, sizeof *info);
    pthread_mutex_lock(&nvm_lock);
    info->TaskID = info->ThreadID = (uint8_t)task_id;
    info->MaxStack = sizeof stack;
    info->AppPC = pc;
    pthread_mutex_unlock(&nvm_lock);
    return sizeof *info;
}

/* runs as mode asks, returns at once; the stop is reported through the status callback */
EXPORT int Run(int mode, int addr, int len)
{
    int res;
    pthread_mutex_lock(&nvm_lock);
    res = debug_run(mode, addr, len);
    pthread_mutex_unlock(&nvm_lock);
    return res;
}

/* Run with nvm_lock held: 0 with no application loaded */
int debug_run(int mode, int addr, int len)
{
    if (!task_id)
        return 0;
    status = errNVMOk;
    req_mode = mode;
    req_addr = addr;
    req_len = len;
    req_pending = 1;
    if (!runner_started) {
        runner_quit = 0;
        runner_started = pthread_create(&runner, NULL, run_thread, NULL) == 0;
    }
    pthread_cond_signal(&run_cond);
    return 1;
}
