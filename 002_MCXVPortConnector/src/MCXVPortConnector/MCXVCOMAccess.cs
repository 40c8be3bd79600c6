/*
 * Bridges a CAN adapter reached through MyK with several other endpoints: virtual CAN and COM
 * channels reached through WriteToVCAN/ReadFromVCAN and WriteToVCom/ReadFromVCom, a local serial
 * port comX, an optional second serial port carrying 14-byte CAN frames, and a telnet server.
 * Start records the port and adapter ID and launches one background thread. ThreadProc opens the
 * endpoints, then polls them in a loop, copying bytes and frames between them until Stop clears
 * m_AcqIsRunning, and then closes them all. Frames reported by MyK arrive through event handlers
 * that update the same byte and error counters. CanWrite2 routes a frame to every CAN endpoint
 * except its source, while CanWrite sends to all of them.
 */
using System;
using System.IO.Ports;
using System.Threading;
using MyKLibrary;
using System.Windows.Forms;

namespace MCXVPortConnector
{
    public class MCXVCOMAccess : TCommDriver
    {
        /// <summary>
        /// Static, like comX and t, so all instances share it. InvokeReset and InvokeDone on it
        /// open and close each run of ThreadProc.
        /// </summary>
        private static AllaNex.AllaNexInterface dll = new AllaNex.AllaNexInterface(0, null, true);
        private static TelnetServer.TTelnetServer TelnetServer = new TelnetServer.TTelnetServer();
        /// <summary>
        /// ThreadProc clears this when no adapter ID is found. While false, CAN frames are neither
        /// sent to MyK nor forwarded from it.
        /// </summary>
        public bool VCanConnected = true;
        public bool UseTTL = false;
        /// <summary>
        /// Virtual COM channel that mirrors MyK's RS-485 line; 0 turns that mirroring off. When it
        /// equals com485toVcom, comX shares the channel.
        /// </summary>
        public byte comMyKtoVcom = 1;
        /// <summary>
        /// Virtual COM channel tied to comX; with 0, ThreadProc neither opens nor polls comX.
        /// </summary>
        public byte com485toVcom = 0;
        public bool PublicTcpServer = false;
        public int TelnetServerPort = 23;
        /// <summary>
        /// The CAN counters go up by one per frame, not per byte, while the COM counters add each
        /// chunk's byte length.
        /// </summary>
        public int CANBytesTx = 0;
        public int CANBytesRx = 0;
        public int COM1BytesTx = 0;
        public int COM1BytesRx = 0;
        public int CANErrorRxOverrun = 0;
        public int CANErrorFrame = 0;
        public int CANErrorBusOff = 0;
        /// <summary>
        /// Share of bus capacity used in the last sample interval, capped at 1. CANMaxBusLoad keeps
        /// the highest value since ResetCounters.
        /// </summary>
        public double CANBusLoad = 0;
        public double CANMaxBusLoad = 0;
        public string Can2ComPort = null;

        /// <summary>
        /// Sum of CANBytesRx and CANBytesTx at the last bus-load sample, so the next sample counts
        /// only the frames added since then.
        /// </summary>
        private int LastCANrx = 0;
        private SerialPort comCan2Com = new SerialPort();
        public MyKClass MyK = new MyKClass();
        /// <summary>
        /// Value ThreadProc forces on the adapter when it opens it; a negative value keeps the
        /// adapter's stored setting.
        /// </summary>
        public int MyK_CANSpeed = -1;
        /// <summary>
        /// sz can be shorter than data, because the loop reuses one 1024-byte buffer. Only frames
        /// from MyK can carry a non-zero Error.
        /// </summary>
        public delegate void COMLogger(int sz, byte[] data, byte Error);
        public event COMLogger cbCOMLogger;
        /// <summary>
        /// Indexed by the 7-bit node ID (0–127) taken from heartbeat COB-IDs. ProcessHB writes both
        /// arrays, and IsAlive2 reads the flags.
        /// </summary>
        private DateTime[] LastHBReceived = new DateTime[128];
        private bool[] HBCollisionDetected = new bool[128];
        /// <summary>
        /// Starts at 9. GetCANSettings in ThreadProc or SetNetworkSpeed overwrites it, and the
        /// bus-load formula converts it to a bit rate.
        /// </summary>
        private byte speed = 9;
        public string MyK_ID;
        private static SerialPort comX;
        private static Thread t;
        private DateTime BusLoadLastTime;
        private byte nodeid;
        /// <summary>
        /// Loop flag for ThreadProc. Start sets it and Stop clears it, and the loop ends on its
        /// next check.
        /// </summary>
        private bool m_AcqIsRunning;

        public MCXVCOMAccess()
            : base()
        {
            MyK.CANopenMng.SetDriver(this);
        }
        /// <summary>
        /// Finalization runs Stop, so a running thread is asked to end and is joined.
        /// </summary>
        ~MCXVCOMAccess()
        {
            Stop();
        }
        public void Start(SerialPort com, string cMyK_ID)
        {
            // Because t is static, a Start while any instance's thread is running does nothing and
            // keeps the earlier port and ID.
            if (t != null)
                return;
            this.ResetCounters();
            MyK_ID = cMyK_ID;
            comX = com;
            // Set before the thread starts, so the loop doesn't end on its first check.
            m_AcqIsRunning = true;
            t = new Thread(new ThreadStart(ThreadProc));
            t.Name = "MCXVCOMAccess_ThreadProc";
            t.Start();
        }
        public void Stop()
        {
            if (t == null)
                return;
            m_AcqIsRunning = false;
            // Joins in one-second steps until the thread has finished its teardown, then clears t
            // so Start can launch it again.
            while (t.IsAlive)
                t.Join(1000);
            t = null;
        }
        public override bool IsCommunicationOpen()
        {
            return m_AcqIsRunning || MyK.IsOpen();
        }
        public int MyK_CurrSpeed { get { return speed; } }
        public int MyK_NodeID {get {return MyK.GetMyKNodeID(); } }

        public void ResetCounters()
        {
            CANBytesTx = 0;
            CANBytesRx = 0;
            COM1BytesTx = 0;
            COM1BytesRx = 0;
            CANErrorRxOverrun = 0;
            CANErrorFrame = 0;
            CANErrorBusOff = 0;
            CANMaxBusLoad = 0;
            LastCANrx = 0;
        }
        /// <summary>
        /// Returns 0 when acquisition is stopped or the CANopen manager sees no heartbeat from the
        /// node. It returns 3 when ProcessHB saw two heartbeats from that ID less than half the
        /// heartbeat timeout apart, and 1 otherwise. For a live node, iNodeID must be 0–127, since
        /// it indexes a 128-entry array.
        /// </summary>
        public int IsAlive2(int iNodeID)
        {
            int iIsAlive = 0;
            if (!m_AcqIsRunning) return 0;
            if (MyK.CANopenMng.IsAlive(iNodeID)) iIsAlive = 1;
            else return 0;
            lock (HBCollisionDetected)
            {
                if (HBCollisionDetected[iNodeID]) iIsAlive = 3;
            }
            return iIsAlive;
        }
        public bool IsAlive(int iNodeID)
        {
            return MyK.CANopenMng.IsAlive(iNodeID);
        }
        /// <summary>
        /// Runs as the acquisition thread, in three stages: setup, the poll loop, then teardown.
        /// Setup swallows failures to open comX or the Can2Com port; the loop's comX read and the
        /// Can2Com poll then do nothing because they check IsOpen.
        /// </summary>
        private void ThreadProc()
        {
            // One scratch buffer serves every transfer in the loop, and its size caps one comX
            // read at 1024 bytes.
            byte[] tmpdata = new byte[1024];
            dll.InvokeReset();
            // With no adapter ID given, the first adapter that Initialize lists is used.
            if (MyK_ID == null)
            {
                string[] list, descr;
                MyK.Initialize(out list, out descr);
                if (list.Length > 0) MyK_ID = list[0];
            }
            if (MyK_ID == null) VCanConnected = false;
            // MyK is opened even without CAN when its RS-485 line is mapped to a virtual COM
            // channel.
            if (VCanConnected || comMyKtoVcom != 0)
            {
                MyK.RxBufferSize = 10240;
                MyK.OpenConnection(MyK_ID);
                MyK.OnReceivedCANframe += new ReceivedCANframeEventHandler(HandleCANframeReceived);
                MyK.newReceivedCOMframe += new DllEventHandlerCOMframeReceived(HandleCOMframeReceived);
                if (VCanConnected && MyK_CANSpeed >= 0)
                {
                    // Reading first keeps the adapter's node ID, so only the speed is replaced.
                    MyK.GetCANSettings(ref nodeid, ref speed);
                    speed = (byte)MyK_CANSpeed;   // MyK_CANSpeed holds a speed code (CanConfig, SetNetworkSpeed)
                    MyK.SetCANSettings(nodeid, speed); // leggendo se stesso non sai mai come può essere stato configurato l'CALTATRA
                }
                // Read back so speed matches what the adapter now uses, which the bus-load sample
                // needs.
                MyK.GetCANSettings(ref nodeid, ref speed);
                int iCOMSettings = 0;
                // Maps comX framing to the code for SetCOMSettings. Two stop bits give 3 whatever
                // the parity; otherwise parity none, even and odd give 0, 1 and 2, so 8E1 gives 1.
                // Any other parity leaves 0, and UseTTL overrides all of them with 6.
                if (comX.StopBits == StopBits.Two) iCOMSettings = 3;
                else if (comX.Parity == Parity.None) iCOMSettings = 0;
                else if (comX.Parity == Parity.Even) iCOMSettings = 1;
                else if (comX.Parity == Parity.Odd) iCOMSettings = 2;
                if (UseTTL) iCOMSettings = 6;
                MyK.SetCOMSettings(comX.BaudRate, iCOMSettings);

                // Adapters at version 412 or above use StartAcq; older ones start in mode 2 with
                // CAN or mode 3 without it.
                if (MyK.MyKVersion >= 412) MyK.StartAcq();
                else if (VCanConnected) MyK.StartAcqMode(2);
                else MyK.StartAcqMode(3);
                // The CANopen manager takes the adapter's own node ID, or 127 when the adapter
                // reports 0 or less.
                if (MyK.GetMyKNodeID() > 0)
                    MyK.CANopenMng.NodeID = MyK.GetMyKNodeID();
                else
                    MyK.CANopenMng.NodeID = 127;
            }
            if (com485toVcom != 0)
            {
                try
                {
                    comX.Open();
                }
                catch (Exception)
                {
                }
            }
            TelnetServer.OnReceivedData += new TelnetServer.ReceivedData(TelnetServer_OnReceivedData);
            TelnetServer.ServerPort = this.TelnetServerPort;
            TelnetServer.PublicServer = PublicTcpServer;
            TelnetServer.StartListening();
            try
            {
                if (!string.IsNullOrEmpty(Can2ComPort))
                {
                    comCan2Com.PortName = Can2ComPort;
                    comCan2Com.Open();
                }
            }
            catch { }
            BusLoadLastTime = DateTime.Now;
            while (m_AcqIsRunning)
            {
                // Stays true only if no endpoint moved data and no bus-load sample was taken in
                // this pass, so the 1 ms sleep at the end happens only when idle.
                bool bNothingToSleep = true;
                // 14 bytes is one Can2Com frame, so the handler runs only once a whole frame is
                // waiting.
                if (comCan2Com.IsOpen && comCan2Com.BytesToRead >= 14)   // polled: Mono's SerialPort raises no DataReceived
                    comCan2Com_DataReceived(comCan2Com, null);
                if (com485toVcom != 0 && comX.IsOpen)
                {
                    try
                    {
                        // At most one buffer's worth is read per pass; the rest waits for later
                        // passes. The bytes go to the virtual channel, and also to MyK's RS-485
                        // line when both map to the same channel.
                        int rx = comX.BytesToRead;
                        if (rx > 0)
                        {
                            if (rx > tmpdata.Length)
                                rx = tmpdata.Length;
                            rx = comX.Read(tmpdata, 0, rx);
                            COM1BytesRx += rx;
                            AllaNex.AllaNexInterface.WriteToVCom(com485toVcom, rx, tmpdata);
                            if (comMyKtoVcom != 0 && comMyKtoVcom == com485toVcom)
                            {
                                RS485WriteAll(rx, tmpdata);
                            }
                            if (cbCOMLogger != null)
                                cbCOMLogger(rx, tmpdata, 0);
                            bNothingToSleep = false;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
                try
                {
                    // At most 58 bytes per read, which fits the byte-sized length that RS485Write
                    // takes.
                    int vcomBuffsz = 58;
                    if (comMyKtoVcom != 0)
                    {
                        int rx = AllaNex.AllaNexInterface.ReadFromVCom(comMyKtoVcom, vcomBuffsz, tmpdata);
                        if (rx > 0)
                        {
                            MyK.RS485Write((byte)rx, tmpdata);
                            // Roughly the time the chunk takes on the line at 10 bits per byte.
                            // For example, 58 bytes at 9600 baud gives 1 + 580000/9600 = 61 ms.
                            System.Threading.Thread.Sleep(1 + rx * 10 * 1000 / comX.BaudRate);  // serve un delay in tempo reale
                            TelnetServer.Write(tmpdata, 0, rx);
                            // When both channels are the same, comX gets these bytes here, and the
                            // branch below is skipped.
                            if (com485toVcom == comMyKtoVcom)
                            {
                                while (comX.BytesToWrite > 0)
                                    System.Threading.Thread.Sleep(1); // do not make comX interpacket time too frequent
                                comX.Write(tmpdata, 0, rx);
                            }
                            COM1BytesTx += rx;
                            if (cbCOMLogger != null)
                                cbCOMLogger(rx, tmpdata, 0);
                            bNothingToSleep = false;
                        }
                    }
                    // A channel shared with comMyKtoVcom was already read above.
                    if (com485toVcom != 0 && com485toVcom != comMyKtoVcom)
                    {
                        int rx = AllaNex.AllaNexInterface.ReadFromVCom(com485toVcom, vcomBuffsz, tmpdata);
                        if (rx > 0)
                        {
                            while (comX.BytesToWrite > 0)
                                Thread.Sleep(1); // do not make comX interpacket time too frequent
                            comX.Write(tmpdata, 0, rx);

                            COM1BytesTx += rx;
                            if (cbCOMLogger != null)
                                cbCOMLogger(rx, tmpdata, 0);
                            bNothingToSleep = false;
                        }
                    }
                }
                catch (Exception)
                {
                }

                // While the main form's DebugMyKCommunication is set, virtual CAN reads and
                // bus-load sampling are skipped.
                if (!frmMain.DebugMyKCommunication)
                {
                    try
                    {
                        {
                            uint cobid;
                            byte ext, len;
                            // Frames read from virtual CAN go on with source 1, so CanWrite2
                            // doesn't write them back there.
                            int rx = AllaNex.AllaNexInterface.ReadFromVCAN(out cobid, out ext, out len, tmpdata);
                            if (rx > 0)
                            {
                                CanWrite2(1, cobid, ext != 0, len, tmpdata);
                                bNothingToSleep = false;
                            }
                        }
                        DateTime curr = DateTime.Now;
                        double ipacket = (curr - BusLoadLastTime).TotalMilliseconds;
                        // Bus load is sampled once per heartbeat timeout.
                        if (ipacket >= MyK.CANopenMng.HeartbeatTimeout)
                        {
                            BusLoadLastTime = curr;
                            bNothingToSleep = false;
                            uint n = (uint)(CANBytesRx + CANBytesTx - LastCANrx);
                            LastCANrx = CANBytesRx + CANBytesTx;
                            // Counts 150 bits per frame: load = frames × 150 / (bit rate ×
                            // seconds). If CanSpeedCode2Speed returns 125000, then 100 frames in
                            // 1000 ms give 15000 / 125000 = 0.12.
                            CANBusLoad = n * 150.0 / ((MyKClass.CanSpeedCode2Speed(speed) * ipacket) / 1000.0);
                            if (CANBusLoad > 1)
                                CANBusLoad = 1;
                            if (CANBusLoad > CANMaxBusLoad)
                                CANMaxBusLoad = CANBusLoad;
                        }

                    }
                    catch (Exception)
                    {
                    }
                }
                if (bNothingToSleep)
                    System.Threading.Thread.Sleep(1);
            }
            // Teardown runs on this thread after the loop. Handlers are removed before
            // CloseConnection, and InvokeDone comes last to match the InvokeReset at the start.
            MyK.StopAcq();
            MyK.OnReceivedCANframe -= new ReceivedCANframeEventHandler(HandleCANframeReceived);
            MyK.newReceivedCOMframe -= new DllEventHandlerCOMframeReceived(HandleCOMframeReceived);
            MyK.CloseConnection();
            TelnetServer.StopListening();
            TelnetServer.OnReceivedData -= new TelnetServer.ReceivedData(TelnetServer_OnReceivedData);
            comCan2Com.Close();
            comX.Close();
            dll.InvokeDone();
        }
        /// <summary>
        /// Reads whole 14-byte frames only: bytes 0–3 hold the big-endian COB-ID, byte 4 the
        /// extended flag, byte 5 the length and bytes 6–13 the data. A partial frame stays in the
        /// port for a later pass. Source 4 stops the frame from being echoed back to this port.
        /// </summary>
        private void comCan2Com_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            while (comCan2Com.BytesToRead > 0)
            {
                if (comCan2Com.BytesToRead < 14)
                {
                    return;
                }
                byte[] frame = new byte[14];
                comCan2Com.Read(frame, 0, 14);
                UInt32 cobid = (uint)(frame[0] << 24 | frame[1] << 16 | frame[2] << 8 | frame[3]);
                bool ext = frame[4] != 0;
                int len = frame[5];
                byte[] data = new byte[8];
                Array.Copy(frame, 6, data, 0, 8);
                CanWrite2(4, cobid, ext, len, data);
            }
        }
        /// <summary>
        /// Writes the same 14-byte layout, leaving the bytes after Len as zero. Len must not exceed
        /// 8 or Data's length, or Array.Copy throws.
        /// </summary>
        private void Can2Com_WriteCANframe(UInt32 CobID, bool Extended, int Len, byte[] Data)
        {
            if (!comCan2Com.IsOpen)
                return;
            byte[] frame = new byte[14];

            frame[0] = (byte)((CobID >> 24) & 0xff);
            frame[1] = (byte)((CobID >> 16) & 0xff);
            frame[2] = (byte)((CobID >> 8) & 0xff);
            frame[3] = (byte)((CobID) & 0xff);

            frame[4] = (byte)(Extended ? 1 : 0);
            frame[5] = (byte)(Len);
            Array.Copy(Data, 0, frame, 6, Len);

            comCan2Com.Write(frame, 0, frame.Length);
        }
        /// <summary>
        /// Telnet input goes to MyK's virtual COM channel and is counted as received.
        /// </summary>
        private void TelnetServer_OnReceivedData(byte[] data)
        {
            AllaNex.AllaNexInterface.WriteToVCom(comMyKtoVcom, data.Length, data);
            if (cbCOMLogger != null)
                cbCOMLogger(data.Length, data, 0);
            COM1BytesRx += data.Length;
        }
        /// <summary>
        /// Matches CANopen heartbeats: COB-ID 0x700 plus the node ID (1792 = 0x700), with first
        /// byte 5, the operational state. A heartbeat that arrives less than half the heartbeat
        /// timeout after the node's previous one sets the collision flag, and a later one clears
        /// it. With a 1000 ms timeout, heartbeats 300 ms apart set it.
        /// </summary>
        private void ProcessHB(UInt32 cobid, byte[] data)
        {
            if ((cobid & 0xffffff80) == 1792 && data.Length >= 1 && data[0] == 5)
            {
                int iNodeID = (int)(cobid & 0x7f);
                if ((DateTime.Now - LastHBReceived[iNodeID]).TotalMilliseconds < MyK.CANopenMng.HeartbeatTimeout / 2)
                {
                    HBCollisionDetected[iNodeID] = true;
                }
                else
                {
                    HBCollisionDetected[iNodeID] = false;
                }
                LastHBReceived[iNodeID] = DateTime.Now;

            }
        }
        /// <summary>
        /// Error-free frames are routed with source 2, so they reach virtual CAN and Can2Com but
        /// don't go back to MyK. Frames with an error code are only raised to listeners. Nothing is
        /// forwarded while VCanConnected is false or DebugMyKCommunication is set, but every frame
        /// is counted, and codes 1, 2 and 3 each raise their own error counter.
        /// </summary>
        private void HandleCANframeReceived(uint cobid, bool ext, byte sz, byte[] data, byte Error)
        {
            if (VCanConnected)
            {
                if (Error == 0 && !frmMain.DebugMyKCommunication)
                    CanWrite2(2, cobid, ext, sz, data);
                else if (!frmMain.DebugMyKCommunication)
                {
                    this.Raise_OnReceivedCANframeEvent(cobid, ext, sz, data, Error);
                    if (Error == 0)
                    {
                        ProcessHB(cobid, data);
                    }
                }
            }
            CANBytesRx++;
            if (Error == 1) CANErrorFrame++;
            else if (Error == 2) CANErrorBusOff++;
            else if (Error == 3) CANErrorRxOverrun++;
        }
        /// <summary>
        /// MyK's RS-485 data goes to its virtual channel, and also to comX when the two share a
        /// channel.
        /// </summary>
        private void HandleCOMframeReceived(byte[] data, byte Error)
        {
            if (comMyKtoVcom != 0)
            {
                AllaNex.AllaNexInterface.WriteToVCom(comMyKtoVcom, data.Length, data);
                if (com485toVcom == comMyKtoVcom)
                {
                    while (comX.BytesToWrite > 0)
                        System.Threading.Thread.Sleep(1); // do not make comX interpacket time too frequent
                    comX.Write(data, 0, data.Length);
                }
                if (cbCOMLogger != null)
                    cbCOMLogger(data.Length, data, Error);
                COM1BytesRx += data.Length;
            }
        }
        /// <summary>
        /// Sends a locally made frame to every COM endpoint: the virtual channels, MyK's RS-485
        /// line, comX when it is open, and telnet clients. It is counted as both sent and received,
        /// matching the local echo on the virtual channel.
        /// </summary>
        public void SendCOMFrame(byte[] data)
        {
            if (comMyKtoVcom != 0)
                AllaNex.AllaNexInterface.WriteToVCom(comMyKtoVcom, data.Length, data); // raccolgo l'echo singolo o il frame multiplo di tutto il messaggio

            if (com485toVcom != 0 && com485toVcom != comMyKtoVcom)
                AllaNex.AllaNexInterface.WriteToVCom(com485toVcom, data.Length, data);

            if (comMyKtoVcom != 0)
            {
                RS485WriteAll(data.Length, data);
            }
            if (com485toVcom != 0 && comX.IsOpen)
            {
                while (comX.BytesToWrite > 0)
                    System.Threading.Thread.Sleep(1); // do not make comX interpacket time too frequent
                comX.Write(data, 0, data.Length);
            }
            TelnetServer.Write(data, 0, data.Length);
            if (cbCOMLogger != null)
                cbCOMLogger(data.Length, data, 0);
            COM1BytesTx += data.Length;
            COM1BytesRx += data.Length;
        }

        /// <summary>
        /// Stores the speed code even when MyK is closed, so bus-load sampling uses it. With MyK
        /// open, it sends a fixed command sequence on COB-ID 0x7E5 (each frame twice), waits 500
        /// ms, and then sends NMT command 0x81 to all nodes on COB-ID 0.
        /// </summary>
        public void SetNetworkSpeed(int iSpeed)
        {
            iSpeed = MyKClass.CanSpeed2SpeedCode(iSpeed);
            speed = (byte)iSpeed;
            if (!MyK.IsOpen())
                return;
            CanWriteAndRepeatMsg(0x7e5, new byte[] { 0x04, 0x01, 0, 0, 0, 0, 0, 0 }, false);
            CanWriteAndRepeatMsg(0x7e5, new byte[] { 19, 0, (byte)iSpeed, 0, 0, 0, 0, 0, }, false);
            CanWriteAndRepeatMsg(0x7e5, new byte[] { 23, 0, 0, 0, 0, 0, 0, 0, }, false);
            System.Threading.Thread.Sleep(500);
            CanWriteAndRepeatMsg(0x7e5, new byte[] { 0x04, 0, 0, 0, 0, 0, 0, 0, }, false); // start
            CanWriteAndRepeatMsg(0, new byte[] { 0x81, 0 }, false);
            MyK_CANSpeed = speed;
        }
        /// <summary>
        /// Returns false without sending anything if MyK is closed, the target has no heartbeat,
        /// the new ID is already alive, or any of identity entries 0x1018 sub 1–4 can't be read.
        /// Otherwise it selects the device by its identity, sets and stores the new ID and restarts
        /// the node, blocking about 3 s in sleeps.
        /// </summary>
        public bool ChangeRemoteNodeID(int TargetNode, int NewNodeID)
        {
            if (!MyK.IsOpen())
                return false;
            if (!IsAlive(TargetNode) || IsAlive(NewNodeID))   // device must be parked and new node must not be used
                return false;
            UInt32[] Res1018 = new UInt32[4];
            for (int i = 0; i < 4; i++)
            {
                if (!MyK.ReadVar((byte)TargetNode, 0x1018, (byte)(i + 1), ref Res1018[i]))
                    return false;
            }
            // For the identity with entries 0x100008d and 0x2000, a third entry of 0 is sent as 1.
            if (Res1018[0] == 0x100008d && Res1018[1] == 0x2000 && Res1018[2] == 0)
                Res1018[2] = 0x00000001;

            for (int i = 0; i < 4; i++)
            {
                UInt32 en = Res1018[i];
                // Commands 0x40–0x43 each carry one identity value in little-endian order, so
                // 0x2000 is sent as 00 20 00 00.
                CanWrite(0x7e5, new byte[] { (byte)(0x40 | i), (byte)(en), (byte)(en >> 8), (byte)(en >> 16), (byte)(en >> 24), 0, 0, 0, }, false);
                System.Threading.Thread.Sleep(100);
            }
            CanWrite(0x7e5, new byte[] { 0x11, (byte)NewNodeID, 0, 0, 0, 0, 0, 0, }, false);
            System.Threading.Thread.Sleep(100);
            CanWrite(0x7e5, new byte[] { 0x17, 0, 0, 0, 0, 0, 0, 0, }, false);
            System.Threading.Thread.Sleep(500);
            CanWrite(0x7e5, new byte[] { 0x04, 0, 0, 0, 0, 0, 0, 0, }, false); // start remote node
            System.Threading.Thread.Sleep(1000);
            CanWrite(0, new byte[] { 0x81, 0 }, false);
            System.Threading.Thread.Sleep(1000);
            return true;
        }
        /// <summary>
        /// Splits data into pieces of at most 255 bytes, the most RS485Write's byte length can
        /// hold. For example, 600 bytes go as 255, 255 and 90, and a len of 0 sends nothing.
        /// </summary>
        private void RS485WriteAll(int len, byte[] data)
        {
            for (int off = 0; off < len; off += 255)
            {
                int n = Math.Min(255, len - off);
                byte[] chunk = new byte[n];
                Array.Copy(data, off, chunk, 0, n);
                MyK.RS485Write((byte)n, chunk);
            }
        }
        private void CanWriteAndRepeatMsg(UInt32 CobID, byte[] Data, bool Extended)
        {
            CanWrite(CobID, Data, Extended);
            Thread.Sleep(100);
            CanWrite(CobID, Data, Extended);
            Thread.Sleep(100);
        }
        /// <summary>
        /// Sends to virtual CAN, to MyK when VCanConnected is set, and to Can2Com, but only the
        /// first two can make the result false. It returns false at once when acquisition isn't
        /// running, and each frame adds one to both counters.
        /// </summary>
        public override bool CanWrite(UInt32 CobID, bool Extended, int Len, byte[] Data)
        {
            if (!m_AcqIsRunning)
                return false;
            bool bRes = true;
            if (AllaNex.AllaNexInterface.WriteToVCAN(CobID, (byte)(Extended ? 1 : 0), (byte)(Len), Data) < 0)
                bRes = false;
            if (VCanConnected && !MyK.CanWrite(CobID, Extended, Len, Data))
                bRes = false;
            Can2Com_WriteCANframe(CobID, Extended, Len, Data);
            Raise_OnSentCANframeEvent(CobID, Extended, (byte)Len, Data);
            CANBytesTx++;
            CANBytesRx++;
            return bRes;
        }
       
        /// <summary>
        /// iSrc names the frame's source so it isn't sent back there: 1 skips virtual CAN, 2 skips
        /// MyK and 4 skips Can2Com. The frame is raised as received and passed to ProcessHB, so
        /// heartbeats from any source update the collision flags.
        /// </summary>
        public bool CanWrite2(int iSrc, UInt32 CobID, bool Extended, int Len, byte[] Data)
        {
            if (!m_AcqIsRunning)
                return false;
            bool bRes = true;
            if (iSrc != 1 && AllaNex.AllaNexInterface.WriteToVCAN(CobID, (byte)(Extended ? 1 : 0), (byte)(Len), Data) < 0)
                bRes = false;
            if (VCanConnected && iSrc != 2 && !MyK.CanWrite(CobID, Extended, Len, Data))
                bRes = false;
            if (iSrc != 4)
                Can2Com_WriteCANframe(CobID, Extended, Len, Data);
            Raise_OnReceivedCANframeEvent(CobID, Extended, (byte)Len, Data, 0); // echo
            ProcessHB(CobID, Data);
            CANBytesTx++;
            CANBytesRx++;
            return bRes;
        }
    }
}
