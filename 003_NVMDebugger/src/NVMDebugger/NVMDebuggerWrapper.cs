/*
 * Declares the enums, packed structs and delegates used to exchange status, key, memory and
 * run-mode values with the NVM debugger. The structs use sequential layout with Pack = 1, so each
 * field sits at a fixed byte offset with no padding between fields. Several byte fields, such as
 * HWError and LastError, hold AppStatusEvent codes. The two delegates pair a parser, which turns a
 * command name into a parameter array, with an executor, which takes that array and returns a
 * string plus extra output lines.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace NVMDebugger
{
    // NVM execution interaction results
    public enum AppStatusEvent
    {
        /// <summary>
        /// Values count up from 0 in declaration order, so a stored byte maps to a member by
        /// position; for example errNVMBreakpoint is 13. Inserting or reordering members shifts
        /// every later code.
        /// </summary>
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
        errNVMBreakpoint,
    }

    /// <summary>
    /// Key codes are pinned explicitly to 0 through 5, so reordering the members does not change
    /// their numeric values.
    /// </summary>
    public enum KEYS
    {
        KEY_UP = 0,
        KEY_DOWN = 1,
        KEY_ESC = 2,
        KEY_OK = 3,
        KEY_RIGHT = 4,
        KEY_LEFT = 5,
    };

    // Memory types
    public enum MemoryType
    {
        /// <summary>
        /// Implicit values run from 0 for NVM_MEMAUTO to 5 for NVM_MEMSTACK, so the order of
        /// members fixes each numeric code.
        /// </summary>
        NVM_MEMAUTO,
        NVM_MEMRAM,
        NVM_MEMROM,
        NVM_MEMCONST,
        NVM_MEME2P,
        NVM_MEMSTACK
    }

    // Run types
    public enum RunMode
    {
        NVM_RUN,
        NVM_RUNB,
        NVM_RUNTO,
        NVM_STEPINSIDE,
        NVM_STEPOVER,
        NVM_PAUSE
    };

    // TAppDebugInfo (pack to 1)
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TAppDebugInfo
    {
        /// <summary>
        /// Eight UInt32 counters and speeds fill offsets 0 to 31; the whole struct packs to 72
        /// bytes.
        /// </summary>
        public UInt32 InvalidODEAccess;  //                   counter
        public UInt32 E2PReadCount;      //                   counter
        public UInt32 E2PWriteCount;     //                   counter
        public UInt32 InstructionCount;  //                   counter      
        public UInt32 CanSpeed;          //                   [Bit] 
        public UInt32 Com1Speed;         //                   [Bit]
        public UInt32 Com2Speed;         //                   [Bit] 
        public UInt32 Com3Speed;         //                   [Bit] 
        public byte Com1Flags;           //                   [Bit] 
        public byte Com2Flags;           //                   [Bit] 
        public byte Com3Flags;           //                   [Bit] 
        /// <summary>
        /// Free1 is the fourth flag byte, so Com1Timeout starts on offset 36. With Pack = 1 nothing
        /// is padded automatically, so removing a Free field shifts every later offset.
        /// </summary>
        public byte Free1;               //                   [Bit] 
        public UInt16 Com1Timeout;       //                   [mSec]
        public UInt16 Com2Timeout;       //                   [mSec]
        public UInt16 Com3Timeout;       //                   [mSec] 
        public UInt16 Free2;             //                   [mSec]
        /// <summary>
        /// Stores an AppStatusEvent code as one byte; for example, 13 means errNVMBreakpoint.
        /// </summary>
        public byte HWError;             //                   see AppStatusEvent
        public byte BreakOnInvalidODE;   //                   [0..1]
        public byte TaskID;
        public byte ThreadID;
        public UInt32 MaxStack;          // [byte] 
        //Execution Pointers
        public UInt32 AppPC;             // [byte] 
        public UInt32 AppSP;             // [byte] 
        public UInt32 AppMP;             // [byte] 
        public UInt32 AppSP0;            // [byte] 
        /// <summary>
        /// Free3 to Free5 follow LanguageMux at offset 68 and bring the size to 72 bytes.
        /// </summary>
        public byte LanguageMux;         // [GER / UK]
        public byte Free3;               //                      
        public byte Free4;               //                      
        public byte Free5;
    };

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TThreadDebugInfo
    {
        /// <summary>
        /// Two UInt32 fields, four bytes and six UInt32 fields give a packed size of 32 bytes.
        /// </summary>
        public UInt32 FileID; //                   [FileCount]
        public byte LastError; //                 [AppStatusEvent]   
        public byte HisError; //                  [AppStatusEvent]   
        public byte Free1; //                     [x]
        public byte Free2; //                     [y]  
        public UInt32 CodeBase; //                [byte]
        public UInt32 PC; //                      [byte]           
        public UInt32 RamSize; //                 [byte] 
        public UInt32 E2PSize; //                 [byte] 
        public UInt32 StackSize; //               [byte] 
        public UInt32 MaxStackSize; //            [byte]
    };

    // TMCXStatus (pack to 1): the controller's status that ReadAppStatusInfo gives and WriteInputs takes
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct TMCXStatus
    {
        /// <summary>
        /// In a default instance every array field is null. Each SizeConst fixes how many elements
        /// are marshalled inline for that array.
        /// </summary>
        public UInt32 CurrTime;          // [sec]
        public UInt16 CurrTime_ms;       // [mSec]
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] AIType;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] AOType;
        /// <summary>
        /// Each of the 32 Int32 entries takes 4 bytes, so the array is 128 bytes inline, compared
        /// with 32 bytes for the byte arrays.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public Int32[] AIStatus;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] DIStatus;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public Int32[] AOStatus;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] DOStatus;
        public byte Buzzer;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] OnboardLed;
        public Int32 kbdLeds;
        public byte Brightness;          // [%]
        /// <summary>
        /// The array holds 32768 bytes, which makes 128 rows of 256 pixels. The pixel in row y and
        /// column x sits at index y*256+x; for example, row 2, column 5 is index 517.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 128 * 256)]
        public byte[] DisplayData;       // one byte a pixel, rows of 256
    };

    public enum IO_TYPE
    {
        /// <summary>
        /// Numbering starts at 1, so a zero value matches no member.
        /// </summary>
        DI_TYPE = 1,
        DO_TYPE = 2,
        AI_TYPE = 3,
        AO_TYPE = 4
    };

    public enum TActionType
    {
        Delay,
        AIChange,
        DIChange,
        KeyPressed,
        MatchUI
    };

    /// <summary>
    /// The executor gets the parameter array produced by a CommandParserCallback. It returns one
    /// string and passes any further lines back through commandOutput.
    /// </summary>
    public delegate string CommandExecutionCallback( object[] parametersForCommand, out string[] commandOutput);
    public delegate object[] CommandParserCallback(string  commandName);
}
