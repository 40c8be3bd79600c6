/*
 * Stand-in for TCANopenMng of the maker's MyKLibrary.dll (can't be had): the CANopen manager of the
 * MyK device, a client with node id NodeID that talks through the driver given to SetDriver
 * (frames out with its CanWrite, answers from its OnReceivedCANframe).
 * - SDO, on 29-bit ids as TCANSpy decodes them: 0x4000 | server << 7 | client from client to server,
 *   0x8000 | client << 7 | server back. Objects are addressed as index << 8 | subindex.
 *   Expedited upload and download; segmented download for domains (WriteDomainAsync).
 * - Modbus variables (ReadMBVar) are objects 0x550000 + register.
 * - MPDO writes: destination-address MPDO on 0x180 + NodeID, node 0 = all.
 * - Heartbeat watch: a node is alive while its heartbeat (0x700 + node) is younger than
 *   HeartbeatTimeout; DeviceStatusChanged tells when a node comes or goes.
 * - Request list: a worker thread runs the domain downloads and the cyclic reads of
 *   AddMultipleReadVar, raising OnRequestCompleted after each read.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace MyKLibrary
{
    public class TCANopenMng
    {
        public class TCANrequest
        {
            public int DestNode;
            public int VarAddress;
            /// <summary>Value read (little endian), or the domain to download.</summary>
            public byte[] Data = new byte[4];
            /// <summary>0, or the SDO abort code of the last transfer.</summary>
            public int ReturnCode;
            /// <summary>Domain download: 0-100 percent done, 127 completed, 128 failed.</summary>
            public int Status;
            internal bool Domain;
        }

        public delegate void EventHandlerRequestCompleted(TCANrequest req);
        public delegate void EventHandlerDeviceStatusChanged();
        public event EventHandlerRequestCompleted OnRequestCompleted;
        public event EventHandlerDeviceStatusChanged DeviceStatusChanged;

        public int NodeID = 127;
        public int HeartbeatTimeout = 1500;
        public int SdoTimeout = 500;
        public int CyclicReadPeriod = 250;

        const int AbortTimeout = 0x05040000;
        const int AbortNoAnswer = 0x08000000;   // general error

        TCommDriver Driver;
        readonly object SdoLock = new object();
        readonly AutoResetEvent AnswerReady = new AutoResetEvent(false);
        volatile uint AnswerCobID = uint.MaxValue;
        byte[] Answer = new byte[8];
        readonly DateTime[] LastHeartbeat = new DateTime[128];
        readonly bool[] WasAlive = new bool[128];
        readonly List<TCANrequest> Requests = new List<TCANrequest>();
        Thread Worker;
        Timer StatusTimer;

        public TCANopenMng()
        {
            StatusTimer = new Timer(CheckDeviceStatus, null, 200, 200);
        }

        public void SetDriver(TCommDriver drv)
        {
            if (Driver != null)
                Driver.OnReceivedCANframe -= Driver_OnReceivedCANframe;
            Driver = drv;
            Driver.OnReceivedCANframe += Driver_OnReceivedCANframe;
        }

        void Driver_OnReceivedCANframe(uint CobID, bool Extended, byte Len, byte[] Data, byte Error)
        {
            if (Error != 0)
                return;
            if (!Extended && CobID > 0x700 && CobID < 0x780 && Len >= 1)
            {
                lock (LastHeartbeat)
                    LastHeartbeat[CobID & 0x7F] = DateTime.Now;
            }
            else if (Extended && CobID == AnswerCobID && Len == 8)
            {
                Array.Copy(Data, Answer, 8);
                AnswerCobID = uint.MaxValue;
                AnswerReady.Set();
            }
        }

        public bool IsAlive(int NodeID)
        {
            if (NodeID < 1 || NodeID > 127)
                return false;
            lock (LastHeartbeat)
                return (DateTime.Now - LastHeartbeat[NodeID]).TotalMilliseconds < HeartbeatTimeout;
        }

        void CheckDeviceStatus(object state)
        {
            bool changed = false;
            for (int i = 1; i < 128; i++)
            {
                bool alive = IsAlive(i);
                changed |= alive != WasAlive[i];
                WasAlive[i] = alive;
            }
            EventHandlerDeviceStatusChanged ev = DeviceStatusChanged;
            if (changed && ev != null)
                ev();
        }

        /// <summary>One SDO exchange: sends req to the node and waits for its answer; 0 or an abort code.</summary>
        int SdoTransfer(int Node, byte[] req, byte[] ans)
        {
            if (Driver == null || Node < 1 || Node > 127)
                return AbortNoAnswer;
            lock (SdoLock)
                return SdoExchange(Node, req, ans);
        }

        int SdoExchange(int Node, byte[] req, byte[] ans)
        {
            AnswerReady.Reset();
            AnswerCobID = (uint)(0x8000 | (NodeID << 7) | Node);
            if (!Driver.CanWrite((uint)(0x4000 | (Node << 7) | NodeID), true, 8, req))
            {
                AnswerCobID = uint.MaxValue;
                return AbortNoAnswer;
            }
            if (!AnswerReady.WaitOne(SdoTimeout))
            {
                AnswerCobID = uint.MaxValue;
                return AbortTimeout;
            }
            Array.Copy(Answer, ans, 8);
            if (ans[0] == 0x80)
                return BitConverter.ToInt32(ans, 4);
            return 0;
        }

        static byte[] SdoFrame(int cmd, int Address, int Value)
        {
            byte[] f = new byte[8];
            f[0] = (byte)cmd;
            f[1] = (byte)(Address >> 8);
            f[2] = (byte)(Address >> 16);
            f[3] = (byte)Address;
            BitConverter.GetBytes(Value).CopyTo(f, 4);
            return f;
        }

        void Abort(int Node, int Address, int Code)
        {
            if (Driver != null)
                Driver.CanWrite((uint)(0x4000 | (Node << 7) | NodeID), true, 8, SdoFrame(0x80, Address, Code));
        }

        /// <summary>Reads object Address (index << 8 | subindex) of a node; 0, or the abort code.</summary>
        public int ReadVar(int NodeID, int Address, ref int Value)
        {
            byte[] ans = new byte[8];
            int res = SdoTransfer(NodeID, SdoFrame(0x40, Address, 0), ans);
            if (res != 0)
                return res;
            if ((ans[0] & 0xE3) != 0x43)
                return 0x05040001;
            int n = 4 - ((ans[0] >> 2) & 3);
            Value = 0;
            for (int i = n - 1; i >= 0; i--)
                Value = (Value << 8) | ans[4 + i];
            return 0;
        }

        /// <summary>Reads Modbus register Register of a node (object 0x550000 + Register).</summary>
        public int ReadMBVar(int NodeID, int Register, ref int Value)
        {
            return ReadVar(NodeID, 0x550000 + Register, ref Value);
        }

        /// <summary>Writes a 32-bit value to object Address of a node; 0, or the abort code.</summary>
        public int WriteVar(int NodeID, int Address, long Value)
        {
            byte[] ans = new byte[8];
            int res = SdoTransfer(NodeID, SdoFrame(0x23, Address, (int)Value), ans);
            if (res == 0 && ans[0] != 0x60)
                res = 0x05040001;
            return res;
        }

        /// <summary>Writes Value to object Address of a node (0 = all nodes) with a destination-address MPDO.</summary>
        public bool WriteVarMPDO(byte NodeID, int Address, int Value)
        {
            if (Driver == null)
                return false;
            byte[] f = SdoFrame(0x80 | (NodeID & 0x7F), Address, Value);
            return Driver.CanWrite((uint)(0x180 + this.NodeID), false, 8, f);
        }

        /// <summary>Segmented download of a domain; Status gives the progress.</summary>
        void DownloadDomain(TCANrequest req)
        {
            byte[] ans = new byte[8];
            byte[] data = req.Data;
            int res = SdoTransfer(req.DestNode, SdoFrame(0x21, req.VarAddress, data.Length), ans);
            if (res == 0 && ans[0] != 0x60)
                res = 0x05040001;
            int toggle = 0;
            for (int pos = 0; res == 0 && pos < data.Length; pos += 7)
            {
                bool removed;
                lock (Requests)
                    removed = !Requests.Contains(req);
                if (removed)
                {
                    Abort(req.DestNode, req.VarAddress, AbortNoAnswer);
                    return;
                }
                int n = Math.Min(7, data.Length - pos);
                byte[] seg = new byte[8];
                seg[0] = (byte)((toggle << 4) | ((7 - n) << 1) | (pos + n >= data.Length ? 1 : 0));
                Array.Copy(data, pos, seg, 1, n);
                res = SdoTransfer(req.DestNode, seg, ans);
                if (res == 0 && ans[0] != (0x20 | (toggle << 4)))
                {
                    res = 0x05030000;
                    Abort(req.DestNode, req.VarAddress, res);
                }
                toggle ^= 1;
                req.Status = (int)((pos + n) * 100L / data.Length);
            }
            req.ReturnCode = res;
            req.Status = res == 0 ? 127 : 128;
        }

        /// <summary>Starts the download of Data into domain object Address of a node, in the background.</summary>
        public TCANrequest WriteDomainAsync(int NodeID, int Address, byte[] Data)
        {
            TCANrequest req = new TCANrequest { DestNode = NodeID, VarAddress = Address, Data = Data, Domain = true };
            AddRequest(req);
            return req;
        }

        /// <summary>Adds a read of object Address of a node, repeated until the request is removed.</summary>
        public TCANrequest AddMultipleReadVar(int NodeID, int Address)
        {
            TCANrequest req = new TCANrequest { DestNode = NodeID, VarAddress = Address };
            AddRequest(req);
            return req;
        }

        void AddRequest(TCANrequest req)
        {
            lock (Requests)
            {
                Requests.Add(req);
                if (Worker == null)
                {
                    Worker = new Thread(WorkerProc) { IsBackground = true, Name = "TCANopenMng" };
                    Worker.Start();
                }
            }
        }

        public void RemoveRequest(TCANrequest req)
        {
            lock (Requests)
                Requests.Remove(req);
        }

        public void ClearRequestList()
        {
            lock (Requests)
                Requests.Clear();
        }

        void WorkerProc()
        {
            while (true)
            {
                TCANrequest[] list;
                lock (Requests)
                    list = Requests.ToArray();
                foreach (TCANrequest req in list)
                {
                    if (req.Domain)
                    {
                        if (req.Status == 0)
                            DownloadDomain(req);
                        continue;
                    }
                    int v = 0;
                    int res = ReadVar(req.DestNode, req.VarAddress, ref v);
                    lock (Requests)
                        if (!Requests.Contains(req))
                            continue;
                    req.ReturnCode = res;
                    if (res == 0)
                        req.Data = BitConverter.GetBytes(v);
                    EventHandlerRequestCompleted ev = OnRequestCompleted;
                    if (ev != null)
                        ev(req);
                }
                Thread.Sleep(CyclicReadPeriod);
            }
        }

        /// <summary>The text of an SDO abort code (CiA 301).</summary>
        public static string GetCANAbortCodeDescription(int Code)
        {
            switch ((uint)Code)
            {
                case 0: return "OK";
                case 0x05030000: return "Toggle bit not alternated";
                case 0x05040000: return "SDO protocol timed out";
                case 0x05040001: return "Client/server command specifier not valid or unknown";
                case 0x05040005: return "Out of memory";
                case 0x06010000: return "Unsupported access to an object";
                case 0x06010001: return "Attempt to read a write only object";
                case 0x06010002: return "Attempt to write a read only object";
                case 0x06020000: return "Object does not exist in the object dictionary";
                case 0x06070010: return "Data type does not match, length of service parameter does not match";
                case 0x06090011: return "Sub-index does not exist";
                case 0x06090030: return "Invalid value for parameter";
                case 0x08000000: return "General error";
                case 0x08000020: return "Data cannot be transferred or stored to the application";
                case 0x08000022: return "Data cannot be transferred or stored to the application because of the present device state";
                default: return "Abort code 0x" + Code.ToString("X8");
            }
        }
    }
}
