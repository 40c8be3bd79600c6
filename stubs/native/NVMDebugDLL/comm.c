/* Stand-in for NVMDebugDLL.dll (see nvm.h): puts the table of values, the virtual COM ports and the
 * virtual CAN back to their start (values.c, vcom.c, vcan.c). */
#include "nvm.h"

void comm_reset(void)
{
    values_reset();
    vcom_reset();
    vcan_reset();
}
