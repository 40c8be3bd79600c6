/*
 * Stand-in for NVMDebugDLL.dll, the simulator of the controller that runs NVM packages (a device
 * library that can't be had). It runs no NVM code: it keeps one simulated controller per process
 * (memories, PC, breakpoints, I/O, a table of values, virtual COM ports and a virtual CAN) so that
 * the debugger (003) and the port connector (002) can run against it. Mono loads it as
 * libNVMDebugDLL.so for [DllImport("NVMDebugDLL.dll")].
 *
 * Files: core.c (session, log, status callback, node id, Reset), debug.c (memories, breakpoints,
 * run engine), io.c (inputs, outputs, display, keys), values.c (table of values), vcom.c
 * (virtual COM ports), vcan.c (virtual CAN), remote.c (the debugger's remote requests on it).
 */
#ifndef NVM_H
#define NVM_H

#include <stdint.h>
#include <pthread.h>

#define EXPORT __attribute__((visibility("default")))

/* AppStatusEvent values of NVMDebuggerWrapper.cs */
enum { errNVMOk = 0, errNVMError = 1, errNVMTerminated = 4, errNVMInit = 12, errNVMBreakpoint = 13 };

typedef int (*status_callback)(int thread_id, int app_event);
typedef void (*log_callback)(char *msg, short detail);

/* the lock that every entry point holds while it touches the controller's state */
extern pthread_mutex_t nvm_lock;
extern int nvm_session;       /* session id given to Init */
extern int nvm_comm_only;     /* Init's bCommOnly */
extern int nvm_node_id;       /* the controller's node id on its buses */

/* writes a line through the log callback of SetLog (never call it holding nvm_lock) */
void nvm_log(int detail, const char *fmt, ...);
/* milliseconds of a monotonic clock */
long long nvm_now_ms(void);
/* reports a status event through the callback of Init (never call it holding nvm_lock) */
void nvm_status(int thread_id, int app_event);

/* called by Init and Reset, with nvm_lock held: each part puts its state back to its start */
void debug_reset(void);
void io_reset(void);
void comm_reset(void);
/* called by Done, without the lock: each part stops its threads */
void debug_done(void);

/* debug.c for the remote requests (remote.c), with nvm_lock held: the bytes of a memory or NULL,
 * a breakpoint set (a negative addr clears it), a Run; and the exports that take no lock */
unsigned char *debug_memory(int type, int addr, int len, int frame);
void debug_breakpoint(int index, int task, int addr);
int debug_run(int mode, int addr, int len);
int GetBiosVer(void);
int GetThreadID(void);
int SetThreadID(int id);
int GetMaxBreakpoints(void);
int GetAppPC(void);
int GetAppStatus(void);

/* remote.c: a request of the debugger's remote mode, taken from the frame dispatch of vcan.c (nvm_lock
 * held): on REMOTE_REQUEST | node << 7 | client, answered through put on REMOTE_ANSWER | client << 7 | node */
#define REMOTE_REQUEST 0x20000u
#define REMOTE_ANSWER  0x20000u
void remote_request(int client, const uint8_t *d, void (*put)(uint32_t id, int ext, const uint8_t *d, int len));

/* values.c: the table of values, an int per address (CANopen index << 8 | subindex; Modbus
 * register r is 0x550000 + r), which the Modbus server (vcom.c), the CANopen node (vcan.c) and the
 * ReadVar/WriteVar exports reach. Call with nvm_lock held; both return 0 or an SDO abort code. */
#define SDO_ABORT_TOGGLE    0x05030000
#define SDO_ABORT_COMMAND   0x05040001
#define SDO_ABORT_NO_MEMORY 0x05040005
#define SDO_ABORT_NO_OBJECT 0x06020000
#define SDO_ABORT_LENGTH    0x06070010
#define SDO_ABORT_GENERAL   0x08000000
int values_read(int address, int *value);
int values_write(int address, int value);
/* called by comm_reset (comm.c), with nvm_lock held */
void values_reset(void);
void vcom_reset(void);
void vcan_reset(void);

#endif
