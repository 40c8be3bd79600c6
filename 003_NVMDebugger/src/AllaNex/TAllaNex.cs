/*
 * Declares the enumerations for memory areas, run and step modes, and status results; MemoryType
 * and RunMode set their values explicitly, while AppStatusEvent numbers implicitly from errNVMOk
 * as 0 up to errNVMBreakpoint as 13.
 */
namespace AllaNex
{
	public enum MemoryType
    {
        NVM_MEMAUTO = 0, NVM_MEMRAM = 1, NVM_MEMROM = 2, NVM_MEMCONST = 3, NVM_MEME2P = 4, NVM_MEMSTACK = 5
    }

    public enum RunMode
    {
        NVM_RUN = 0, NVM_RUNB = 1, NVM_RUNTO = 2, NVM_STEPINSIDE = 3, NVM_STEPOVER = 4, NVM_PAUSE = 5
    }
	
	public enum AppStatusEvent{
        errNVMOk,
        errNVMError,
        errNVMInvalidPackage,
        errNVMArrayIndex,
        errNVMTerminated,
        errNVMInvalidRamAddr,
        errNVMInvalidOpCode,
        errNVMInvalidRomAddr,
        errNVMStackOverflow,
        errNVMWatchdog,
        errNVME2PError,
        errNVMFlashError,
        errNVMInit,
        errNVMBreakpoint
	};
}
