/* Stand-in for NVMDebugDLL.dll (see nvm.h): the controller's table of values, an int value per int
 * address (CANopen index << 8 | subindex). It starts with the objects the tools read: identity,
 * heartbeat time, bios version and id, serial and part number, program control and the domains.
 * Modbus register r is address 0x550000 + r; all 65536 of them exist, 0 until written. Other
 * addresses exist only as listed here. ReadVar/WriteVar give it to the debugger's web server. */
#include "nvm.h"

#define MAX_VALUES 1024

static struct { int address, value; } table[MAX_VALUES];
static int count;

static const int initial[][2] = {
    { 0x100600, 0x00000001 },   /* bios version 1.00 (units in byte 0, tenths in byte 2, hundredths in byte 3) */
    { 0x100A00, 0x00000001 },
    { 0x101700, 1000 },         /* heartbeat time, ms */
    { 0x101801, 0x000000A5 },   /* identity: vendor, product, revision, serial (LSS selects by them) */
    { 0x101802, 5 },
    { 0x101803, 100 },
    { 0x101804, 1001 },
    { 0x102082, 8042 },         /* part number */
    { 0x102084, 1001 },         /* serial number */
    { 0x5D0001, 5 },            /* bios id (devices.ini BiosIdx) */
    { 0x5D0301, 5 },
    { 0x1F0401, 0 }, { 0x1F0402, 0 }, { 0x1F5001, 0 }, { 0x1F5002, 0 },   /* domains: bios, application */
    { 0x1F0501, 0 }, { 0x1F0502, 0 }, { 0x1F5101, 0 }, { 0x1F5102, 0 },   /* program control */
};

void values_reset(void)
{
    unsigned i;
    count = 0;
    for (i = 0; i < sizeof initial / sizeof initial[0]; i++) {
        table[count].address = initial[i][0];
        table[count++].value = initial[i][1];
    }
}

static int find(int address)
{
    int i;
    for (i = 0; i < count; i++)
        if (table[i].address == address)
            return i;
    return -1;
}

int values_read(int address, int *value)
{
    int i = find(address);
    if (i >= 0)
        *value = table[i].value;
    else if ((address >> 16) == 0x55)
        *value = 0;
    else
        return SDO_ABORT_NO_OBJECT;
    return 0;
}

int values_write(int address, int value)
{
    int i = find(address);
    if (i < 0) {
        if ((address >> 16) != 0x55)
            return SDO_ABORT_NO_OBJECT;
        if (count == MAX_VALUES)
            return SDO_ABORT_NO_MEMORY;
        i = count++;
        table[i].address = address;
    }
    table[i].value = value;
    return 0;
}

static int own_node(int node_id)
{
    return node_id == 0 || node_id == nvm_node_id;
}

EXPORT int ReadVar(int node_id, int address, int *value)
{
    int res = SDO_ABORT_GENERAL;
    pthread_mutex_lock(&nvm_lock);
    if (own_node(node_id))
        res = values_read(address, value);
    pthread_mutex_unlock(&nvm_lock);
    return res;
}

EXPORT int WriteVar(int node_id, int address, int value)
{
    int res = SDO_ABORT_GENERAL;
    pthread_mutex_lock(&nvm_lock);
    if (own_node(node_id))
        res = values_write(address, value);
    pthread_mutex_unlock(&nvm_lock);
    return res;
}

/* the logged history of addresses vars (node id in the top byte) from start to end, out[sample * n_vars + var]:
 * the simulated controller logs no file, so each sample holds the values that the table has now; at most
 * n_samples samples, one per period over the span. Returns the number of samples. */
EXPORT int ReadHisData(const char *fname, uint32_t file_id, uint32_t start, uint32_t end, uint32_t n_samples,
                       uint32_t period, uint32_t scan_mode, uint8_t n_vars, const uint32_t *vars, int *out)
{
    uint32_t n = n_samples, i;
    int v;
    if (period > 0 && end >= start && (end - start) / period + 1 < n)
        n = (end - start) / period + 1;
    pthread_mutex_lock(&nvm_lock);
    for (i = 0; i < n * n_vars; i++)
        out[i] = own_node(vars[i % n_vars] >> 24) && !values_read(vars[i % n_vars] & 0xFFFFFF, &v) ? v : 0;
    pthread_mutex_unlock(&nvm_lock);
    return (int)n;
}
