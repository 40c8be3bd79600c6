/* Stand-in for NVMDebugDLL.dll (see nvm.h): the controller's inputs, outputs, display and keys. */
#include "nvm.h"

void io_reset(void) {}
