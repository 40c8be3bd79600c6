/*
 * Wraps the native NVMDebugDLL.dll debug library behind an object whose virtual Invoke methods
 * forward to cdecl imports, turning enums into ints and many native return codes into bools. The
 * constructor must run first: it wraps the instance methods UpdateAppStatus and LogWriteFn in
 * delegates and passes them to Init and SetLog, so the DLL can call back into managed code. Status
 * callbacks are relayed to statusChangedHandler and log callbacks to LogWriteHandler, and each
 * relay is skipped when nothing is subscribed. The VCom and VCAN imports are public and static, so
 * they can be called without an instance, and the finalizer calls Done when the object is
 * collected.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace AllaNex {
    class AllaNexInterface {
        /// <summary>
        /// Both callback types use cdecl to match the imports; the log message arrives as a
        /// StringBuilder buffer along with a detail level.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void CallbackDelegateLogWrite(StringBuilder cMsg, short iDetail);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate int CallbackDelegateUpdateAppStatus(int ThreadID, AppStatusEvent appEvent);

        /// <summary>
        /// These fields keep the delegates given to native code reachable for as long as this
        /// object lives, so the garbage collector cannot reclaim them while the DLL may still call
        /// them.
        /// </summary>
        private CallbackDelegateUpdateAppStatus m_del;
        private CallbackDelegateLogWrite m_log;

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Init(CallbackDelegateUpdateAppStatus callbackForUpdateAppStatus, int iSessionID, byte bCommOnly);
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetLog(CallbackDelegateLogWrite callbackForLogWrite, string LogFile, short iDetailsLevel);
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Done();
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetBiosVer();
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi)]
        private static extern int LoadBin(string binFileName);
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Reset();
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetThreadID();
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetThreadID(int iThreadID);

        /// <summary>
        /// romAddress is 32-bit here, so InvokeSetBreakpoint has to narrow its 64-bit argument
        /// before the call.
        /// </summary>
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetBreakpoint(int index, int task, Int32 romAddress);
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetMaxBreakpoints();
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ClearAllBreakpoints();
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetAppStatus();
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetAppPC();
        /// <summary>
        /// [Out] makes the marshaller copy the filled buffer back into retBuff; the caller
        /// allocates it and must make it at least len bytes.
        /// </summary>
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ReadMemory(Int32 memType, Int32 address, Int32 len, [Out] byte[] retBuff);
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int WriteMemory(Int32 memType, Int32 address, Int32 len, byte[] writeBuff);
        /// <summary>
        /// for CTL and BL and Runs until AppEvent 
        /// </summary>
        /// <param name="runMode"> 0-Run until break point 1-next line step 2-next instruction step</param>
        /// <param name="romAddress">PC value for BL live register value for CTL but is applicable for SRB</param>
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Run(int runMode, Int32 romAddress, Int32 len);
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetWatchpoint(int index, int task, Int32 memType, Int32 address, Int32 len);
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetMaxWatchpoints();
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ClearAllWatchpoints();
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetBacktrace(int maxLen, [In, Out]int[] pc, [In, Out]int[] sf);
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ReadBacktraceStack(Int32 memType, Int32 address, Int32 len, [Out] byte[] retBuff, [Out] Int32 sp0);

        /// <summary>
        /// These are public and static, so serial and CAN transport code can use them directly
        /// without going through the Invoke wrappers.
        /// </summary>
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ReadFromVCom(byte iPort, int MaxLen, [Out] byte[] buff);

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WriteToVCom(byte iPort, int Len, byte[] buff);

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ReadFromVCAN(out UInt32 iCobID, out byte Ext, out byte Len, [Out] byte[] buff);

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WriteToVCAN(UInt32 iCobID, byte Ext, byte Len, byte[] buff);

        public delegate void DllEventHandler(int ThreadID, AppStatusEvent eventReceived);
        public event DllEventHandler statusChangedHandler;
        public delegate void DllLogWriteHandler(string cMsg, int iDetail);
        public event DllLogWriteHandler LogWriteHandler;
        public AllaNexInterface(int SessionID, DllLogWriteHandler LogFn, bool bCommOnly)
        {
            m_del = new CallbackDelegateUpdateAppStatus(UpdateAppStatus);
            m_log = null;
            m_log = new CallbackDelegateLogWrite(LogWriteFn);
            // LogFn is subscribed before SetLog runs, so messages the DLL logs from then on
            // already reach it.
            LogWriteHandler += LogFn;
            // The bool is passed as a byte flag, 1 for comm-only and 0 otherwise.
            Init(m_del, SessionID, bCommOnly ? (byte)1 : (byte)0);
            if (m_log != null)
                SetLog(m_log, "", 80);
            else
                SetLog(null, "", 80);

        }
        /// <summary>
        /// Convenience overload that passes bCommOnly as false.
        /// </summary>
        public AllaNexInterface(int SessionID, DllLogWriteHandler LogFn ): this ( SessionID,LogFn,false){}
        /// <summary>
        /// Done runs on the finalizer thread at an unpredictable time after the last reference goes
        /// away; calling InvokeDone directly ends the session at a known point.
        /// </summary>
        ~AllaNexInterface()
        {
           InvokeDone();
        }
        public virtual void InvokeDone()
        {
            Done();
        }
        public virtual int InvokeGetBiosVer()
        {
            return GetBiosVer();
        }
        /// <summary>
        /// A native result of 0 counts as success.
        /// </summary>
        public virtual bool InvokeLoadBin(string binFileName)
        {
            return LoadBin(binFileName) == 0;
        }
        /// <summary>
        /// Reuses the stored m_log delegate, so log output keeps routing through LogWriteHandler
        /// after the file or level changes.
        /// </summary>
        public virtual void InvokeSetLog(string LogFile, Int16 DetailLevel)
        {
            SetLog(m_log, LogFile, DetailLevel);
            return;
        }
        /// <summary>
        /// The native Reset returns nothing, so this wrapper always reports true.
        /// </summary>
        public virtual bool InvokeReset()
        {
            Reset();
            return true;
        }
        public virtual int InvokeGetThreadID()
        {
            return GetThreadID();
        }
        public virtual int InvokeSetThreadID(int iThreadID)
        {
            return SetThreadID(iThreadID);
        }
        /// <summary>
        /// The unchecked cast keeps only the low 32 bits, so 0x1_0000_0010 is sent as 0x10.
        /// </summary>
        public virtual bool InvokeSetBreakpoint(int index, int Task, Int64 romAddress)
        {
            return SetBreakpoint(index, Task, (int)romAddress) == 0;
        }
        public virtual int InvokeGetMaxBreakpoints()
        {
            return GetMaxBreakpoints();
        }
        public virtual bool InvokeClearAllBreakpoints()
        {
            ClearAllBreakpoints();
            return true;
        }
        public virtual AppStatusEvent InvokeGetAppStatus()
        {
            // The raw int is cast to AppStatusEvent without checking that it is a defined member.
            return (AppStatusEvent)GetAppStatus();
        }
        public virtual int InvokeGetAppPC()
        {
            return GetAppPC();
        }
        /// <summary>
        /// Success here means a nonzero native result, while InvokeWriteMemory treats zero as
        /// success.
        /// </summary>
        public virtual bool InvokeReadMemory(MemoryType memType, int address, int len, [Out] byte[] retBuff)
        {
            return ReadMemory((int)memType, address, len, retBuff) != 0;
        }
        public virtual bool InvokeWriteMemory(MemoryType memType, int address, int len, byte[] writeBuff)
        {
            return WriteMemory((int)memType, address, len, writeBuff) == 0;
        }
        /// <summary>
        /// for CTL and BL and Runs until AppEvent 
        /// </summary>
        /// <param name="runMode"> 0-Run until break point 1-next line step 2-next instruction step</param>
        /// <param name="romAddress">PC value for BL live register value for CTL but is applicable for SRB</param>
        public virtual bool InvokeRun(RunMode runMode, int romAddress, int len)
        {
            // True when the native Run returns nonzero.
            return Run((int)runMode, romAddress, len) != 0;
        }
        /// <summary>
        /// memType is passed through as a raw int rather than a MemoryType.
        /// </summary>
        public virtual bool InvokeSetWatchpoint(int index, int Task, int memType, int address, int len)
        {
            return SetWatchpoint(index, Task, memType, address, len) != 0;
        }
        public virtual int InvokeGetMaxWatchpoints()
        {
            return GetMaxWatchpoints();
        }
        public virtual bool InvokeClearAllWatchpoints()
        {
            ClearAllWatchpoints();
            return true;
        }
        /// <summary>
        /// New 100-entry buffers are allocated on every call, and the native return value is passed
        /// back unchanged; slots the DLL does not fill stay zero.
        /// </summary>
        public virtual int InvokeGetBacktrace(out int[] pc, out int[] sf)
        {
            pc = new int[100];
            sf = new int[100];
            return GetBacktrace(pc.Length, pc, sf);
        }
        public virtual bool InvokeReadBacktraceStack(MemoryType memType, int address, int len, [Out] byte[] retBuff, [Out] int sp0)
        {
            // An sp0 of -1 selects a plain memory read, and any other value goes to
            // ReadBacktraceStack with sp0 passed along.
            if (sp0 == -1)
            {
                return ReadMemory((int)memType, address, len, retBuff) != 0;
            }
            else
            {
                return ReadBacktraceStack((int)memType, address, len, retBuff, sp0) != 0;
            }
        }
        /// <summary>
        /// Runs on whichever thread the DLL calls back from, and always returns 0 to the DLL,
        /// whether or not a handler is attached.
        /// </summary>
        public int UpdateAppStatus(int ThreadID, AppStatusEvent appEvent)
        {
            if(statusChangedHandler!=null)
                statusChangedHandler(ThreadID, appEvent);
            return 0;
        }
        public void LogWriteFn(StringBuilder cMsg, Int16 iDetail)
        {
            // The native buffer is converted to a string first, so handlers receive a string
            // rather than the marshalled StringBuilder.
            if (LogWriteHandler != null)
                LogWriteHandler(cMsg.ToString(), iDetail);
        }
    }
}
