/*
 * Stand-in for NVMDebugDLL.dll (see nvm.h): the controller's inputs, outputs, display and keys.
 * It runs no NVM code. The inputs are what WriteInputs/WriteIO set; the outputs follow them (each
 * DO mirrors its DI, each AO its AI, the three on-board LEDs DI 1-3, the keyboard LEDs and the
 * buzzer the pressed keys) and the display draws them: a box per DI in the top rows, a box per key
 * below, and a bar per AI (0..1000) in the rest. The running time counts from Init or Reset.
 */
#include <string.h>
#include "nvm.h"

/* IO_TYPE of NVMDebuggerWrapper.cs */
enum { IO_DI = 1, IO_DO = 2, IO_AI = 3, IO_AO = 4 };

#define NUM_IO 32
#define NUM_KEYS 6
#define DISPLAY_W 128
#define DISPLAY_H 64
#define DISPLAY_STRIDE 256

/* TMCXStatus of NVMDebuggerWrapper.cs (Pack=1) */
struct mcx_status {
    uint32_t CurrTime;
    uint16_t CurrTime_ms;
    uint8_t AIType[NUM_IO], AOType[NUM_IO];
    int32_t AIStatus[NUM_IO];
    uint8_t DIStatus[NUM_IO];
    int32_t AOStatus[NUM_IO];
    uint8_t DOStatus[NUM_IO];
    uint8_t Buzzer, OnboardLed[3];
    int32_t kbdLeds;
    uint8_t Brightness;
    uint8_t DisplayData[128 * DISPLAY_STRIDE];
} __attribute__((packed));
_Static_assert(sizeof(struct mcx_status) == 33167, "TMCXStatus is 33167 bytes");

static uint8_t di[NUM_IO];
static int32_t ai[NUM_IO];
static int keys;            /* bit k: key k (KEYS of NVMDebuggerWrapper.cs) is pressed */
static long long t0;        /* the start of the running time (ms) */

void io_reset(void)
{
    t0 = nvm_now_ms();
}

static long running_ms(void)
{
    return (long)(nvm_now_ms() - t0);
}

static void box(uint8_t *d, int x, int y, int w, int h)
{
    int r;
    for (r = y; r < y + h; r++)
        memset(d + r * DISPLAY_STRIDE + x, 1, w);
}

/* fills the status from the state (nvm_lock held) */
static void status(struct mcx_status *s)
{
    long ms = running_ms();
    int i;
    memset(s, 0, sizeof *s);
    s->CurrTime = (uint32_t)(ms / 1000);
    s->CurrTime_ms = (uint16_t)(ms % 1000);
    for (i = 0; i < NUM_IO; i++) {
        int v = ai[i] < 0 ? 0 : ai[i] > 1000 ? 1000 : ai[i];
        s->AIStatus[i] = s->AOStatus[i] = ai[i];
        s->DIStatus[i] = s->DOStatus[i] = di[i];
        if (di[i])
            box(s->DisplayData, i * 4, 0, 3, 6);
        box(s->DisplayData, i * 4, DISPLAY_H - v * 44 / 1000, 3, v * 44 / 1000);
    }
    for (i = 0; i < NUM_KEYS; i++)
        if (keys & (1 << i))
            box(s->DisplayData, i * 21, 9, 18, 8);
    for (i = 0; i < 3; i++)
        s->OnboardLed[i] = di[i];
    s->Buzzer = keys != 0;
    s->kbdLeds = keys;
    s->Brightness = 100;
}

EXPORT int ReadAppStatusInfo(struct mcx_status *s, int size)
{
    if (size < (int)sizeof *s)
        return 0;
    pthread_mutex_lock(&nvm_lock);
    status(s);
    pthread_mutex_unlock(&nvm_lock);
    return sizeof *s;
}

/* takes the inputs of the status: DIStatus and AIStatus */
EXPORT int WriteInputs(const struct mcx_status *s, int size)
{
    if (size < (int)sizeof *s)
        return 0;
    pthread_mutex_lock(&nvm_lock);
    memcpy(di, s->DIStatus, sizeof di);
    memcpy(ai, s->AIStatus, sizeof ai);
    pthread_mutex_unlock(&nvm_lock);
    return sizeof *s;
}

/* sets input addr (1..32); outputs can't be written: they follow the inputs */
EXPORT int WriteIO(int type, int addr, int data)
{
    if (addr < 1 || addr > NUM_IO || (type != IO_DI && type != IO_AI))
        return -1;
    pthread_mutex_lock(&nvm_lock);
    if (type == IO_DI)
        di[addr - 1] = data != 0;
    else
        ai[addr - 1] = data;
    pthread_mutex_unlock(&nvm_lock);
    return 0;
}

EXPORT int ReadIO(int type, int addr, int *data)
{
    if (addr < 1 || addr > NUM_IO || type < IO_DI || type > IO_AO)
        return -1;
    pthread_mutex_lock(&nvm_lock);
    *data = type == IO_DI || type == IO_DO ? di[addr - 1] : ai[addr - 1];
    pthread_mutex_unlock(&nvm_lock);
    return 0;
}

/* no application configures the I/O here: every type is 0 (none) */
EXPORT uint32_t ReadIOTypeConfig(int type, int addr, uint8_t *io_type, int *p1, int *p2)
{
    *io_type = 0;
    *p1 = *p2 = 0;
    return addr < 1 || addr > NUM_IO;
}

EXPORT uint32_t ReadRunningTime(uint32_t *sec, uint16_t *ms)
{
    long t;
    pthread_mutex_lock(&nvm_lock);
    t = running_ms();
    pthread_mutex_unlock(&nvm_lock);
    *sec = (uint32_t)(t / 1000);
    *ms = (uint16_t)(t % 1000);
    return 0;
}

/* copies the display, rows of 256 bytes a pixel each; returns the bytes copied */
EXPORT uint32_t ReadDisplayData(uint8_t *buf, int max)
{
    static struct mcx_status s;
    int n = max < (int)sizeof s.DisplayData ? max : (int)sizeof s.DisplayData;
    if (n <= 0)
        return 0;
    pthread_mutex_lock(&nvm_lock);
    status(&s);
    memcpy(buf, s.DisplayData, n);
    pthread_mutex_unlock(&nvm_lock);
    return n;
}

EXPORT int WriteKeyboard(uint8_t key, uint8_t pressed)
{
    if (key >= NUM_KEYS)
        return -1;
    pthread_mutex_lock(&nvm_lock);
    if (pressed)
        keys |= 1 << key;
    else
        keys &= ~(1 << key);
    pthread_mutex_unlock(&nvm_lock);
    nvm_log(30, "key %c %s", "UDXORL"[key], pressed ? "pressed" : "released");
    return 0;
}
