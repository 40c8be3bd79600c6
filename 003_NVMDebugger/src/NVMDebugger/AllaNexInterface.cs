/*
 * Wraps the native debugger library NVMDebugDLL.dll, whose exports are declared here through
 * P/Invoke with the cdecl calling convention. Virtual Invoke* methods turn the native int results
 * into bool, enum or plain int values. The constructor builds two delegates and hands them to Init
 * and SetLog, so the native side can call back into UpdateAppStatus and LogWriteFn. Those methods
 * then raise the statusChangedHandler and LogWriteHandler events. The success convention differs
 * per call: some wrappers treat a zero result as success and others treat nonzero as success. The
 * finalizer calls InvokeDone, which calls the native Done.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using System.IO;

namespace NVMDebugger
{
    public class AllaNexInterface
    {
        #region support for unicode paths
        /// <summary>
        /// Set by InvokeLoadBin to the directory of the full path of the binary last passed to it;
        /// null until then.
        /// </summary>
        public string LoadedApp;

        /// <summary>
        /// True as soon as one character has a code above 127, i.e. outside ASCII; null or empty
        /// gives false. Example: "C:\Daten\Größe\app.bin" hits 'ö' (246) and returns true.
        /// </summary>
        private bool ContainsUnicodeChars(string cText)
        {
            if (String.IsNullOrEmpty(cText)) return false;
            for (int i = 0; i < cText.Length; i++)
            {
                if (cText[i] > 127) return true;
            }
            return false;
        }

        #endregion

        #region private member variables of class
        /// <summary>
        /// The delegates are kept in fields so they stay reachable as long as this instance does.
        /// Native code calling through a pointer to a garbage-collected delegate would fail.
        /// </summary>
        private CallbackDelegateUpdateAppStatus m_del;
        private CallbackDelegateLogWrite m_log;
        #endregion

        #region public event handler
        /// <summary>
        /// Raised from UpdateAppStatus with the thread id and event the native library reports.
        /// </summary>
        public delegate void DllEventHandler(int ThreadID, AppStatusEvent eventReceived );
        public event DllEventHandler statusChangedHandler;

        /// <summary>
        /// Raised from LogWriteFn with the message converted to a string and the detail level
        /// widened from short.
        /// </summary>
        public delegate void DllLogWriteHandler(string cMsg, int iDetail);
        public event DllLogWriteHandler LogWriteHandler;
        #endregion

        #region ctor and dtor
        /// <summary>
        /// Registers the status callback through Init, passing bCommOnly as byte 1 or 0. It then
        /// registers the log callback through SetLog with an empty log file name and detail level
        /// 80. LogFn is subscribed to LogWriteHandler before SetLog, so log calls reaching
        /// LogWriteFn from that point on are forwarded to it.
        /// </summary>
        public AllaNexInterface(int SessionID, DllLogWriteHandler LogFn, bool bCommOnly )
        {
            // assign callback function
            m_del = new CallbackDelegateUpdateAppStatus(UpdateAppStatus);
            m_log = null;
            m_log = new CallbackDelegateLogWrite(LogWriteFn);
            LogWriteHandler += LogFn;

            // initialize Dll
            Init(m_del,SessionID,bCommOnly?(byte)1:(byte)0);
            if( m_log == null)
                SetLog(null,"",80);
            else
                SetLog( m_log, "", 80);
        }

        /// <summary>
        /// Same as the three-argument constructor with bCommOnly false.
        /// </summary>
        public AllaNexInterface(int SessionID, DllLogWriteHandler LogFn)
            : this(SessionID, LogFn, false)
        {
        }

        /// <summary>
        /// Runs on the finalizer thread. Because InvokeDone is virtual, an override in a derived
        /// class is what runs here.
        /// </summary>
        ~AllaNexInterface()
        {
            InvokeDone();
        }
        #endregion

        #region exported dll function calls
        //------------
        // main
        //------------
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Init(CallbackDelegateUpdateAppStatus callbackForUpdateAppStatus, int iSessionID, byte bCommOnly );

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetLog(CallbackDelegateLogWrite callbackForLogWrite, string LogFile, short iDetailsLevel); 

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Done();

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetBiosVer();

        /// <summary>
        /// DllImport without a CharSet marshals string arguments as ANSI by default. InvokeLoadBin
        /// therefore avoids passing non-ASCII characters in the path.
        /// </summary>
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int LoadBin(string binFileName);

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void Reset();

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int RebootApp(int ResetE2P);

        //------------
        // threads
        //------------
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetThreadID();

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetThreadID(int iThreadID);

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetBreakpoint(int index, int task, int romAddress);

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetMaxBreakpoints();

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ClearAllBreakpoints();

        //------------
        // application status
        //------------
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetAppStatus();

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetAppPC();

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ReadMemory(int memType, int address, int len, [Out] byte[] retBuff);

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int WriteMemory(int memType, int address, int len, byte[] writeBuff);

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int WriteIO(int IOType, int address, int data);

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ReadIO(int IOType, int address, ref int data);

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint ReadRunningTime(out uint iSec, out ushort iMillisec);

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint ReadIOTypeConfig(IO_TYPE IOType, int address, out byte type, out int Param, out int Param2);

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern uint ReadDisplayData(byte[] Buff, int MaxSize);

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        internal static extern int WriteKeyboard(byte Key, byte Pressed);

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int Run(int runMode, int romAddress, int len);

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int SetWatchpoint(int index, int task, int memType, int address, int len);

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetMaxWatchpoints();

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ClearAllWatchpoints();

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetBacktrace(int maxLen, int[] pc, int[] sf);

        /// <summary>
        /// Used only by InvokeReadBacktraceStack, when a stack pointer other than -1 is given.
        /// </summary>
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ReadBacktraceStack(int memType, int address, int len, [Out] byte[] retBuff, [Out] int sp0);

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int GetNodeID();

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetNodeID(int iNewNodeID);

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ReadVar(int iNodeID, int iAddress, ref int iValue);

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int WriteVar(int iNodeID, int iAddress, int iValue);

        /// <summary>
        /// Dates, counts and the file id cross as uint, and the variable list length as byte.
        /// InvokeReadHisData does the narrowing casts.
        /// </summary>
        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ReadHisData(string FileName, uint FileID, uint StartDate, uint EndDate, uint NSamples, uint NPeriod, uint ScanMode, byte VarListLen, uint[] VarList, int[] OutputBuffer);

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ReadAppStatusInfo(ref TMCXStatus stat, int StructSize);

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int WriteInputs(ref TMCXStatus stat, int StructSize);

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int ReadAppDebugInfo(ref TAppDebugInfo dbg, int StructSize);

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int WriteAppDebugInfo(ref TAppDebugInfo dbg, int StructSize);

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ReadThreadDebugInfo(int ThreadID, ref TThreadDebugInfo dbg, int StructSize);

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ReadFromVCom(byte iPort, int MaxLen, [Out] byte[] buff);

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WriteToVCom(byte iPort, int Len, byte[] buff);

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ReadFromVCAN(out uint iCobID, out byte Ext, out byte Len, [Out] byte[] buff);

        [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int WriteToVCAN(uint iCobID, byte Ext, byte Len, byte[] buff);
        #endregion

        #region exported dll function invokation
        public virtual void InvokeDone()
        {
            Done();
        }

        public virtual int InvokeGetBiosVer()
        {
            return (GetBiosVer());
        }

        /// <summary>
        /// Resolves the path to a full path and stores its directory in LoadedApp. If the path
        /// holds non-ASCII characters, the process-wide current directory is changed to that
        /// directory and only ".\" plus the file name is passed. Example: "C:\Daten\Größe\app.bin"
        /// sets CurrentDirectory to "C:\Daten\Größe" and passes ".\app.bin". The directory change
        /// persists after the call. Returns true only when LoadBin returns 0.
        /// </summary>
        public virtual bool InvokeLoadBin(string binFileName)
        {
            binFileName = Path.GetFullPath(binFileName);
            LoadedApp = Path.GetDirectoryName(binFileName);
            if (ContainsUnicodeChars(binFileName))
            {
                Environment.CurrentDirectory = LoadedApp;
                binFileName = @".\" + Path.GetFileName(binFileName);
            }
            bool ret = (LoadBin(binFileName)==0);

            return(ret);
        }

        /// <summary>
        /// Reuses the log callback built in the constructor, so only the file name and detail level
        /// change.
        /// </summary>
        public virtual void InvokeSetLog(string LogFile, short DetailLevel)
        {
            SetLog(m_log, LogFile, DetailLevel);
        }

        /// <summary>
        /// Returns true whatever the native reset does, since Reset reports nothing.
        /// </summary>
        public virtual bool InvokeReset()
        {
            Reset();
            return true;
        }

        /// <summary>
        /// The native int result is discarded.
        /// </summary>
        public virtual void InvokeRebootApp(int ResetE2P)
        {
            RebootApp(ResetE2P);
        }

        public virtual int InvokeGetThreadID()
        {
            return (GetThreadID());
        }

        public virtual int InvokeSetThreadID(int iThreadID)
        {
            return (SetThreadID(iThreadID));
        }

        /// <summary>
        /// The 64-bit address is cast to int, so only its low 32 bits reach the native side. A
        /// native result of 0 means success here.
        /// </summary>
        public virtual bool InvokeSetBreakpoint(int index,int Task,Int64 romAddress)
        {
            bool ret;

            int iRe = SetBreakpoint(index, Task, (int)romAddress );
            if (iRe == 0)
            {
                ret = true;
            }
            else
            {
                ret = false;
            }
            return (ret);
        }

        public virtual int InvokeGetMaxBreakpoints()
        {
            int MaxBP;

            MaxBP = GetMaxBreakpoints();
            return (MaxBP);
        }

        public virtual bool InvokeClearAllBreakpoints()
        {
            ClearAllBreakpoints();
            return (true);
        }

        /// <summary>
        /// A plain cast. A native value with no named AppStatusEvent member passes through
        /// unchanged rather than failing.
        /// </summary>
        public virtual AppStatusEvent InvokeGetAppStatus()
        {
            AppStatusEvent stat = ((AppStatusEvent)GetAppStatus());
            return (stat);
        }

        /// <summary>
        /// Marshal.SizeOf supplies the unmanaged size of the struct as the size argument. The
        /// native result is ignored and true is always returned.
        /// </summary>
        internal virtual bool InvokeReadAppStatusInfo(ref TMCXStatus Status)
        {
            ReadAppStatusInfo(ref Status, Marshal.SizeOf(Status));
            return (true);
        }

        /// <summary>
        /// Same pattern as InvokeReadAppStatusInfo: the result is ignored and true is returned.
        /// </summary>
        internal virtual bool InvokeWriteInputs(ref TMCXStatus Status)
        {
            WriteInputs(ref Status, Marshal.SizeOf(Status));
            return (true);
        }

        /// <summary>
        /// The key enum is narrowed to a byte and the pressed flag becomes 1 or 0. The native
        /// result is ignored.
        /// </summary>
        public virtual bool InvokePressKey(KEYS Key, bool Pressed)
        {
            WriteKeyboard((byte)Key, Pressed?(byte)1:(byte)0);
            return (true);
        }

        /// <summary>
        /// Passes the struct by ref with its unmanaged size and always returns true.
        /// </summary>
        public virtual bool InvokeReadAppDebugInfo(ref TAppDebugInfo dbg)
        {
            ReadAppDebugInfo(ref dbg, Marshal.SizeOf(dbg));
            return (true);
        }

        public virtual bool InvokeWriteAppDebugInfo(ref TAppDebugInfo dbg)
        {
            WriteAppDebugInfo(ref dbg, Marshal.SizeOf(dbg));
            return (true);
        }

        public virtual int InvokeGetAppPC()
        {
            int PC = GetAppPC();
            return (PC);
        }

        /// <summary>
        /// Unlike WriteMemory, a nonzero native result counts as success here. retBuff must already
        /// be allocated with room for len bytes.
        /// </summary>
        public virtual bool InvokeReadMemory(MemoryType memType, int address, int len, [Out] byte[] retBuff)
        {
            bool ret;

            int iRet = ReadMemory((int)memType, address, (int)len, retBuff);
            if (iRet != 0)
            {
                ret = true;
            }
            else
            {
                ret = false;
            }
            return (ret);
        }

        /// <summary>
        /// A native result of 0 means success, the opposite of InvokeReadMemory.
        /// </summary>
        public virtual bool InvokeWriteMemory(MemoryType memType, int address, int len, byte[] writeBuff)
        {
            bool ret = false;

            int iRet = WriteMemory((int)memType, address, (int)len, writeBuff);
            if (iRet != 0)
            {
                ret = false;
            }
            else
            {
                ret = true;
            }
            return (ret);
        }

        /// <summary>
        /// Zero result means success, matching InvokeWriteMemory.
        /// </summary>
        public virtual bool InvokeWriteIO(IO_TYPE ioType, int address, int data)
        {
            bool ret = false;

            int iRet =WriteIO((int)ioType, address, data);
            if (iRet != 0)
            {
                ret = false;
            }
            else
            {
                ret = true;
            }
            return (ret);
        }

        /// <summary>
        /// data is set to 0 first because an out parameter must be assigned, and the ref argument
        /// passed on needs a value. It stays 0 if the native side does not write it.
        /// </summary>
        public virtual bool InvokeReadIO(IO_TYPE ioType, int address, out int data)
        {
            bool ret = false;
            data = 0;

            int iRet = ReadIO((int)ioType, address, ref data);
            if (iRet != 0)
            {
                ret = false;
            }
            else
            {
                ret = true;
            }
            return (ret);
        }

        /// <summary>
        /// Nonzero native result counts as success, as with InvokeReadMemory.
        /// </summary>
        public virtual bool InvokeRun(RunMode runMode, int romAddress, int len)
        {
            bool ret;

            int iRet = Run((int)runMode, (int)romAddress,len);
            if (iRet != 0)
            {
                ret = true;
            }
            else
            {
                ret = false;
            }
            return (ret);
        }

        /// <summary>
        /// Nonzero result means success. The casts of address and len are int-to-int and change
        /// nothing.
        /// </summary>
        public virtual bool InvokeSetWatchpoint(int index, int Task, int memType, int address, int len)
        {
            bool ret;

            int iRet = SetWatchpoint(index, Task, memType, (int)address, (int)len);;
            if (iRet != 0)
            {
                ret = true;
            }
            else
            {
                ret = false;
            }
            return (ret);
        }

        public virtual int InvokeGetMaxWatchpoints()
        {
            int MaxBP;

            MaxBP = GetMaxWatchpoints();
            return (MaxBP);
        }

        /// <summary>
        /// Returns true unconditionally; ClearAllWatchpoints reports nothing.
        /// </summary>
        public virtual bool InvokeClearAllWatchpoints()
        {
            ClearAllWatchpoints();
            return (true);
        }

        /// <summary>
        /// Allocates 100-entry arrays for program counters and frames and tells the native side
        /// that limit through pc.Length. It returns the native result, and the out arrays are
        /// always the full 100 entries long.
        /// </summary>
        public virtual int InvokeGetBacktrace(out int[] pc, out int[] sf)
        {
            pc = new int[100];
            sf = new int[100];

            int ret = GetBacktrace(pc.Length, pc, sf);
            return (ret);
        }

        /// <summary>
        /// An sp0 of -1 falls back to a plain ReadMemory of the range. Any other value goes to
        /// ReadBacktraceStack. Both paths count a nonzero result as success.
        /// </summary>
        public virtual bool InvokeReadBacktraceStack(MemoryType memType, int address, int len, [Out] byte[] retBuff, [Out] int sp0)
        {
            bool ret = false;

            if (sp0 == -1)
            {
                ret = ReadMemory((int)memType, (int)address, (int)len, retBuff) != 0;
            }
            else
            {
                ret = ReadBacktraceStack((int)memType, (int)address, (int)len, retBuff, (int)sp0) != 0;
            }
            return (ret);
        }

        public virtual int InvokeGetNodeID()
        {
            return (GetNodeID());
        }

        public virtual void InvokeSetNodeID(int iNewNodeID)
        {
            SetNodeID(iNewNodeID);
        }

        /// <summary>
        /// Returns the native status code unchanged. iValue is both passed in and written back
        /// through ref.
        /// </summary>
        public virtual int InvokeReadVar(int iNodeID, int iAddress, ref int iValue)
        {
            return(ReadVar(iNodeID, (int)iAddress, ref iValue));
        }

        public virtual int InvokeWriteVar(int iNodeID, int iAddress, int iValue)
        {
            return (WriteVar(iNodeID, (int)iAddress, (int)iValue));
        }

        /// <summary>
        /// Sizes the output as one int per variable per sample. For example, 3 ids and 50 samples
        /// give 150 ints. Dates are cast to uint, keeping the low 32 bits. ScanMode and
        /// VarID.Length are cast to byte, so a list longer than 255 wraps. A null VarID throws
        /// before any native call.
        /// </summary>
        public virtual int InvokeReadHisData(string cFileName, int iFileID, Int64 StartDate, Int64 EndDate, int NSamples, int NPeriod, int ScanMode, uint[] VarID, out int[] OutputBuffer)
        {
            OutputBuffer = new int[VarID.Length * NSamples];

            return (ReadHisData(cFileName, (uint)iFileID, (uint)StartDate, (uint)EndDate
                                , (uint)NSamples, (uint)NPeriod, (byte)ScanMode, (byte)VarID.Length, VarID, OutputBuffer));
        }

        /// <summary>
        /// Invoked by the native library through m_del, on whatever thread it calls from, so
        /// subscribers may need to marshal to a UI thread. It returns 0 whether or not anyone is
        /// subscribed.
        /// </summary>
        public int UpdateAppStatus(int ThreadID,AppStatusEvent appEvent )
        {
            if (statusChangedHandler != null) statusChangedHandler(ThreadID, appEvent);

            return (0);
        }

        /// <summary>
        /// Reached from native code through m_log; with no subscriber the message is dropped.
        /// </summary>
        public void LogWriteFn(StringBuilder cMsg, short iDetail)
        {
            if (LogWriteHandler != null) LogWriteHandler(cMsg.ToString(), iDetail);
        }

        /// <summary>
        /// Both delegate types are marked cdecl so their function pointers match the convention the
        /// native library uses when calling back.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void CallbackDelegateLogWrite(StringBuilder cMsg, short iDetail);

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        protected delegate int CallbackDelegateUpdateAppStatus(int ThreadID, AppStatusEvent appEvent);

        /// <summary>
        /// The length sent is data.Length cast to byte and Ext becomes 1 or 0. A null data throws
        /// before the native call.
        /// </summary>
        public void SendCANFrame(int CobID, bool Ext, byte[] data)
        {
            WriteToVCAN((uint)CobID, (byte)(Ext?1:0), (byte)data.Length, data);
        }

        /// <summary>
        /// Reads into a fixed 8-byte buffer and then copies the reported length l into a fresh
        /// array. For example, l = 3 gives a 3-byte data array. An l above 8 makes Array.Copy
        /// throw. The out values are filled even when the native result is 0, which returns false.
        /// </summary>
        public bool ReceiveCANFrame(out int CobID, out bool Ext, out byte[] data)
        {
            uint co;
            byte e, l;
            byte[] buff = new byte[8];

            int ret = ReadFromVCAN(out co, out e, out l, buff);

            CobID = (int)co;
            Ext = (e== 0)?false:true;
            data = new byte[l];
            Array.Copy(buff, data, l);
            
            return (ret != 0) ? true : false;
        }
        #endregion
    }
}
