/*
 * The main window. It starts and stops the bridge (Program.caltatra) on the PC serial port and the
 * virtual COM ports chosen here, shows its status and counters, opens the connection settings and
 * the tools, writes the CAN log file that Config's CanLog fields describe, and keeps Config in the
 * user data folder between runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Windows.Forms;
using LandeTec;
using MyKLibrary;

namespace MCXVPortConnector
{
    /// <summary>
    /// Main window that configures and drives the bridge object Program.caltatra. The constructor
    /// loads TConfig from an XML file and copies it into the controls. StartBridge saves the
    /// controls back into Config, copies Config into the bridge, opens the optional CAN log and
    /// starts the bridge; StopBridge undoes these steps. Closing the window stops the bridge and
    /// saves Config again. A 500 ms timer redraws the counters and the list of live nodes. While
    /// the log is open, the bridge's frame events feed WriteCanLog, which filters, formats and
    /// decodes each frame into one text line.
    /// </summary>
    public class frmMain : Form
    {
        /// <summary>
        /// Settings kept between runs (XML in the user data folder).
        /// </summary>
        public class TConfig
        {
            public string ComPort = "";
            public int BaudRate = 19200;
            public Parity Parity = Parity.None;
            /// <summary>
            /// Virtual COM number tied to the PC serial port; the numeric box caps it at 8.
            /// </summary>
            public byte com485toVcom = 0;
            public byte comMyKtoVcom = 1;
            public bool VCanConnected = true;
            public bool UseTTL = false;
            public bool AutoSelectMYK = true;
            /// <summary>
            /// Left as loaded while AutoSelectMYK is set, and the constructor then hands null to
            /// the bridge. SaveConfig later stores whatever ID the bridge holds.
            /// </summary>
            public string MyK_ID;
            /// <summary>
            /// -1 by default; passed unchanged to the bridge and read back from it on save.
            /// </summary>
            public int MyK_CANSpeed = -1;
            /// <summary>
            /// Selects the time column of the CAN log. 1 gives seconds since the log opened, 2
            /// gives milliseconds since then, 3 gives wall-clock time, and any other value gives no
            /// time.
            /// </summary>
            public int TimeFormat = 3;
            public string CanLogFile = "canlog.log";
            public bool CanLogEnabled = false;
            public bool CanLogDecodeFrames = true;
            public bool CanHideHB = true;
            public bool Can_HideDataSegment = false;
            public bool EnablePublicTcpServer = false;
            public string Can2ComPort;
            public string LoadAppLastDir;
            public int PacketTimeout = 20;
            public bool ComLogDecodeModbus = true;
            public List<string> COMcmdHistory;
            public TSaveWindowPosition WindowPosition = new TSaveWindowPosition();
        }

        /// <summary>
        /// Public and static, so every user of frmMain.Config shares one instance. The constructor
        /// replaces this default with the loaded copy.
        /// </summary>
        public static TConfig Config = new TConfig();
        public static bool DebugLogger = false;
        public static bool DebugMyKCommunication = false;
        /// <summary>Set by -start: the bridge starts when the window loads.</summary>
        public bool Start = false;

        /// <summary>Speed code of "reset network speed": 50 kbps, the adapter default of CanConfig.</summary>
        const int DefaultNetworkSpeed = 6;
        /// <summary>Heartbeat time (ms) that "reset heartbeat" writes to every node.</summary>
        const int DefaultHeartbeatTime = 1000;

        /// <summary>
        /// Resolved once, when the form is constructed, inside the per-user data folder.
        /// </summary>
        string ConfigFile = Path.Combine(TProgramInfo.GetUserDataPath(), "MCXVPortConnector.cfg");
        /// <summary>
        /// Null while no log is open. Readers take a local copy and lock on the writer itself, so a
        /// frame handled during CloseCanLog never writes to a closed stream.
        /// </summary>
        StreamWriter CanLog;
        /// <summary>
        /// Reference point for the relative time formats 1 and 2.
        /// </summary>
        DateTime CanLogStart;

        private System.ComponentModel.IContainer components;
        private MenuStrip mnuMain;
        private ToolStripMenuItem mnuSettings, mnuConnection, mnuTools, mnuNetworkBrowser, mnuUpdateBios, mnuCANSpy, mnuComLog, mnuInspector, mnuDebug, mnuDebugMyK;
        private Label lblPort, lblBaud, lblParity, lblVcom, lblVcomMyK, lblStatus, lblCOM, lblCAN, lblCANErrors, lblMyK, lblNodes;
        private ComboBox cboPort, cboBaud, cboParity;
        private NumericUpDown numVcom, numVcomMyK;
        private CheckBox chkVCan, chkTTL;
        private Button btnStart;
        private Timer tmrRefresh;

        public frmMain()
        {
            InitializeComponent();
            // Config must be loaded before the bridge and the controls read it below. The second
            // argument is the instance used when the file cannot supply one.
            Config = Utils.LoadXMLParams<TConfig>(ConfigFile, new TConfig());
            Program.caltatra.MyK_ID = Config.AutoSelectMYK ? null : Config.MyK_ID;
            Program.caltatra.MyK_CANSpeed = Config.MyK_CANSpeed;
            cboPort.Items.AddRange(SerialPort.GetPortNames());
            cboPort.Text = Config.ComPort;
            cboBaud.Text = Config.BaudRate.ToString();
            // The combo lists None, Odd, Even in the same order as the Parity enum values 0, 1, 2,
            // so index and enum convert directly.
            cboParity.SelectedIndex = (int)Config.Parity;
            numVcom.Value = Config.com485toVcom;
            numVcomMyK.Value = Config.comMyKtoVcom;
            chkVCan.Checked = Config.VCanConnected;
            chkTTL.Checked = Config.UseTTL;
        }

        private void frmMain_Load(object sender, EventArgs e)
        {
            Config.WindowPosition.RestoreWindowPosition(this);
            mnuDebug.Visible = DebugLogger;
            // StartBridge runs before the first RefreshStatus, so the first redraw already shows
            // Running.
            if (Start)
                StartBridge();
            RefreshStatus();
        }

        private void frmMain_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Stopping first closes the log file before settings are written. StopBridge returns
            // at once when the bridge is idle.
            StopBridge();
            Config.WindowPosition.SaveWindowPosition(this);
            SaveConfig();
        }

        private void SaveConfig()
        {
            // Control values flow back into Config here. Both StartBridge and the Connection
            // dialog call this before Config is used.
            Config.ComPort = cboPort.Text;
            int baud;
            // A baud rate that does not parse keeps the previous value; for example, typing "abc"
            // leaves 19200.
            if (int.TryParse(cboBaud.Text, out baud))
                Config.BaudRate = baud;
            Config.Parity = (Parity)cboParity.SelectedIndex;
            byte vcom;
            // The typed text is parsed directly and clamped to Maximum: "12" gives min(12, 8) = 8.
            // Text that is not a byte leaves Value unchanged.
            foreach (NumericUpDown n in new NumericUpDown[] { numVcom, numVcomMyK })
                if (byte.TryParse(n.Text, out vcom))
                    n.Value = Math.Min(vcom, n.Maximum);   // the typed number, which Mono does not always hand to Value
            Config.com485toVcom = (byte)numVcom.Value;
            Config.comMyKtoVcom = (byte)numVcomMyK.Value;
            Config.VCanConnected = chkVCan.Checked;
            Config.UseTTL = chkTTL.Checked;
            // Taken back from the bridge rather than the controls, because the bridge holds the
            // MyK settings from the constructor onward.
            Config.MyK_ID = Program.caltatra.MyK_ID;
            Config.MyK_CANSpeed = Program.caltatra.MyK_CANSpeed;
            Utils.SaveXMLParams(ConfigFile, Config);
        }

        /// <summary>
        /// Guards StopBridge and decides what the Start/Stop button does.
        /// </summary>
        private bool IsRunning = false;

        private void StartBridge()
        {
            MCXVCOMAccess c = Program.caltatra;
            // Saving first makes Config match the controls; the bridge is then set up only from
            // Config.
            SaveConfig();
            SerialPort com = new SerialPort();
            // An empty name keeps SerialPort's default port name.
            if (Config.ComPort != "")
                com.PortName = Config.ComPort;
            com.BaudRate = Config.BaudRate;
            com.Parity = Config.Parity;
            c.com485toVcom = Config.com485toVcom;
            c.comMyKtoVcom = Config.comMyKtoVcom;
            c.VCanConnected = Config.VCanConnected;
            c.UseTTL = Config.UseTTL;
            c.PublicTcpServer = Config.EnablePublicTcpServer;
            c.Can2ComPort = Config.Can2ComPort;
            // Opened before Start so the frame handlers are attached before the first frame can
            // arrive.
            OpenCanLog();
            // Passes the ID the bridge already holds, which is null when auto-selection was chosen
            // in the constructor.
            c.Start(com, c.MyK_ID);
            IsRunning = true;
            btnStart.Text = "Stop";
            // Port controls are locked while running, since their values are applied only at
            // start.
            grpEnable(false);
        }

        private void StopBridge()
        {
            // Returns early when idle, so FormClosing can call this whether or not the bridge was
            // started.
            if (!IsRunning)
                return;
            Program.caltatra.Stop();
            CloseCanLog();
            IsRunning = false;
            btnStart.Text = "Start";
            grpEnable(true);
        }

        private void grpEnable(bool Enabled)
        {
            foreach (Control c in new Control[] { cboPort, cboBaud, cboParity, numVcom, numVcomMyK, chkVCan, chkTTL })
                c.Enabled = Enabled;
        }

        private void btnStart_Click(object sender, EventArgs e)
        {
            if (IsRunning)
                StopBridge();
            else
                StartBridge();
            RefreshStatus();
        }

        private void tmrRefresh_Tick(object sender, EventArgs e)
        {
            RefreshStatus();
        }

        private void RefreshStatus()
        {
            MCXVCOMAccess c = Program.caltatra;
            lblStatus.Text = IsRunning ? "Running" : "Stopped";
            lblCOM.Text = "COM bytes: tx " + c.COM1BytesTx + ", rx " + c.COM1BytesRx;
            // Load ratios from 0 to 1 are shown as whole percents: 0.347 becomes "35%".
            lblCAN.Text = "CAN frames: tx " + c.CANBytesTx + ", rx " + c.CANBytesRx + ", bus load " + (c.CANBusLoad * 100).ToString("0") + "% (max " + (c.CANMaxBusLoad * 100).ToString("0") + "%)";
            lblCANErrors.Text = "CAN errors: frame " + c.CANErrorFrame + ", bus off " + c.CANErrorBusOff + ", overrun " + c.CANErrorRxOverrun;
            // The speed code is converted to a rate by CanSpeedCode2Speed and shown divided by
            // 1000 as kbps.
            lblMyK.Text = c.MyK.IsOpen() ? "MyK " + c.MyK_ID + ": node " + c.MyK_NodeID + ", " + MyKClass.CanSpeedCode2Speed((byte)c.MyK_CurrSpeed) / 1000 + " kbps, version " + c.MyK.MyKVersion : "MyK: not connected";
            string nodes = "";
            // Scans node IDs 1 to 127. IsAlive2 returning 0 skips a node, and 3 adds a collision
            // note; live nodes 2 and 5 give "Nodes: 2 5".
            for (int i = 1; i < 128; i++)
            {
                int alive = c.IsAlive2(i);
                if (alive != 0)
                    nodes += " " + i + (alive == 3 ? " (heartbeat collision)" : "");
            }
            lblNodes.Text = "Nodes:" + (nodes == "" ? " none" : nodes);
        }

        public void SetNetworkSpeed(int SpeedCode)
        {
            // The bridge takes a rate rather than a code, so the code is converted here.
            Program.caltatra.SetNetworkSpeed(MyKClass.CanSpeedCode2Speed((byte)SpeedCode));
        }

        public void ResetNetworkSpeed()
        {
            SetNetworkSpeed(DefaultNetworkSpeed);
        }

        public void ResetNetworkHeartbeat()
        {
            // A single MPDO write with node argument 0 carries DefaultHeartbeatTime to object
            // 0x101700.
            Program.CANopenMng.WriteVarMPDO(0, 0x101700, DefaultHeartbeatTime);
        }

        #region CAN log file

        private void OpenCanLog()
        {
            // Disabled logging or an empty file name leaves CanLog null, so WriteCanLog drops
            // every frame.
            if (!Config.CanLogEnabled || string.IsNullOrEmpty(Config.CanLogFile))
                return;
            try
            {
                // Opened in append mode, so each run adds to the existing file.
                CanLog = new StreamWriter(Config.CanLogFile, true);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Can't open the CAN log file: " + ex.Message, Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // On failure no handlers are attached, and the bridge still starts without a log.
                return;
            }
            CanLogStart = DateTime.Now;
            Program.caltatra.OnReceivedCANframe += caltatra_OnReceivedCANframe;
            Program.caltatra.OnSentCANframe += caltatra_OnSentCANframe;
        }

        private void CloseCanLog()
        {
            // Handlers are detached first; a frame already inside WriteCanLog is handled by the
            // lock below.
            Program.caltatra.OnReceivedCANframe -= caltatra_OnReceivedCANframe;
            Program.caltatra.OnSentCANframe -= caltatra_OnSentCANframe;
            StreamWriter log = CanLog;
            if (log == null)
                return;
            // CanLog is cleared inside the lock. A WriteCanLog call waiting on the same lock then
            // sees CanLog != log and skips the closed writer.
            lock (log)
            {
                CanLog = null;
                log.Close();
            }
        }

        private void caltatra_OnReceivedCANframe(uint CobID, bool Extended, byte Len, byte[] Data, byte Error)
        {
            WriteCanLog("Rx", CobID, Extended, Len, Data, Error);
        }

        private void caltatra_OnSentCANframe(uint CobID, bool Extended, byte Len, byte[] Data, byte Error)
        {
            WriteCanLog("Tx", CobID, Extended, Len, Data, Error);
        }

        /// <summary>
        /// One line per frame: time (Config.TimeFormat), direction, COB-ID, length, data bytes and,
        /// with CanLogDecodeFrames, what the frame is. Heartbeats and SDO data segments are left out
        /// when CanHideHB and Can_HideDataSegment are set.
        /// </summary>
        private void WriteCanLog(string Dir, uint CobID, bool Extended, byte Len, byte[] Data, byte Error)
        {
            StreamWriter log = CanLog;
            if (log == null)
                return;
            // Extended IDs whose value masked with 0xFFFFC000 equals 0x4000 or 0x8000 count as SDO
            // frames. Bit 0x4000 marks the request side, as DecodeCANframe reads it.
            bool sdo = Extended && ((CobID & 0xFFFFC000u) == 0x4000u || (CobID & 0xFFFFC000u) == 0x8000u);
            // Heartbeat filter covering standard IDs 0x701 to 0x77F, such as 0x705 for node 5.
            // 0x700 itself is not hidden.
            if (Config.CanHideHB && !Extended && CobID > 0x700 && CobID < 0x780)
                return;
            // Hides segment frames, identified by the top three bits of byte 0. These bits are 0
            // in a request or 1 in a response; byte 0x20 in a response gives 0x20 >> 5 = 1 and is
            // dropped.
            if (Config.Can_HideDataSegment && sdo && Len > 0 && (Data[0] >> 5) == ((CobID & 0x4000u) != 0 ? 0 : 1))
                return;
            DateTime now = DateTime.Now;
            StringBuilder s = new StringBuilder();
            // Format 1 writes something like "12.345 s" and format 2 "12345 ms", both padded to 12
            // characters. Format 3 writes the wall-clock time.
            if (Config.TimeFormat == 1)
                s.Append((now - CanLogStart).TotalSeconds.ToString("###0.000 s", CultureInfo.InvariantCulture).PadLeft(12)).Append(' ');
            else if (Config.TimeFormat == 2)
                s.Append(((int)(now - CanLogStart).TotalMilliseconds + " ms").PadLeft(12)).Append(' ');
            else if (Config.TimeFormat == 3)
                s.Append(now.ToString("HH:mm:ss.fff")).Append(' ');
            // Standard IDs print as three hex digits and extended IDs as eight, giving lines like
            // "Rx 705 [1] 05".
            s.Append(Dir).Append(' ').Append(CobID.ToString(Extended ? "X8" : "X3")).Append(" [").Append(Len).Append("]");
            if (Error != 0)
                s.Append(" ERROR ").Append(Error);
            // Stops at Len or at the end of Data, whichever comes first.
            for (int i = 0; i < Len && i < Data.Length; i++)
                s.Append(' ').Append(Data[i].ToString("X2"));
            if (Config.CanLogDecodeFrames && Error == 0)
                s.Append("  ").Append(DecodeCANframe(CobID, Extended, Len, Data, sdo));
            lock (log)
            {
                // Rechecked under the lock, because CloseCanLog may have cleared CanLog after the
                // copy at the top was taken.
                if (CanLog == log)
                {
                    // TrimEnd drops the trailing spaces left when the decoder returns an empty
                    // string.
                    log.WriteLine(s.ToString().TrimEnd());
                    // Flushed after every line, so the file holds every frame up to the last one
                    // written.
                    log.Flush();
                }
            }
        }

        private static string DecodeCANframe(uint CobID, bool Extended, byte Len, byte[] d, bool sdo)
        {
            // Only full 8-byte SDO frames are decoded. Shorter ones fall through and, being
            // extended, return empty.
            if (sdo && Len == 8)
            {
                bool req = (CobID & 0x4000u) != 0;
                // Names are indexed by command specifier. Specifier 3 in a request has no name,
                // and 5 or higher prints none.
                string[] ops = req ? new string[] { "segment", "write", "read", "", "abort" } : new string[] { "segment ack", "segment", "read ack", "write ack", "abort" };
                int cs = d[0] >> 5;
                // The low 7 bits of the ID and the next 7 bits give the two node numbers, so ID
                // 0x4105 prints "5->2".
                string s = "SDO " + (CobID & 0x7F) + "->" + ((CobID >> 7) & 0x7F) + " " + (cs < ops.Length ? ops[cs] : "");
                // Segment frames carry no index, so the text ends after the operation name.
                if (cs == 0 && req || cs == 1 && !req)
                    return s;
                // The index is built from bytes 2 and 1 and the subindex from byte 3, so bytes 20
                // 10 03 give 0x102003. Bytes 4 to 7 are read by BitConverter in machine byte
                // order, and shown as a hex abort code for specifier 4.
                return s + " 0x" + ((d[2] << 16) | (d[1] << 8) | d[3]).ToString("X6") + (cs == 4 ? " code 0x" + BitConverter.ToInt32(d, 4).ToString("X8") : " = " + BitConverter.ToInt32(d, 4));
            }
            if (Extended)
                return "";
            // NMT: byte 0 is the command, shown in hex, and byte 1 is the target node.
            if (CobID == 0 && Len >= 2)
                return "NMT 0x" + d[0].ToString("X2") + " node " + d[1];
            if (CobID > 0x700 && CobID < 0x780 && Len >= 1)
                return "Heartbeat node " + (CobID & 0x7F) + " state " + d[0];
            if ((CobID == 0x7E5 || CobID == 0x7E4) && Len >= 1)
                return "LSS 0x" + d[0].ToString("X2");
            // IDs 0x181 to 0x1FF with bit 7 of byte 0 set are decoded like an SDO payload, with
            // the node number in the low 7 bits of byte 0.
            if (CobID > 0x180 && CobID < 0x200 && Len == 8 && (d[0] & 0x80) != 0)
                return "MPDO node " + (d[0] & 0x7F) + " 0x" + ((d[2] << 16) | (d[1] << 8) | d[3]).ToString("X6") + " = " + BitConverter.ToInt32(d, 4);
            return "";
        }

        #endregion

        #region Menu

        private void mnuConnection_Click(object sender, EventArgs e)
        {
            using (CanConfig dlg = new CanConfig())
            {
                // Settings are saved only on OK, through the same SaveConfig used at start.
                if (dlg.ShowDialog(this) == DialogResult.OK)
                    SaveConfig();
            }
        }

        private void mnuNetworkBrowser_Click(object sender, EventArgs e)
        {
            TNetworkBrowser.Show(Icon);
        }

        private void mnuUpdateBios_Click(object sender, EventArgs e)
        {
            TUpdateBiosForm frm = TUpdateBiosForm.Setup(Program.caltatra.MyK, Program.DeviceInfo);
            frm.BiosFilePath = Program.BiosFilePath;
            // Removing before adding keeps the handler from being attached twice when Setup
            // returns a form that already has it.
            frm.TaskCompleted -= TNetworkBrowser.RefreshDeviceList;
            frm.TaskCompleted += TNetworkBrowser.RefreshDeviceList;
            frm.Show();
        }

        private void mnuCANSpy_Click(object sender, EventArgs e)
        {
            TCANSpy.Show(Icon, Program.caltatra);
        }

        private void mnuComLog_Click(object sender, EventArgs e)
        {
            TComLog.Show(Icon, Program.caltatra);
        }

        private void mnuInspector_Click(object sender, EventArgs e)
        {
            TVarBrowser.Show(Icon, Program.CANopenMng);
        }

        private void mnuDebugMyK_Click(object sender, EventArgs e)
        {
            // CheckOnClick flips Checked before Click runs, so this copies the new state.
            DebugMyKCommunication = mnuDebugMyK.Checked;
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds all controls in code. The Load and FormClosing handlers wired at the end drive
        /// the start/stop cycle.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            mnuMain = new MenuStrip();
            mnuSettings = new ToolStripMenuItem("Settings");
            mnuConnection = new ToolStripMenuItem("Connection...", null, mnuConnection_Click, "mnuConnection");
            mnuTools = new ToolStripMenuItem("Tools");
            mnuNetworkBrowser = new ToolStripMenuItem("Network browser", null, mnuNetworkBrowser_Click, "mnuNetworkBrowser");
            mnuUpdateBios = new ToolStripMenuItem("Update bios", null, mnuUpdateBios_Click, "mnuUpdateBios");
            mnuCANSpy = new ToolStripMenuItem("CAN spy", null, mnuCANSpy_Click, "mnuCANSpy");
            mnuComLog = new ToolStripMenuItem("COM log", null, mnuComLog_Click, "mnuComLog");
            mnuInspector = new ToolStripMenuItem("Inspector", null, mnuInspector_Click, "mnuInspector");
            mnuDebug = new ToolStripMenuItem("Debug");
            mnuDebugMyK = new ToolStripMenuItem("Debug MyK communication", null, mnuDebugMyK_Click, "mnuDebugMyK");
            mnuDebugMyK.CheckOnClick = true;
            mnuSettings.DropDownItems.Add(mnuConnection);
            mnuTools.DropDownItems.AddRange(new ToolStripItem[] { mnuNetworkBrowser, mnuUpdateBios, mnuCANSpy, mnuComLog, mnuInspector });
            mnuDebug.DropDownItems.Add(mnuDebugMyK);
            mnuMain.Items.AddRange(new ToolStripItem[] { mnuSettings, mnuTools, mnuDebug });

            lblPort = NewLabel("Serial port:", 12, 40);
            cboPort = new ComboBox { Name = "cboPort", Location = new Point(110, 36), Size = new Size(150, 21) };
            lblBaud = NewLabel("Baud rate:", 12, 68);
            cboBaud = new ComboBox { Name = "cboBaud", Location = new Point(110, 64), Size = new Size(80, 21) };
            cboBaud.Items.AddRange(new object[] { "9600", "19200", "38400", "57600", "115200" });
            lblParity = NewLabel("Parity:", 200, 68);
            cboParity = new ComboBox { Name = "cboParity", DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(250, 64), Size = new Size(70, 21) };
            cboParity.Items.AddRange(new object[] { "None", "Odd", "Even" });
            lblVcom = NewLabel("Virtual COM of the serial port (0 = off):", 12, 96);
            numVcom = new NumericUpDown { Name = "numVcom", Location = new Point(250, 94), Size = new Size(50, 20), Maximum = 8 };
            lblVcomMyK = NewLabel("Virtual COM of MyK and telnet (0 = off):", 12, 122);
            numVcomMyK = new NumericUpDown { Name = "numVcomMyK", Location = new Point(250, 120), Size = new Size(50, 20), Maximum = 8 };
            chkVCan = new CheckBox { Name = "chkVCan", Text = "Virtual CAN to MyK", Location = new Point(12, 146), Size = new Size(160, 20) };
            chkTTL = new CheckBox { Name = "chkTTL", Text = "MyK COM as TTL", Location = new Point(180, 146), Size = new Size(140, 20) };
            btnStart = new Button { Name = "btnStart", Text = "Start", Location = new Point(12, 174), Size = new Size(96, 32) };
            btnStart.Click += btnStart_Click;
            lblStatus = NewLabel("", 120, 182);
            lblCOM = NewLabel("", 12, 216);
            lblCAN = NewLabel("", 12, 238);
            lblCANErrors = NewLabel("", 12, 260);
            lblMyK = NewLabel("", 12, 282);
            lblNodes = NewLabel("", 12, 304);
            tmrRefresh = new Timer(components) { Interval = 500, Enabled = true };
            tmrRefresh.Tick += tmrRefresh_Tick;

            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(460, 330);
            Controls.AddRange(new Control[] { lblPort, cboPort, lblBaud, cboBaud, lblParity, cboParity, lblVcom, numVcom, lblVcomMyK, numVcomMyK, chkVCan, chkTTL, btnStart, lblStatus, lblCOM, lblCAN, lblCANErrors, lblMyK, lblNodes, mnuMain });
            MainMenuStrip = mnuMain;
            Name = "frmMain";
            Text = "MCXVPortConnector";
            Load += frmMain_Load;
            FormClosing += frmMain_FormClosing;
        }

        private static Label NewLabel(string Text, int x, int y)
        {
            return new Label { Text = Text, Location = new Point(x, y), AutoSize = true };
        }
    }
}
