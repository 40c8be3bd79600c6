/* Stand-in for NVMDebugDLL.dll (see nvm.h): the controller's virtual CAN. WriteToVCAN puts a frame
 * on it, ReadFromVCAN takes the next frame the controller sends. The controller is a CANopen node
 * with node id nvm_node_id:
 * - boot-up and heartbeat on 0x700 + id, every value 0x101700 ms; NMT on 0x000 (start, stop,
 *   pre-operational, reset node and communication);
 * - SDO server over the table of values on the 29-bit ids that the tools use (TCANopenMng, TCANSpy):
 *   requests on 0x4000 | id << 7 | client, answers on 0x8000 | client << 7 | id; expedited upload and
 *   download, segmented download for domains (the value of a domain becomes its length);
 * - MPDO writes (destination addressing, node 0 = all) on 0x181-0x1FF;
 * - LSS on 0x7E5/0x7E4: switch state global and selective (identity 0x1018), configure node id
 *   (taken at the next NMT reset), configure bit timing, store, inquire node id. */
#include <string.h>
#include "nvm.h"

#define QUEUE_SIZE 256
#define SDO_REQUEST 0x4000u
#define SDO_ANSWER 0x8000u

static struct frame { uint32_t id; uint8_t ext, len, data[8]; } queue[QUEUE_SIZE];
static int q_head, q_len;
static int nmt_state, boot_pending;
static long long last_heartbeat;
static struct { int active, client, address, size, received, toggle; } seg;
static int lss_mode, lss_match, lss_pending_id;

void vcan_reset(void)
{
    q_head = q_len = 0;
    boot_pending = 1;
    nmt_state = 0;
    memset(&seg, 0, sizeof seg);
    lss_mode = lss_match = lss_pending_id = 0;
}

static void put(uint32_t id, int ext, const uint8_t *d, int len)
{
    struct frame *f;
    if (q_len == QUEUE_SIZE)
        return;
    f = &queue[(q_head + q_len++) % QUEUE_SIZE];
    f->id = id;
    f->ext = ext;
    f->len = len;
    memset(f->data, 0, 8);
    memcpy(f->data, d, len);
}

static int le32(const uint8_t *p)
{
    return p[0] | p[1] << 8 | p[2] << 16 | (uint32_t)p[3] << 24;
}

static void sdo_answer(int client, int cmd, int address, int value)
{
    uint8_t d[8] = { cmd, address >> 8, address >> 16, address, value, value >> 8, value >> 16, (uint32_t)value >> 24 };
    put(SDO_ANSWER | client << 7 | nvm_node_id, 1, d, 8);
}

static void sdo(int client, const uint8_t *d)
{
    int address = d[2] << 16 | d[1] << 8 | d[3], cs = d[0] >> 5, value, res;
    if (cs == 2) {                              /* upload */
        res = values_read(address, &value);
        if (res)
            sdo_answer(client, 0x80, address, res);
        else
            sdo_answer(client, 0x43, address, value);
    } else if (cs == 1 && (d[0] & 2)) {         /* expedited download */
        int n = (d[0] & 1) ? 4 - ((d[0] >> 2) & 3) : 4;
        value = le32(d + 4);
        if (n < 4)
            value &= (1 << 8 * n) - 1;
        res = values_write(address, value);
        sdo_answer(client, res ? 0x80 : 0x60, address, res);
    } else if (cs == 1) {                       /* segmented download: initiate */
        res = values_read(address, &value);
        if (res) {
            sdo_answer(client, 0x80, address, res);
            return;
        }
        seg.active = 1;
        seg.client = client;
        seg.address = address;
        seg.size = (d[0] & 1) ? le32(d + 4) : -1;
        seg.received = seg.toggle = 0;
        sdo_answer(client, 0x60, address, 0);
    } else if (cs == 0) {                       /* segmented download: segment */
        int t = (d[0] >> 4) & 1;
        if (!seg.active || seg.client != client) {
            sdo_answer(client, 0x80, 0, SDO_ABORT_COMMAND);
            return;
        }
        if (t != seg.toggle) {
            seg.active = 0;
            sdo_answer(client, 0x80, seg.address, SDO_ABORT_TOGGLE);
            return;
        }
        seg.received += 7 - ((d[0] >> 1) & 7);
        seg.toggle ^= 1;
        if (d[0] & 1) {
            seg.active = 0;
            if (seg.size >= 0 && seg.size != seg.received) {
                sdo_answer(client, 0x80, seg.address, SDO_ABORT_LENGTH);
                return;
            }
            values_write(seg.address, seg.received);
        }
        put(SDO_ANSWER | client << 7 | nvm_node_id, 1, (uint8_t[8]){ 0x20 | t << 4 }, 8);
    } else if (cs == 4) {                       /* abort */
        seg.active = 0;
    } else
        sdo_answer(client, 0x80, address, SDO_ABORT_COMMAND);
}

static void nmt(int cmd)
{
    if (cmd == 0x01)
        nmt_state = 5;
    else if (cmd == 0x02)
        nmt_state = 4;
    else if (cmd == 0x80)
        nmt_state = 0x7F;
    else if (cmd == 0x81 || cmd == 0x82) {
        if (lss_pending_id)
            nvm_node_id = lss_pending_id;
        lss_pending_id = 0;
        seg.active = 0;
        boot_pending = 1;
    }
}

static void lss_answer(int cs, int value)
{
    uint8_t d[8] = { cs, value };
    put(0x7E4, 0, d, 8);
}

static void lss(const uint8_t *d)
{
    int cs = d[0], v;
    if (cs == 0x04) {
        lss_mode = d[1];
        lss_match = 0;
    } else if (cs >= 0x40 && cs <= 0x43) {
        values_read(0x101801 + cs - 0x40, &v);
        lss_match = (v == le32(d + 1) && lss_match == cs - 0x40) ? lss_match + 1 : 0;
        if (cs == 0x43 && lss_match == 4) {
            lss_mode = 1;
            lss_answer(0x44, 0);
        }
    } else if (lss_mode != 1)
        return;
    else if (cs == 0x11) {
        int ok = (d[1] >= 1 && d[1] <= 127) || d[1] == 0xFF;
        if (ok)
            lss_pending_id = d[1] == 0xFF ? 0 : d[1];
        lss_answer(0x11, ok ? 0 : 1);
    } else if (cs == 0x13 || cs == 0x17)
        lss_answer(cs, 0);
    else if (cs == 0x5E)
        lss_answer(0x5E, nvm_node_id);
}

static void receive(uint32_t id, int ext, const uint8_t *d, int len)
{
    if (!ext && id == 0 && len >= 2 && (d[1] == 0 || d[1] == nvm_node_id))
        nmt(d[0]);
    else if (!ext && id == 0x7E5 && len == 8)
        lss(d);
    else if (!ext && id > 0x180 && id < 0x200 && len == 8 && (d[0] & 0x80) && nmt_state != 4
             && ((d[0] & 0x7F) == 0 || (d[0] & 0x7F) == nvm_node_id))
        values_write(d[2] << 16 | d[1] << 8 | d[3], le32(d + 4));
    else if (ext && (id & ~0x3FFFu) == SDO_REQUEST && ((id >> 7) & 0x7F) == (uint32_t)nvm_node_id && len == 8 && nmt_state != 4)
        sdo(id & 0x7F, d);
    else if (ext && (id & ~0x3FFFu) == REMOTE_REQUEST && ((id >> 7) & 0x7F) == (uint32_t)nvm_node_id && len == 8)
        remote_request(id & 0x7F, d, put);
}

EXPORT int WriteToVCAN(uint32_t cobid, uint8_t ext, uint8_t len, const uint8_t *buff)
{
    if (len > 8)
        return -1;
    pthread_mutex_lock(&nvm_lock);
    receive(cobid, ext, buff, len);
    pthread_mutex_unlock(&nvm_lock);
    return 0;
}

EXPORT int ReadFromVCAN(uint32_t *cobid, uint8_t *ext, uint8_t *len, uint8_t *buff)
{
    int period = 0, n = 0;
    long long t = nvm_now_ms();
    pthread_mutex_lock(&nvm_lock);
    values_read(0x101700, &period);
    if (boot_pending || (period > 0 && t - last_heartbeat >= period)) {
        put(0x700 + nvm_node_id, 0, (uint8_t[1]){ boot_pending ? 0 : nmt_state }, 1);
        if (boot_pending)
            nmt_state = 5;
        boot_pending = 0;
        last_heartbeat = t;
    }
    if (q_len > 0) {
        struct frame *f = &queue[q_head];
        *cobid = f->id;
        *ext = f->ext;
        *len = f->len;
        memcpy(buff, f->data, f->len);
        q_head = (q_head + 1) % QUEUE_SIZE;
        q_len--;
        n = 1;
    }
    pthread_mutex_unlock(&nvm_lock);
    return n;
}
