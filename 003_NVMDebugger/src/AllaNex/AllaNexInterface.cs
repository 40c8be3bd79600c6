/*
 * Wraps the native NVMDebugDLL.dll: private P/Invoke declarations bind its cdecl exports, and
 * public virtual Invoke* methods expose them with managed types and bool or int results. The
 * constructor registers two managed callbacks with the DLL through Init and SetLog. The DLL then
 * reports status changes and log lines through them, and they are re-raised as the
 * statusChangedHandler and LogWriteHandler events. Subclasses override the Invoke* methods to
 * route operations elsewhere, and they call the public static VCom and VCAN functions directly.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace AllaNex
{
   /// <summary>  
   /// Summary description for AllaNex.  
   /// </summary>  
   class AllaNexInterface
   {
      /// <summary>
      /// Managed signatures for subscribers: the status event gets the thread id and new status,
      /// and the log event gets the message already converted to a string.
      /// </summary>
      public delegate void DllEventHandler(int ThreadID, AppStatusEvent eventReceived);
      public delegate void DllLogWriteHandler(string cMsg, int iDetail);
      public event DllEventHandler statusChangedHandler;
      public event DllLogWriteHandler LogWriteHandler;

      /// <summary>
      /// Both callback delegates are held in fields so they stay reachable by the garbage collector
      /// for as long as this object lives, because the DLL keeps the function pointers and may call
      /// them at any time.
      /// </summary>
      private CallbackDelegateUpdateAppStatus m_del;
      private CallbackDelegateLogWrite m_log;

      /// <summary>
      /// Native log callback: the DLL passes the message as a char buffer, marshalled here as a
      /// StringBuilder, plus a short detail level.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      private delegate void CallbackDelegateLogWrite(StringBuilder cMsg, short iDetail);

      /// <summary>
      /// Native status callback; UpdateAppStatus always hands 0 back to the DLL as the return
      /// value.
      /// </summary>
      [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
      protected delegate int CallbackDelegateUpdateAppStatus(int ThreadID, AppStatusEvent appEvent);

     #region Simulator27 functions  
      /// <summary>
      /// Registers the status callback and session id; the comm-only flag travels as a byte, 1 or
      /// 0.
      /// </summary>
      [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "Init")]
      private static extern void Init(CallbackDelegateUpdateAppStatus callbackForUpdateAppStatus, int iSessionID, byte bCommOnly);

      [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "SetLog")]
      private static extern void SetLog(CallbackDelegateLogWrite callbackForLogWrite, string LogFile, short iDetailsLevel);

      [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "Done")]
      private static extern void Done();

      [DllImport ("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "GetBiosVer")]
      private static extern int GetBiosVer();

      [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "LoadBin")]
      private static extern int LoadBin(string binFileName);

      [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "Reset")]
      private static extern void Reset();

      [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "GetThreadID")]
      private static extern int GetThreadID();

      [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "SetThreadID")]
      private static extern int SetThreadID(int iThreadID);


      [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "SetBreakpoint")]
      private static extern int SetBreakpoint(int index, int task, int romAddress);
      [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "GetMaxBreakpoints")]
      private static extern int GetMaxBreakpoints();
      [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "ClearAllBreakpoints")]
      private static extern void ClearAllBreakpoints();

      [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "GetAppStatus")]
      private static extern int GetAppStatus();
      [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "GetAppPC")]
      private static extern int GetAppPC();
      /// <summary>
      /// retBuff is marked [Out] so the bytes the DLL writes are copied back into the caller's
      /// managed array.
      /// </summary>
      [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "ReadMemory")]
      private static extern int ReadMemory(int memType, int address, int len, [Out] byte[] retBuff);
      [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "WriteMemory")]
      private static extern int WriteMemory(int memType, int address, int len, byte[] writeBuff);
      [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "Run")]
      private static extern int Run(int runMode, int romAddress, int len);

      [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "SetWatchpoint")]
      private static extern int SetWatchpoint(int index, int task, int memType, int address, int len);
      [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "GetMaxWatchpoints")]
      private static extern int GetMaxWatchpoints();
      [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "ClearAllWatchpoints")]
      private static extern void ClearAllWatchpoints();
      /// <summary>
      /// Fills the pc and sf arrays up to maxLen entries and returns an int count or status.
      /// </summary>
      [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "GetBacktrace")]
      private static extern int GetBacktrace(int maxLen, int[] pc, int[] sf);
      [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "ReadBacktraceStack")]
      private static extern int ReadBacktraceStack(int memType, int address, int len, [Out] byte[] retBuff, [Out] int sp0);


      [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "GetNodeID")]
      private static extern int GetNodeID();
      [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "ReadVar")]
      private static extern int ReadVar(int iNodeID, int iAddress, ref int iValue);
      [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "WriteVar")]
      private static extern int WriteVar(int iNodeID, int iAddress, int iValue);

      /// <summary>
      /// Reads samples for the listed variables into OutputBuffer; the caller must size
      /// OutputBuffer to hold every sample.
      /// </summary>
      [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "ReadHisData")]
      private static extern int ReadHisData(string FileName, uint FileID, uint StartDate, uint EndDate, uint NSamples, uint NPeriod, uint ScanMode, byte VarListLen, uint[] VarList, [Out] int[] OutputBuffer);

      /// <summary>
      /// The virtual serial and CAN entry points are public static so other classes can call them
      /// without going through an instance.
      /// </summary>
      [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "ReadFromVCom")]
      public static extern int ReadFromVCom(byte iPort, int MaxLen, [Out] byte[] buff);
      [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "WriteToVCom")]
      public static extern int WriteToVCom(byte iPort, int Len, byte[] buff);
      /// <summary>
      /// Returns the frame length, or 0 when no frame was read, and fills the CAN id, extended
      /// flag, data length and data bytes.
      /// </summary>
      [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "ReadFromVCAN")]
      public static extern int ReadFromVCAN(out UInt32 iCobID, out byte Ext, out byte Len, [Out] byte[] buff);
      [DllImport("NVMDebugDLL.dll", CallingConvention = CallingConvention.Cdecl,
                 EntryPoint = "WriteToVCAN")]
      public static extern int WriteToVCAN(UInt32 iCobID, byte Ext, byte Len, byte[] buff);
      #endregion

      /// <summary>
      /// Init must run before SetLog because SetLog installs logging on the session Init opened.
      /// Log output starts with no file name and detail level 80.
      /// </summary>
      public AllaNexInterface(int SessionID, DllLogWriteHandler LogFn, bool bCommOnly)
      {
         m_del = new CallbackDelegateUpdateAppStatus(UpdateAppStatus);
            m_log = null;
         m_log = new CallbackDelegateLogWrite(LogWriteFn);
         LogWriteHandler += LogFn;
         Init(m_del, SessionID, bCommOnly ? (byte)1 : (byte)0);
         if (m_log == null)
            SetLog(null, "", 80);
         else
            SetLog(m_log, "", 80);
      }

      /// <summary>
      /// Same as the main constructor with the comm-only flag cleared.
      /// </summary>
      public AllaNexInterface(int SessionID, DllLogWriteHandler LogFn)
         : this(SessionID, LogFn, false) { }

      /// <summary>
      /// Calls InvokeDone, which is virtual, so a subclass's override also runs during
      /// finalization.
      /// </summary>
      ~AllaNexInterface()
      {
         InvokeDone();
      }

      #region public functions
      public virtual void InvokeDone()
      {
         Done();
      }
      public virtual int InvokeGetBiosVer()
      {
         return GetBiosVer();
      }
      /// <summary>
      /// The DLL reports success as 0.
      /// </summary>
      public virtual bool InvokeLoadBin(string binFileName)
      {
         return LoadBin(binFileName) == 0;
      }
      /// <summary>
      /// Reuses the stored log callback, so only the file name and detail level change.
      /// </summary>
      public virtual void InvokeSetLog(string LogFile, short DetailLevel)
      {
          SetLog(m_log, LogFile, DetailLevel);
      }
      /// <summary>
      /// The DLL's Reset returns nothing, so this method always reports true.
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
      /// romAddress is narrowed to 32 bits before the call; the DLL reports success as 0.
      /// </summary>
      public virtual bool InvokeSetBreakpoint(int index, int Task, long romAddress)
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

      /// <summary>
      /// The DLL's int status code is cast straight to the enum.
      /// </summary>
      public virtual AppStatusEvent InvokeGetAppStatus()
      {
         return (AppStatusEvent)GetAppStatus();
      }
      public virtual int InvokeGetAppPC()
      {
         return GetAppPC();
      }

      /// <summary>
      /// Unlike WriteMemory, ReadMemory counts a nonzero DLL result as success.
      /// </summary>
      public virtual bool InvokeReadMemory(MemoryType memType, int address, int len, [Out] byte[] retBuff)
      {
         return ReadMemory((int)memType, address, len, retBuff) != 0;
      }
      /// <summary>
      /// Here a DLL result of 0 is success.
      /// </summary>
      public virtual bool InvokeWriteMemory(MemoryType memType, int address, int len, byte[] writeBuff)
      {
         return WriteMemory((int)memType, address, len, writeBuff) == 0;
      }
      /// <summary>
      /// A nonzero DLL result is mapped to true.
      /// </summary>
      public virtual bool InvokeRun(RunMode runMode, int romAddress, int len)
      {
         return Run((int)runMode, romAddress, len) != 0;
      }

      /// <summary>
      /// A nonzero DLL result is mapped to true.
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
      /// Allocates 100-entry pc and sf arrays and passes 100 as the limit, so at most 100 frames
      /// can come back; the return value is the DLL's result.
      /// </summary>
      public virtual int InvokeGetBacktrace(out int[] pc, out int[] sf)
      {
         pc = new int[100];
         sf = new int[100];
         return GetBacktrace(pc.Length, pc, sf);
      }
      /// <summary>
      /// An sp0 of -1 skips the backtrace call and reads the range as plain memory instead.
      /// </summary>
      public virtual bool InvokeReadBacktraceStack(MemoryType memType, int address, int len, [Out] byte[] retBuff, [Out] int sp0)
      {
          if (sp0 != -1)
          {
              return ReadBacktraceStack((int) memType, address, len, retBuff, sp0) != 0;
          }
          // sp0 == -1
          return ReadMemory((int)memType, address, len, retBuff) != 0;
      }

      public virtual int InvokeGetNodeID()
      {
         return GetNodeID();
      }
      /// <summary>
      /// iValue is passed by reference so the DLL writes the read value back into the caller's
      /// variable.
      /// </summary>
      public virtual int InvokeReadVar(int iNodeID, int iAddress, ref int iValue)
      {
         return ReadVar(iNodeID, iAddress, ref iValue);
      }
      public virtual int InvokeWriteVar(int iNodeID, int iAddress, int iValue)
      {
         return WriteVar(iNodeID, iAddress, iValue);
      }

      /// <summary>
      /// Returns the DLL's result and creates OutputBuffer here, so callers pass no buffer of their
      /// own.
      /// </summary>
      public virtual int InvokeReadHisData(string cFileName, int iFileID, long StartDate, long EndDate,
         int NSamples, int NPeriod, int ScanMode, UInt32 [] VarID, out int[] OutputBuffer)
      {
         // One int per sample per variable, for example NSamples 10 with 3 ids gives 30 ints.
         OutputBuffer = new int[NSamples * VarID.Length];
         // Arguments are narrowed to the native widths: the id and date values become uint,
         // ScanMode passes through a byte cast, and the variable count is sent as a byte.
         return ReadHisData(cFileName, (uint)iFileID, (uint)StartDate, (uint)EndDate, (uint)NSamples, (uint)NPeriod, (byte)ScanMode, (byte)VarID.Length, VarID, OutputBuffer);
      }

      #endregion

      #region private utility functions
      /// <summary>
      /// Invoked by the DLL through m_del; it raises statusChangedHandler when there are
      /// subscribers and returns 0 to the DLL.
      /// </summary>
      public int UpdateAppStatus(int ThreadID, AppStatusEvent appEvent)
      {
          if (statusChangedHandler != null)
            statusChangedHandler(ThreadID, appEvent);
         return 0;
      }
      /// <summary>
      /// Invoked by the DLL through m_log; it turns the StringBuilder into a string before raising
      /// LogWriteHandler.
      /// </summary>
      public void LogWriteFn(StringBuilder cMsg, short iDetail)
      {
         if (LogWriteHandler != null)
            LogWriteHandler(cMsg.ToString(), iDetail);
      }
      #endregion
   }
}
