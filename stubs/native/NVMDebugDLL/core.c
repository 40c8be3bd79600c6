/* Stand-in for NVMDebugDLL.dll (see nvm.h): the session, the log, the status callback and the node id. */
#include <stdio.h>
#include <stdarg.h>
#include <string.h>
#include <time.h>
#include "nvm.h"

pthread_mutex_t nvm_lock = PTHREAD_MUTEX_INITIALIZER;
int nvm_session;
int nvm_comm_only;
int nvm_node_id = 1;

static status_callback on_status;
static log_callback on_log;
static FILE *log_file;
static int log_level = 80;

void nvm_log(int detail, const char *fmt, ...)
{
    char msg[512];
    va_list ap;
    if (detail > log_level)
        return;
    va_start(ap, fmt);
    vsnprintf(msg, sizeof msg, fmt, ap);
    va_end(ap);
    if (on_log)
        on_log(msg, (short)detail);
    if (log_file) {
        fprintf(log_file, "%s\n", msg);
        fflush(log_file);
    }
}

long long nvm_now_ms(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return ts.tv_sec * 1000LL + ts.tv_nsec / 1000000;
}

void nvm_status(int thread_id, int app_event)
{
    status_callback cb = on_status;
    if (cb && !nvm_comm_only)     /* communication only: the caller drives no simulation of its own */
        cb(thread_id, app_event);
}

EXPORT void Init(status_callback cb, int session, unsigned char comm_only)
{
    pthread_mutex_lock(&nvm_lock);
    on_status = cb;
    nvm_session = session;
    nvm_comm_only = comm_only;
    debug_reset();
    io_reset();
    comm_reset();
    pthread_mutex_unlock(&nvm_lock);
}

EXPORT void SetLog(log_callback cb, const char *file, short level)
{
    on_log = cb;
    log_level = level;
    if (log_file)
        fclose(log_file);
    log_file = file && *file ? fopen(file, "a") : NULL;
}

EXPORT void Done(void)
{
    debug_done();
    on_status = NULL;
    on_log = NULL;
}

EXPORT void Reset(void)
{
    pthread_mutex_lock(&nvm_lock);
    debug_reset();
    io_reset();
    comm_reset();
    pthread_mutex_unlock(&nvm_lock);
}

EXPORT int GetBiosVer(void)
{
    return 100;     /* the simulated bios: version 1.00 */
}

EXPORT int GetNodeID(void)
{
    return nvm_node_id;
}

EXPORT void SetNodeID(int id)
{
    nvm_node_id = id;
}
