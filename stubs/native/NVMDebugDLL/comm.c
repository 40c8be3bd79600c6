/* Stand-in for NVMDebugDLL.dll (see nvm.h): the virtual COM ports and the virtual CAN. */
#include "nvm.h"

void comm_reset(void) {}
