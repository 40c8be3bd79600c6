using System.Collections.Generic;
using veldadex;

namespace AllaNex
{
    public enum AppStatusEvent
    {
        errNVMOk,        /* Normal operation */
        errNVMError,         /* Error */
        errNVMInvalidPackage,     /* Invalid packge */
        errNVMArrayIndex,       /* array index */
        errNVMTerminated,       /* Terminated by user */
        errNVMInvalidRamAddr,   /* Invalid RAM address */
        errNVMInvalidOpCode,   /* Invalid Op. code */
        errNVMInvalidRomAddr,   /* Invalid ROM address */
        errNVMStackOverflow,   /* Stack overflow */
        errNVMWatchdog,        /* Watchdog error */
        errNVME2PError,        /* E2P error */
        errNVMFlashError,      /* Flash error */
        errNVMInit,      /* Program initialized */
        errNVMBreakpoint  /* Program breakpoint */
    };

    public enum MemoryType
    {
        NVM_MEMAUTO, /*automatic detection */
        NVM_MEMRAM,  /*current memory access shall be RAM */
        NVM_MEMROM,  /*current memory access shall be ROM */
        NVM_MEMCONST, /*current memory access shall be CONST */
        NVM_MEME2P,  /*current memory access shall be E2P */
        NVM_MEMSTACK, /*current memory access shall be STACK */
    };

    public enum RunMode
    {
        NVM_RUN,    /* normal run */
        NVM_RUNB,    /* running until breakpoint */
        NVM_RUNTO,  /* run untill specified address */
        NVM_STEPINSIDE,  /* single step into the subroutine */
        NVM_STEPOVER,    /* single step over the subroutine */
        NVM_PAUSE    /* Pause command */
    };

}
