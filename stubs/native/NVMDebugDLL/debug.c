/* Stand-in for NVMDebugDLL.dll (see nvm.h): memories, breakpoints and the run engine of the debugger. */
#include "nvm.h"

void debug_reset(void) {}
void debug_done(void) {}
