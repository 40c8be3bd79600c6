/*
 * Runs the debugger against a remote node over the DLL's virtual CAN bus instead of the local
 * simulator. The base is opened in comm-only mode, and most overrides encode a command into an
 * 8-byte frame and wait for the node's reply through SendDebugCommand. All sends and status
 * updates lock the same type object, so frames from every instance are serialized. InvokeLoadBin
 * caches the node's limits and starts a background thread that polls status and raises the base
 * status event when it changes. InvokeDone stops that thread before closing the base.
 */
using System;
using System.Runtime.InteropServices;

namespace GarneTra
{
   class RemoteDebuggerInterface : AllaNex.AllaNexInterface
   {
      /// <summary>
      /// Milliseconds to wait for a matching reply frame.
      /// </summary>
      private static int ResponseTimeout = 20000;
      /// <summary>
      /// Milliseconds between status polls in ThreadProc.
      /// </summary>
      private static int UpdateStatusDelay = 2000;
      /// <summary>
      /// Base of both request and reply CAN ids; node ids are added in 7-bit fields above it.
      /// </summary>
      private static int DebugBaseCobID = 0x20000;

      /// <summary>
      /// The value is sent in frame byte 0; memory commands also OR a memory type into bits 5 and
      /// up.
      /// </summary>
      enum DebugCommand
      {
         DBG_DONE = 0,
         DBG_RESET = 1,
         DBG_GETMAXBRKPT = 2,
         DBG_GETMAXWTCPT = 3,
         DBG_GETBIOSVER = 4,
         DBG_GETTHREADID,
         DBG_SETTHREADID,
         DBG_GETAPPSTATUS,
         DBG_GETAPPPC,
         DBG_RUN,
         DBG_SETBRKPT,
         DBG_GETDBGSTATUS,
         DBG_READMEM4,
         DBG_WRITEMEM1,
         DBG_WRITEMEM2,
         DBG_WRITEMEM4 = 15,
      }
      /// <summary>
      /// Taken from the session id and checked to be 1..127 on every send.
      /// </summary>
      private int RemoteNodeID;
      private int MyNodeID;
      private int BiosVer;
      private int MaxBreakpoints;
      private int MaxWatchpoints;
      /// <summary>
      /// Set true before each wait and cleared only when a matching reply arrives, so after a
      /// timeout it stays true.
      /// </summary>
      private bool CommError;
      /// <summary>
      /// Last status passed to UpdateDbgStatus; ThreadProc compares the polled debug status against
      /// it.
      /// </summary>
      private AllaNex.AppStatusEvent CurrStatus = AllaNex.AppStatusEvent.errNVMInit;
      private System.Threading.Thread th;

      /// <summary>
      /// Opens the base in comm-only mode; this side uses node id 127.
      /// </summary>
      public RemoteDebuggerInterface(int iSessionID, AllaNex.AllaNexInterface.DllLogWriteHandler LogFn)
         : base(iSessionID, LogFn, true)
      {
         RemoteNodeID = iSessionID;
         MyNodeID = 127;
      }

      #region public functions
      /// <summary>
      /// Tells the node the session is ending, aborts the polling thread, and waits 1 s before the
      /// base Done runs.
      /// </summary>
      public override void InvokeDone()
      {
         SendDebugCommand(DebugCommand.DBG_DONE, 0, 0, 0);
         if(th != null)
         { 
            th.Abort();
            System.Threading.Thread.Sleep(1000);
            th = null;
         }
         base.InvokeDone();
      }
      /// <summary>
      /// Cached by InvokeLoadBin and 0 before it runs.
      /// </summary>
      public override int InvokeGetBiosVer()
      {
         return BiosVer;
      }
      /// <summary>
      /// SendDebugCommand returns 0 on timeout, so a BIOS version of 0 means the node did not
      /// answer and loading stops. The limits are cached, the polling thread is started once, and
      /// the file is then loaded through the DLL.
      /// </summary>
      public override bool InvokeLoadBin(string binFileName)
      {
         BiosVer = SendDebugCommand(DebugCommand.DBG_GETBIOSVER, 0, 0, 0);
         if (BiosVer == 0)
            return false;
         MaxBreakpoints = SendDebugCommand(DebugCommand.DBG_GETMAXBRKPT, 0, 0, 0);
         MaxWatchpoints = SendDebugCommand(DebugCommand.DBG_GETMAXWTCPT, 0, 0, 0);
         if(th == null)
         {
            th = new System.Threading.Thread(ThreadProc);
            th.Name = "nvmdebugger.ThreadProc";
            th.Start();
         }
         return base.InvokeLoadBin(binFileName);
      }
      /// <summary>
      /// Returns the CommError flag left by the last command instead of sending a reset.
      /// </summary>
      public override bool InvokeReset()
      {
         return CommError;
      }
      public override int InvokeGetThreadID()
      {
         return SendDebugCommand(DebugCommand.DBG_GETTHREADID, 0, 0, 0);
      }
      public override int InvokeSetThreadID(int iThreadID)
      {
         // The thread id travels in frame byte 1, so only its low 8 bits are sent.
         return SendDebugCommand(DebugCommand.DBG_SETTHREADID, 0, 0, (byte)iThreadID);
      }
      public override bool InvokeSetBreakpoint(int index, int Task, long romAddress)
      {
         // The address fills bytes 4-7 and the index bytes 2-3, with the task in byte 1. A reply
         // of 0 is success.
         return SendDebugCommand(DebugCommand.DBG_SETBRKPT, (int)romAddress, (byte)index, (byte)Task) == 0;

      }
      public override int InvokeGetMaxBreakpoints()
      {
         return MaxBreakpoints;
      }
      /// <summary>
      /// Overwrites every slot from MaxBreakpoints-1 down to 0 with task 2 and address 0; this does
      /// nothing if the limit is 0.
      /// </summary>
      public override bool InvokeClearAllBreakpoints()
      {
         int i = InvokeGetMaxBreakpoints();
         while (--i >= 0)
            InvokeSetBreakpoint(i, 2, 0x0);
         return true;
      }
      public override AllaNex.AppStatusEvent InvokeGetAppStatus()
      {
         return (AllaNex.AppStatusEvent) SendDebugCommand(DebugCommand.DBG_GETAPPSTATUS, 0, 0, 0);
      }
      public AllaNex.AppStatusEvent InvokeGetDebugStatus()
      {
         return (AllaNex.AppStatusEvent) SendDebugCommand(DebugCommand.DBG_GETDBGSTATUS, 0, 0, 0);
      }
      public override int InvokeGetAppPC()
      {
         return SendDebugCommand(DebugCommand.DBG_GETAPPPC, 0, 0, 0);
      }

      /// <summary>
      /// Reads 4 bytes per command and unpacks the reply low byte first. For example, len 6 takes
      /// two commands: the first fills bytes 0-3 and the second only bytes 4-5. The result is
      /// CommError from the last command.
      /// </summary>
      public override bool InvokeReadMemory(AllaNex.MemoryType memType, int address, int len, [Out] byte[] retBuff)
      {
         int val, i=0;
         lock (typeof(RemoteDebuggerInterface))
         {
         for (; i < len ; i += 4) {
            val = SendDebugCommand(DebugCommand.DBG_READMEM4, memType, address + i, 4, 0);
            retBuff[i] = (byte) val;
            if (i+1 < len)
               retBuff[i+1] = (byte) (val >> 8);
            if(i+2 < len)
               retBuff[i+2] = (byte) (val >> 16);
            if (i+3 < len)
               retBuff[i+3] = (byte) (val >> 24);
         }
         return CommError;
         }
      }
      /// <summary>
      /// Sends one command per byte, with the byte value as parameter 2 and the memory type as
      /// parameter 3, and returns CommError from the last write.
      /// </summary>
      public override bool InvokeWriteMemory(AllaNex.MemoryType memType, int address, int len, byte[] writeBuff)
      {
         lock (typeof(RemoteDebuggerInterface))
         {
         for (int i = 0; i < len; i++)
            SendDebugCommand(DebugCommand.DBG_WRITEMEM1, memType, address + i, writeBuff[i], (byte)memType);
         return CommError;
         }
      }
      /// <summary>
      /// The thread id is read before running, and errNVMOk is raised at once with it. The length
      /// is sent as 16 bits and the run mode as a byte.
      /// </summary>
      public override bool InvokeRun(AllaNex.RunMode runMode, int romAddress, int len)
      {
         int CurrTask = InvokeGetThreadID();
         bool retVal = (SendDebugCommand(DebugCommand.DBG_RUN, romAddress, (ushort)len, (byte)runMode) == 0);
         UpdateDbgStatus(CurrTask, AllaNex.AppStatusEvent.errNVMOk);
         return retVal;
      }

      public override bool InvokeSetWatchpoint(int index, int Task, int memType, int address, int len)
      {
         return false;
      }
      public override int InvokeGetMaxWatchpoints()
      {
         return MaxWatchpoints;
      }
      public override bool InvokeClearAllWatchpoints()
      {
         int i = InvokeGetMaxWatchpoints();
         while (--i >= 0)
            InvokeSetWatchpoint(i, 0, 0, 0, 0);
         return true;
      }
      /// <summary>
      /// The arrays are allocated but left zeroed, and 0 frames are reported.
      /// </summary>
      public override int InvokeGetBacktrace(out int[] pc, out int[] sf)
      {
         pc = new int[100];
         sf = new int[100];
         return 0;
      }
      /// <summary>
      /// Any sp0 other than -1 returns false; -1 reads the range as plain memory.
      /// </summary>
      public override bool InvokeReadBacktraceStack(AllaNex.MemoryType memType, int address, int len, [Out] byte[] retBuff, [Out] int sp0)
      {
         if(sp0 != -1)
            return false;
         return InvokeReadMemory(memType, address, len, retBuff);
      }
      #endregion

      #region private utility functions
      /// <summary>
      /// Shifts the memory type into bits 5 and up of the command byte. For example, READMEM4 (12)
      /// with a type valued 1 gives 44.
      /// </summary>
      private int SendDebugCommand(DebugCommand cmd, AllaNex.MemoryType memType, int iParam1, int iParam2, byte iParam3)
      {
         return SendDebugCommand(cmd | (DebugCommand)((int)memType << 5), iParam1, iParam2, iParam3);
      }
      private int SendDebugCommand(DebugCommand cmd, int iParam1, int iParam2, byte iParam3)
      {
         // The node id must fit the 7-bit field used in both CAN ids.
         if (RemoteNodeID < 1 || RemoteNodeID > 127)
            throw (new Exception("nvmdebugger: Invalid node id"));

         int iRetVal = 0;
         lock (typeof(RemoteDebuggerInterface))
         {
            // Frame layout: byte 0 is the command, byte 1 is parameter 3, bytes 2-3 are the low 16
            // bits of parameter 2 high byte first, and bytes 4-7 are parameter 1 big-endian.
            byte[] buff = new byte[8];
            buff[0] = (byte)cmd;
            buff[1] = iParam3;
            buff[2] = (byte)(iParam2 >> 8);
            buff[3] = (byte)(iParam2);
            buff[4] = (byte)(iParam1 >> 24);
            buff[5] = (byte)(iParam1 >> 16);
            buff[6] = (byte)(iParam1 >> 8);
            buff[7] = (byte)(iParam1);
            // Request id is base + (remote << 7) + this node; with remote 5 that is 0x20000 +
            // 0x280 + 0x7F = 0x202FF.
            AllaNex.AllaNexInterface.WriteToVCAN((UInt32)(DebugBaseCobID + (RemoteNodeID << 7) + MyNodeID), 1, 8, buff);

            CommError = true;
            // The expected reply id swaps the two node fields, so with remote 5 it is 0x20000 |
            // 0x3F80 | 5 = 0x23F85.
            UInt32 iCobID = (UInt32)(DebugBaseCobID | (MyNodeID << 7) | RemoteNodeID);
            byte iExtID, iDataLen;
            DateTime History = DateTime.Now;
            TimeSpan span = new TimeSpan(0, 0, 0);
            // Polls until a matching frame arrives or 20 s pass, sleeping 10 ms when nothing is
            // read. Frames with other ids are dropped and waiting goes on.
            while (span.TotalMilliseconds < ResponseTimeout)
            {
               int iLen = AllaNex.AllaNexInterface.ReadFromVCAN(out iCobID, out iExtID, out iDataLen, buff);
               if (iLen != 0)
               {
                  if (iCobID != (UInt32)(DebugBaseCobID | (MyNodeID << 7) | RemoteNodeID))
                  {
                     span = DateTime.Now - History;
                     continue;
                  }
                  // The reply value is the big-endian int in bytes 4-7; on timeout the method
                  // returns 0.
                  iRetVal = buff[7] + (buff[6] << 8) + (buff[5] << 16) + (buff[4] << 24);
                  CommError = false;
                  break;
               }
               else
                  System.Threading.Thread.Sleep(10);
               span = DateTime.Now - History;
            }
         }
         return iRetVal;
      }

      /// <summary>
      /// Every 2 s it polls the debug status, but it skips polling while the last command failed
      /// and logging mode is on. On a change it fetches the thread id and app status and raises
      /// them. An abort from InvokeDone ends the loop quietly.
      /// </summary>
      private void ThreadProc()
      {
         try
         {
            while (true)
            {
               if (!CommError || !GlobalProperties.LoggingMode)
               {
                  AllaNex.AppStatusEvent newStatus = InvokeGetDebugStatus();
                  if (newStatus != CurrStatus)
                     UpdateDbgStatus(InvokeGetThreadID(), InvokeGetAppStatus());
               }
               System.Threading.Thread.Sleep(UpdateStatusDelay);
            }
         }
         catch (System.Threading.ThreadAbortException)
         {

         }

      }
      /// <summary>
      /// The shared lock keeps the stored status and the event it raises in step with other
      /// senders.
      /// </summary>
      private void UpdateDbgStatus(int ThreadID, AllaNex.AppStatusEvent NewStatus)
      {
         lock (typeof(RemoteDebuggerInterface))
         {
            CurrStatus = NewStatus;
            UpdateAppStatus(ThreadID, NewStatus);
         }
      }
      #endregion
   }
}
