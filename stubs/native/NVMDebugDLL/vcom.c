/* Stand-in for NVMDebugDLL.dll (see nvm.h): the controller's virtual COM ports. WriteToVCom hands
 * bytes to the controller, ReadFromVCom takes what it sends. On every port the controller is a
 * Modbus RTU server for its node id over the table of values: read holding/input registers (3, 4),
 * write single register (6) and write multiple registers (16); register r is value 0x550000 + r.
 * A request addressed to node 0 is a broadcast write: carried out, not answered. A pause of more
 * than FRAME_GAP_MS starts a new frame; a frame with a wrong CRC is dropped. */
#include <string.h>
#include "nvm.h"

#define NUM_PORTS 9
#define RX_SIZE 512
#define TX_SIZE 4096
#define FRAME_GAP_MS 50

static struct vcom {
    uint8_t rx[RX_SIZE];
    int rx_len;
    long long rx_time;
    uint8_t tx[TX_SIZE];
    int tx_head, tx_len;
} ports[NUM_PORTS];

void vcom_reset(void)
{
    memset(ports, 0, sizeof ports);
}

static uint16_t crc16(const uint8_t *p, int n)
{
    uint16_t crc = 0xFFFF;
    int i, j;
    for (i = 0; i < n; i++) {
        crc ^= p[i];
        for (j = 0; j < 8; j++)
            crc = (crc & 1) ? (crc >> 1) ^ 0xA001 : crc >> 1;
    }
    return crc;
}

static void send(struct vcom *c, uint8_t *f, int n)
{
    uint16_t crc = crc16(f, n);
    int i;
    f[n++] = crc & 0xFF;
    f[n++] = crc >> 8;
    for (i = 0; i < n && c->tx_len < TX_SIZE; i++, c->tx_len++)
        c->tx[(c->tx_head + c->tx_len) % TX_SIZE] = f[i];
}

/* length of the request at the start of p (n bytes), or 0 while it is not known yet */
static int request_length(const uint8_t *p, int n)
{
    int i;
    if (n < 2)
        return 0;
    if (p[1] >= 1 && p[1] <= 6)
        return 8;
    if (p[1] == 15 || p[1] == 16)
        return n < 7 ? 0 : 9 + p[6];
    for (i = 4; i <= n; i++)    /* other functions: up to the first CRC that closes */
        if (crc16(p, i) == 0)
            return i;
    return 0;
}

static void serve(struct vcom *c, const uint8_t *q, int n)
{
    uint8_t a[260];
    int fn = q[1], addr = q[2] << 8 | q[3], cnt = q[4] << 8 | q[5], i, v, exc = 0, len = 0;
    if (q[0] != nvm_node_id && q[0] != 0)
        return;
    a[0] = q[0];
    a[1] = fn;
    if ((fn == 3 || fn == 4) && n == 8) {
        if (cnt < 1 || cnt > 125)
            exc = 3;
        for (i = 0; !exc && i < cnt; i++) {
            if (values_read(0x550000 + ((addr + i) & 0xFFFF), &v))
                exc = 2;
            a[3 + 2 * i] = v >> 8;
            a[4 + 2 * i] = v;
        }
        a[2] = 2 * cnt;
        len = 3 + 2 * cnt;
    } else if (fn == 6 && n == 8) {
        if (values_write(0x550000 + addr, (int16_t)cnt))
            exc = 4;
        memcpy(a, q, 6);
        len = 6;
    } else if (fn == 16 && n == 9 + q[6]) {
        if (cnt < 1 || cnt > 123 || q[6] != 2 * cnt)
            exc = 3;
        for (i = 0; !exc && i < cnt; i++)
            if (values_write(0x550000 + ((addr + i) & 0xFFFF), (int16_t)(q[7 + 2 * i] << 8 | q[8 + 2 * i])))
                exc = 4;
        memcpy(a, q, 6);
        len = 6;
    } else
        exc = 1;
    if (q[0] == 0)
        return;
    if (exc) {
        a[1] = fn | 0x80;
        a[2] = exc;
        len = 3;
    }
    send(c, a, len);
}

EXPORT int WriteToVCom(uint8_t port, int len, const uint8_t *buff)
{
    struct vcom *c;
    long long t = nvm_now_ms();
    int n;
    if (port >= NUM_PORTS || len < 0)
        return -1;
    pthread_mutex_lock(&nvm_lock);
    c = &ports[port];
    if (t - c->rx_time > FRAME_GAP_MS)
        c->rx_len = 0;
    c->rx_time = t;
    if (len > RX_SIZE - c->rx_len)
        len = RX_SIZE - c->rx_len;
    memcpy(c->rx + c->rx_len, buff, len);
    c->rx_len += len;
    while ((n = request_length(c->rx, c->rx_len)) > 0 && n <= c->rx_len) {
        if (crc16(c->rx, n) != 0) {
            c->rx_len = 0;
            break;
        }
        serve(c, c->rx, n);
        c->rx_len -= n;
        memmove(c->rx, c->rx + n, c->rx_len);
    }
    if (c->rx_len == RX_SIZE)
        c->rx_len = 0;
    pthread_mutex_unlock(&nvm_lock);
    return len;
}

EXPORT int ReadFromVCom(uint8_t port, int max_len, uint8_t *buff)
{
    struct vcom *c;
    int n = 0;
    if (port >= NUM_PORTS)
        return -1;
    pthread_mutex_lock(&nvm_lock);
    c = &ports[port];
    for (; n < max_len && c->tx_len > 0; n++, c->tx_len--) {
        buff[n] = c->tx[c->tx_head];
        c->tx_head = (c->tx_head + 1) % TX_SIZE;
    }
    pthread_mutex_unlock(&nvm_lock);
    return n;
}
