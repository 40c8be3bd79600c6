/* Stand-in for NVMDebugDLL.dll (see nvm.h): the simulated controller's side of the debugger's remote
 * mode (RemoteDebuggerInterface of 003). A request comes on its virtual CAN as 8 bytes: command |
 * memory type << 5, p3, p2 (16 bits), p1 (32 bits), big-endian; the answer carries a 32-bit result in
 * bytes 4-7. It is served by the same memories, breakpoints and run engine as the local calls (debug.c);
 * the controller has no watchpoints. */
#include "nvm.h"

enum {
    DBG_DONE = 0, DBG_RESET = 1, DBG_GETMAXBRKPT = 2, DBG_GETMAXWTCPT = 3, DBG_GETBIOSVER = 4, DBG_GETTHREADID = 5,
    DBG_SETTHREADID = 6, DBG_GETAPPSTATUS = 7, DBG_GETAPPPC = 8, DBG_RUN = 9, DBG_SETBRKPT = 10,
    DBG_GETDBGSTATUS = 11, DBG_READMEM4 = 12, DBG_WRITEMEM1 = 13
};

void remote_request(int client, const uint8_t *d, void (*put)(uint32_t id, int ext, const uint8_t *d, int len))
{
    int type = d[0] >> 5, p3 = d[1], p2 = d[2] << 8 | d[3];
    int p1 = (int)((uint32_t)d[4] << 24 | d[5] << 16 | d[6] << 8 | d[7]), res = 0, i;
    unsigned char *m;
    uint8_t a[8] = { d[0] };
    switch (d[0] & 0x1F) {
    case DBG_DONE: case DBG_GETMAXWTCPT: break;
    case DBG_RESET: debug_reset(); break;
    case DBG_GETMAXBRKPT: res = GetMaxBreakpoints(); break;
    case DBG_GETBIOSVER: res = GetBiosVer(); break;
    case DBG_GETTHREADID: res = GetThreadID(); break;
    case DBG_SETTHREADID: res = SetThreadID(p3); break;
    case DBG_GETAPPSTATUS: case DBG_GETDBGSTATUS: res = GetAppStatus(); break;
    case DBG_GETAPPPC: res = GetAppPC(); break;
    case DBG_RUN: res = debug_run(p3, p1, p2) ? 0 : -1; break;
    case DBG_SETBRKPT:              /* address 0 clears the breakpoint */
        if (p2 < GetMaxBreakpoints())
            debug_breakpoint(p2, p3, p1 ? p1 : -1);
        else
            res = -1;
        break;
    case DBG_READMEM4:              /* 4 bytes, the one at p1 lowest in the result */
        for (i = 3; i >= 0; i--)
            if ((m = debug_memory(type, p1 + i, 1, 0)))
                res = res << 8 | *m;
            else
                res <<= 8;
        break;
    case DBG_WRITEMEM1:
        if ((m = debug_memory(type, p1, 1, 0)))
            *m = (unsigned char)p2;
        else
            res = -1;
        break;
    default: res = -1;
    }
    for (i = 0; i < 4; i++)
        a[4 + i] = (uint8_t)((uint32_t)res >> (24 - 8 * i));
    put(REMOTE_ANSWER | client << 7 | nvm_node_id, 1, a, 8);
}
