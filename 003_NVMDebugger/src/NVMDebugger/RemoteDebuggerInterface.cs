/*
 * Drives a remote target node over the VCAN bus through the AllaNexInterface overrides. Each
 * debugger call becomes one or more 8-byte request frames sent by SendDebugCommand, which then
 * polls for the matching reply frame and returns its 32-bit payload, or 0 after the timeout.
 * InvokeLoadBin has to run first: it reads the BIOS version and the breakpoint and watchpoint
 * limits, and it starts a background thread that polls the target status every two seconds. That
 * thread and the callers share CurrStatus and CommError, and all bus traffic goes through one lock
 * on the class type, which is also taken around multi-frame reads and writes. InvokeDone ends the
 * session and stops the thread.
 */
using System;
using System.Runtime.InteropServices;
using LandeTec;
using System.Threading;
using System.IO;

namespace NVMDebugger {
    #region RemoteDebuggerInterface
    internal class RemoteDebuggerInterface : AllaNexInterface {
        /// <summary>
        /// Node of the target, taken from the session ID; it must be 1..127 or SendDebugCommand
        /// throws.
        /// </summary>
        private int RemoteNodeID;
        /// <summary>
        /// Own node, fixed at 127 by the constructor; it forms part of both the request and the
        /// reply COB IDs.
        /// </summary>
        private int MyNodeID;
        private int BiosVer;
        private int MaxBreakpoints;
        private int MaxWatchpoints;
        /// <summary>
        /// Set true before each request and cleared only when the reply arrives, so after a call it
        /// is true exactly when that call timed out.
        /// </summary>
        private bool CommError;
        private Thread th;
        /// <summary>
        /// Last status passed to UpdateAppStatus; the polling thread compares the target's debug
        /// status with it to decide when to report.
        /// </summary>
        private AppStatusEvent CurrStatus = AppStatusEvent.errNVMInit;

        /// <summary>
        /// Reply wait in milliseconds for each command.
        /// </summary>
        private static int ResponseTimeout = 20000;
        private static int UpdateStatusDelay = 2000;
        /// <summary>
        /// Bit 17 is the base of both request and reply COB IDs; the two node numbers fill the
        /// lower 14 bits, 7 bits each.
        /// </summary>
        private static int DebugBaseCobID = 1 << 17;

        private enum DebugCommand {
            DBG_DONE = 0,
            DBG_RESET = 1,
            DBG_GETMAXBRKPT = 2,
            DBG_GETMAXWTCPT = 3,
            DBG_GETBIOSVER = 4,
            DBG_GETTHREADID = 5,
            DBG_SETTHREADID = 6,
            DBG_GETAPPSTATUS = 7,
            DBG_GETAPPPC = 8,
            DBG_RUN = 9,
            DBG_SETBRKPT = 10,
            DBG_GETDBGSTATUS = 11,
            DBG_READMEM4 = 12,
            DBG_WRITEMEM1 = 13,
            DBG_WRITEMEM2 = 14,
            DBG_WRITEMEM4 = 15
        }

        public RemoteDebuggerInterface(int iSessionID, AllaNexInterface.DllLogWriteHandler LogFn)
            : base(iSessionID, LogFn, true) {
            RemoteNodeID = iSessionID;
            MyNodeID = 127;
        }

        public override void InvokeDone() {
            // The target is told the session ends before the polling thread is aborted; the
            // one-second wait comes before the base shutdown.
            SendDebugCommand(DebugCommand.DBG_DONE, 0, 0, 0);
            if (th != null) {
                th.Abort();
                Thread.Sleep(1000);
                th = null;
            }
            base.InvokeDone();
        }
        public override int InvokeGetBiosVer() {
            return BiosVer;
        }
        public override bool InvokeLoadBin(string binFileName) {
            // SendDebugCommand also returns 0 on timeout, so a silent target stops the load here.
            BiosVer = SendDebugCommand(DebugCommand.DBG_GETBIOSVER, 0, 0, 0);
            if (BiosVer == 0) return false;
            MaxBreakpoints = SendDebugCommand(DebugCommand.DBG_GETMAXBRKPT, 0, 0, 0);
            MaxWatchpoints = SendDebugCommand(DebugCommand.DBG_GETMAXWTCPT, 0, 0, 0);
            // The polling thread is created once and kept across loads until InvokeDone clears it.
            if (th == null) {
                th = new Thread(new ThreadStart(ThreadProc));
                th.Name = "nvmdebugger.ThreadProc";
                th.Start();
            }
            return base.InvokeLoadBin(binFileName);
        }
        public override bool InvokeReset() {
            // Returns CommError, so true means the reset got no reply.
            lock (typeof(RemoteDebuggerInterface)) {
            SendDebugCommand(DebugCommand.DBG_RESET, 0, 0, 0);
            return CommError;
            }
        }
        public override int InvokeGetThreadID() {
            return SendDebugCommand(DebugCommand.DBG_GETTHREADID, 0, 0, 0);
        }
        public override int InvokeSetThreadID(int iThreadID) {
            return SendDebugCommand(DebugCommand.DBG_SETTHREADID, 0, 0, (Byte)iThreadID);
        }
        public override bool InvokeSetBreakpoint(int index, int Task, long romAddress) {
            // A reply of 0 means success. The address goes in the 32-bit field, the index (cut to
            // its low byte) in the 16-bit field, and the task in the byte field.
            return SendDebugCommand(DebugCommand.DBG_SETBRKPT, (int)romAddress, (UInt16)(Byte)index, (Byte)Task) == 0;
        }
        public override int InvokeGetMaxBreakpoints() {
            return MaxBreakpoints;
        }
        public override bool InvokeClearAllBreakpoints() {
            int i;
            // Counts down from MaxBreakpoints-1 to 0 and resets each slot with task 2 and address
            // 0; with a limit of 0 nothing is sent.
            for (i = InvokeGetMaxBreakpoints(); --i >= 0; )
                InvokeSetBreakpoint(i, 2, 0);
            return true;
        }
        public override AppStatusEvent InvokeGetAppStatus() {
            return (AppStatusEvent)SendDebugCommand(DebugCommand.DBG_GETAPPSTATUS, 0, 0, 0);
        }
        public AppStatusEvent InvokeGetDebugStatus() {
            return (AppStatusEvent)SendDebugCommand(DebugCommand.DBG_GETDBGSTATUS, 0, 0, 0);
        }
        public override int InvokeGetAppPC() {
            return SendDebugCommand(DebugCommand.DBG_GETAPPPC, 0, 0, 0);
        }
        public override bool InvokeReadMemory(MemoryType memType, int address, int len, [Out] Byte[] retBuff) {
            // read 4 memory bytes at a time
            int hi;
            // The outer lock keeps the chunk sequence from interleaving with the polling thread.
            // Monitor locks are reentrant, so the inner lock in SendDebugCommand does not block.
            lock (typeof(RemoteDebuggerInterface)) {
            // Each reply carries four bytes, least significant first, and the last chunk is cut to
            // len. For example, len 6 takes bytes 0-3 of the first reply and bytes 0-1 of the
            // second.
            for (int i = 0; i < len; i += 4) {
                hi = SendDebugCommand(DebugCommand.DBG_READMEM4, memType, address + i, 4, 0);
                retBuff[i] = (byte)hi;
                if (i + 1 < len) retBuff[i + 1] = (byte)(hi >> 8);
                if (i + 2 < len) retBuff[i + 2] = (byte)(hi >> 16);
                if (i + 3 < len) retBuff[i + 3] = (byte)(hi >> 24);
            }


            // Reflects only the last chunk, because every command resets CommError.
            return CommError;
            }
        }
        public override bool InvokeWriteMemory(MemoryType memType, int address, int len, Byte[] writeBuff) {
            lock (typeof(RemoteDebuggerInterface)) {
            for (int i = 0; i < len; i++) {

                // Sends one frame per byte: the byte value goes in the 16-bit field, and the
                // memory type goes both in the command's high bits and in the byte field.
                SendDebugCommand(DebugCommand.DBG_WRITEMEM1, memType, address + i, writeBuff[i], (Byte)memType);
            }
            return CommError;
            }
        }
        public override bool InvokeRun(RunMode runMode, int romAddress, int len) {
            // Read before RUN is sent, so that it can be reported together with errNVMOk
            // afterwards.
            int threadID = InvokeGetThreadID();
            bool retVal = SendDebugCommand(DebugCommand.DBG_RUN, romAddress, (UInt16)len, (Byte)runMode) == 0;
            // Sets CurrStatus to errNVMOk, so the polling thread reports again as soon as the
            // target's debug status differs from it.
            UpdateDbgStatus(threadID, AppStatusEvent.errNVMOk);
            return retVal;
        }
        public override bool InvokeSetWatchpoint(int index, int Task, int memType, int address, int len) {
            return false;
        }
        public override int InvokeGetMaxWatchpoints() {
            return MaxWatchpoints;
        }
        public override bool InvokeClearAllWatchpoints() {
            int i;
            for (i = InvokeGetMaxWatchpoints(); --i >= 0; )
                InvokeSetWatchpoint(i, 0, 0, 0, 0);
            return true;
        }
        public override int InvokeGetBacktrace(out int[] pc, out int[] sf) {
            pc = new int[100];
            sf = new int[100];
            return 0;
        }
        public override bool InvokeReadBacktraceStack(MemoryType memType, int address, int len, [Out] Byte[] retBuff, [Out] int sp0) {
            // Memory is read through InvokeReadMemory only when sp0 is -1; any other value returns
            // false.
            if (sp0 == -1) {
                return InvokeReadMemory(memType, address, len, retBuff);
            }
            return false;
        }

        private int SendDebugCommand(DebugCommand cmd, MemoryType memType, int iParam1, UInt16 iParam2, Byte iParam3) {
            // Packs the memory type into bits 5-7 of the command byte. For example, DBG_READMEM4
            // (12) with type 1 gives 12 | 32 = 44; bits above 7 are lost when data[0] is written.
            return SendDebugCommand((DebugCommand)((byte)cmd | (byte)memType << 5), iParam1, iParam2, iParam3);
        }
        private int SendDebugCommand(DebugCommand cmd, int iParam1, UInt16 iParam2, Byte iParam3) {
            if (RemoteNodeID < 1 || RemoteNodeID > 127) {
                throw new Exception("nvmdebugger: Invalid node id");
            }
            int result = 0;
            lock (typeof(RemoteDebuggerInterface)) {
                // Frame layout: command byte, byte parameter, 16-bit parameter big-endian, then
                // 32-bit parameter big-endian.
                byte[] data = new byte[8];
                data[0] = (byte)cmd;
                data[1] = iParam3;
                data[2] = (byte)(iParam2 >> 8);
                data[3] = (byte)iParam2;
                data[4] = (byte)(iParam1 >> 24);
                data[5] = (byte)(iParam1 >> 16);
                data[6] = (byte)(iParam1 >> 8);
                data[7] = (byte)iParam1;
                // Request ID is base + (remote << 7) + own node; for remote 5 that is 131072 + 640
                // + 127 = 131839.
                AllaNexInterface.WriteToVCAN((uint)(DebugBaseCobID + (RemoteNodeID << 7) + MyNodeID), 1, 8, data);
                CommError = true;

                // The reply ID swaps the node fields; for remote 5 it is 131072 | 16256 | 5 =
                // 147333. Frames with any other ID are read and dropped.
                uint responseCobID = (uint)(DebugBaseCobID | MyNodeID << 7 | RemoteNodeID);
                DateTime start = DateTime.Now;
                TimeSpan elapsed = new TimeSpan(0, 0, 0);
                uint cobID;
                byte flags, length;
                // Polls until a reply arrives or 20 s pass. It sleeps 10 ms only when no frame was
                // waiting, so queued frames are drained without delay.
                while (elapsed.TotalMilliseconds < ResponseTimeout) {
                    if (AllaNexInterface.ReadFromVCAN(out cobID, out flags, out length, data) != 0) {
                        if (cobID == responseCobID) {
                            // The reply value is big-endian in bytes 4-7; on timeout the result
                            // stays 0.
                            result = data[7] | data[6] << 8 | data[5] << 16 | data[4] << 24;
                            CommError = false;
                            break;
                        }
                    }
                    else
                        Thread.Sleep(10);
                    elapsed = DateTime.Now - start;
                }
            }
            return result;
        }

        private void ThreadProc() {
            try {
                while (true) {
                    // The poll is skipped only when the last command failed and logging mode is
                    // on.
                    if (!CommError || !GlobalProperties.LoggingMode) {
                        AppStatusEvent status = InvokeGetDebugStatus();
                        // On a change, the app status (not the debug status) becomes the new
                        // CurrStatus.
                        if (status != CurrStatus) {
                            UpdateDbgStatus(InvokeGetThreadID(), InvokeGetAppStatus());
                        }
                    }
                    Thread.Sleep(UpdateStatusDelay);
                }
            }
            catch (ThreadAbortException) {
            }
        }

        private void UpdateDbgStatus(int ThreadID, AppStatusEvent NewStatus) {
            // Runs under the shared lock, so CurrStatus and the report stay together whether they
            // come from InvokeRun or from the polling thread.
            lock (typeof(RemoteDebuggerInterface)) {
                CurrStatus = NewStatus;
                UpdateAppStatus(ThreadID, NewStatus);
            }
        }
    }
    #endregion
}
