/*
 * Builds the simulator form from the device counts held by a TEmulationIO_DLL object, then keeps
 * the form in step with the device on a 100 ms timer. The constructor reads the device settings
 * and lays out one control per input, output, key and LED. Load connects, seeds the input controls
 * from io and starts the timer. Each tick reads outputs and the display, writes inputs and redraws
 * through ShowDevice, while the input controls and key buttons only change io's state between
 * ticks. A static line list filled by WriteAppLog is drained into the log box on each redraw,
 * under one lock that the close handler shares.
 */
using LandeTec;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace NVMDebugger
{
    /// <summary>
    /// The simulator window of the controller, opened by Main unless -startedbysim or -mcxremotedbg is given.
    /// It shows the device reached through the library (TEmulationIO_DLL): its display, keys, inputs and
    /// outputs, polled on a timer; it records macros (TMacroRecorder) and shows the application log.
    /// It closes when [Run] Active of Simulation_&lt;session&gt;.dat reads -1, as -stop writes it.
    /// </summary>
    public class TSimulateUI : Form
    {
        /// <summary>
        /// Lines waiting to be shown; WriteAppLog fills this list and ShowDevice empties it, always
        /// under a lock on the list itself.
        /// </summary>
        private static List<string> AppLog = new List<string>();
        /// <summary>
        /// Current window, or null before construction and after close; WriteAppLog drops lines
        /// while it is null.
        /// </summary>
        private static TSimulateUI Instance = null;

        private TEmulationIO_DLL io = new TEmulationIO_DLL();
        private TIniFile ini;
        /// <summary>
        /// Device name from [Simulator] Device, used for the device config and when a new macro is
        /// set up.
        /// </summary>
        private string Device;

        private Timer timer = new Timer();
        private PictureBox picDisplay = new PictureBox();
        private Label[] lblLed = new Label[3];
        private Label lblBuzzer = new Label();
        private Label lblKbdLeds = new Label();
        private Label lblTime = new Label();
        private CheckBox[] chkDI, chkDO;
        private Label[] lblAI, lblAO;
        private NumericUpDown[] numAI;
        private TextBox txtMacroFile = new TextBox();
        private Button btnRecord = new Button();
        private Button btnCheckPoint = new Button();
        private TextBox txtLog = new TextBox();

        public TSimulateUI()
        {
            Instance = this;
            ini = NVMDebugger.nvmDebugger.ini;
            Device = ini.GetINIString("Simulator", "Device");
            // SessionID is set before Init. The config and the scaled AI settings are read before
            // the layout below sizes its arrays from io's counts.
            io.SessionID = GlobalProperties.SessionID;
            io.Init();
            io.ReadDeviceConfig(ini, Device);
            io.ReadScaledAISettings(ini);

            Text = "Simulator - " + Path.GetFileName(GlobalProperties.FileName);
            ClientSize = new Size(820, 560);

            // I/O: inputs to set, outputs shown
            FlowLayoutPanel pnlIO = new FlowLayoutPanel();
            pnlIO.Dock = DockStyle.Fill;
            pnlIO.AutoScroll = true;
            // Checkbox i drives io.DI[i + 1], since io's I/O arrays are used from index 1; the Tag
            // holds that index for the shared handler.
            chkDI = new CheckBox[io.numDI];
            for (int i = 0; i < chkDI.Length; i++)
            {
                chkDI[i] = new CheckBox();
                chkDI[i].Text = "DI" + (i + 1);
                chkDI[i].Width = 60;
                chkDI[i].Tag = i + 1;
                chkDI[i].CheckedChanged += new EventHandler(DI_CheckedChanged);
                pnlIO.Controls.Add(chkDI[i]);
            }
            // A break after the last box starts each I/O group on a new row; it is skipped when
            // the group is empty.
            if (chkDI.Length > 0) pnlIO.SetFlowBreak(chkDI[chkDI.Length - 1], true);
            chkDO = new CheckBox[io.numDO];
            for (int i = 0; i < chkDO.Length; i++)
            {
                chkDO[i] = new CheckBox();
                chkDO[i].Text = "DO" + (i + 1);
                chkDO[i].Width = 60;
                // Outputs are display only: with AutoCheck off, clicks do nothing, and ShowDevice
                // sets the boxes from io.DO.
                chkDO[i].AutoCheck = false;
                pnlIO.Controls.Add(chkDO[i]);
            }
            if (chkDO.Length > 0) pnlIO.SetFlowBreak(chkDO[chkDO.Length - 1], true);
            lblAI = new Label[io.numAI];
            numAI = new NumericUpDown[io.numAI];
            for (int i = 0; i < numAI.Length; i++)
            {
                Panel pnlAI = new Panel();
                pnlAI.Size = new Size(170, 26);
                lblAI[i] = new Label();
                lblAI[i].SetBounds(0, 4, 75, 20);
                numAI[i] = new NumericUpDown();
                numAI[i].Left = 75;
                // The full int range keeps the (int) cast in AI_ValueChanged from overflowing.
                numAI[i].Minimum = int.MinValue;
                numAI[i].Maximum = int.MaxValue;
                numAI[i].Width = 90;
                numAI[i].Tag = i + 1;
                numAI[i].ValueChanged += new EventHandler(AI_ValueChanged);
                pnlAI.Controls.Add(lblAI[i]);
                pnlAI.Controls.Add(numAI[i]);
                pnlIO.Controls.Add(pnlAI);
                if (i == numAI.Length - 1) pnlIO.SetFlowBreak(pnlAI, true);
            }
            lblAO = new Label[io.numAO];
            for (int i = 0; i < lblAO.Length; i++)
            {
                lblAO[i] = new Label();
                lblAO[i].Width = 120;
                pnlIO.Controls.Add(lblAO[i]);
            }

            // the device: display, keys, LEDs, buzzer, running time; the macro recorder
            FlowLayoutPanel pnlDevice = new FlowLayoutPanel();
            pnlDevice.Dock = DockStyle.Left;
            pnlDevice.Width = 280;
            // The display is drawn at twice the device resolution.
            picDisplay.Size = new Size(io.DisplayW * 2, io.DisplayH * 2);
            pnlDevice.Controls.Add(picDisplay);
            // One button per character of io.Keyboard; its Tag is the character's position, which
            // is passed to io.Pressed.
            for (int k = 0; k < io.Keyboard.Length; k++)
            {
                Button btnKey = new Button();
                btnKey.Text = io.Keyboard.Substring(k, 1);
                btnKey.Width = 36;
                btnKey.Tag = k;
                btnKey.MouseDown += new MouseEventHandler(Key_MouseDown);
                btnKey.MouseUp += new MouseEventHandler(Key_MouseUp);
                pnlDevice.Controls.Add(btnKey);
            }
            // If io.Keyboard is empty, this break lands on the display picture instead.
            pnlDevice.SetFlowBreak(pnlDevice.Controls[pnlDevice.Controls.Count - 1], true);
            for (int i = 0; i < lblLed.Length; i++)
            {
                lblLed[i] = new Label();
                lblLed[i].Text = "LED" + (i + 1);
                lblLed[i].AutoSize = true;
                pnlDevice.Controls.Add(lblLed[i]);
            }
            lblBuzzer.Text = "Buzzer";
            lblBuzzer.AutoSize = true;
            pnlDevice.Controls.Add(lblBuzzer);
            lblKbdLeds.AutoSize = true;
            pnlDevice.Controls.Add(lblKbdLeds);
            lblTime.AutoSize = true;
            pnlDevice.Controls.Add(lblTime);
            pnlDevice.SetFlowBreak(lblTime, true);
            txtMacroFile.Width = 260;
            txtMacroFile.Text = Path.Combine(GlobalProperties.PKDirectory, "macro.xml");
            pnlDevice.Controls.Add(txtMacroFile);
            btnRecord.Text = "Record macro";
            btnRecord.AutoSize = true;
            btnRecord.Click += new EventHandler(btnRecord_Click);
            pnlDevice.Controls.Add(btnRecord);
            btnCheckPoint.Text = "Check point";
            btnCheckPoint.AutoSize = true;
            btnCheckPoint.Click += new EventHandler(btnCheckPoint_Click);
            pnlDevice.Controls.Add(btnCheckPoint);

            txtLog.Dock = DockStyle.Bottom;
            txtLog.Height = 120;
            txtLog.Multiline = true;
            txtLog.ReadOnly = true;
            txtLog.ScrollBars = ScrollBars.Vertical;

            // WinForms docks the last added control first, so the log takes the bottom and the
            // device panel the left. The Fill panel, added first, takes the rest.
            Controls.Add(pnlIO);
            Controls.Add(pnlDevice);
            Controls.Add(txtLog);

            // Poll period for outputs, the display and the stop request.
            timer.Interval = 100;
            timer.Tick += new EventHandler(timer_Tick);
            Load += new EventHandler(TSimulateUI_Load);
            FormClosed += new FormClosedEventHandler(TSimulateUI_FormClosed);
        }

        /// <summary>
        /// writes a line to the application log of the window
        /// </summary>
        public static void WriteAppLog(string cMsg)
        {
            // Adding only while Instance is set, under the lock that FormClosed also takes, keeps
            // lines from piling up when no window will show them.
            lock (AppLog)
            {
                if (Instance != null)
                    AppLog.Add(cMsg);
            }
        }

        private void TSimulateUI_Load(object sender, EventArgs e)
        {
            ini.SetINIInt("Run", "Active", 1);  // running: -stop sets -1
            if (GlobalProperties.FileName != null)     // the inputs kept between runs, beside the package
                io.IOFile = Path.ChangeExtension(Path.Combine(GlobalProperties.PKDirectory, Path.GetFileName(GlobalProperties.FileName)), ".io");
            io.Connect(GlobalProperties.SessionID.ToString(), false);
            // Setting these can fire the change handlers, which write the same values back into
            // io.
            for (int i = 0; i < chkDI.Length; i++)
                chkDI[i].Checked = io.DI[i + 1] != 0;
            for (int i = 0; i < numAI.Length; i++)
                numAI[i].Value = io.AI[i + 1];
            // Outputs are read once here, so the first redraw shows them before the timer starts.
            io.ReadO();
            ShowDevice();
            timer.Start();
        }

        private void TSimulateUI_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The timer stops before the disconnect, so no tick touches io afterwards.
            timer.Stop();
            io.Disconnect();
            lock (AppLog)
                Instance = null;
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            // The default of 0 keeps the window running if the key is missing; Load wrote 1, so
            // only a later -1 closes it.
            if (ini.GetINIInt("Run", "Active", 0) == -1)
            {
                // Returns at once, so no I/O runs while closing.
                Close();
                return;
            }
            // Order per tick: outputs and display are read from the device, inputs are written,
            // then everything is redrawn once.
            io.ReadO();
            io.ReadDisplay();
            io.WriteI();
            ShowDevice();
        }

        private void ShowDevice()
        {
            // The new image is set before the old one is disposed, so the box never holds a
            // disposed image.
            Image old = picDisplay.Image;
            picDisplay.Image = io.GetDisplayImage();
            if (old != null) old.Dispose();
            for (int i = 0; i < chkDO.Length; i++)
                chkDO[i].Checked = io.DO[i + 1] != 0;
            for (int i = 0; i < lblAI.Length; i++)
            {
                // Labels are rebuilt on each redraw from io's current type values; red marks a
                // type that io flags as invalid.
                lblAI[i].Text = "AI" + (i + 1) + " " + TEmulationIO.GetIOTypeText(IO_TYPE.AI_TYPE, io.AIType[i + 1]);
                lblAI[i].ForeColor = io.AITypeInvalid[i + 1] ? Color.Red : SystemColors.ControlText;
            }
            for (int i = 0; i < lblAO.Length; i++)
            {
                lblAO[i].Text = "AO" + (i + 1) + " " + TEmulationIO.GetIOTypeText(IO_TYPE.AO_TYPE, io.AOType[i + 1]) + ": " + io.AO[i + 1];
                lblAO[i].ForeColor = io.AOTypeInvalid[i + 1] ? Color.Red : SystemColors.ControlText;
            }
            for (int i = 0; i < lblLed.Length; i++)
                lblLed[i].BackColor = io.Led[i] ? Color.Lime : SystemColors.Control;
            lblBuzzer.BackColor = io.Buzzer ? Color.Orange : SystemColors.Control;
            // Two hex digits, e.g. 5 shows as 05.
            lblKbdLeds.Text = "Key LEDs: " + io.kbdLeds.ToString("X2");
            // TimerSec is divided by 1000 and shown to one decimal, e.g. 12345 gives 12.3 s.
            lblTime.Text = "Time: " + (io.TimerSec / 1000.0).ToString("0.0") + " s   Node: " + io.NodeID;

            lock (AppLog)
            {
                // Drains the pending lines in order and clears them inside the same lock, so no
                // line is shown twice or lost.
                foreach (string line in AppLog)
                    txtLog.AppendText(line + Environment.NewLine);
                AppLog.Clear();
            }
        }

        private void DI_CheckedChanged(object sender, EventArgs e)
        {
            CheckBox chk = (CheckBox)sender;
            // Tag holds the 1-based DI index set in the constructor.
            io.DI[(int)chk.Tag] = chk.Checked ? 1 : 0;
        }

        private void AI_ValueChanged(object sender, EventArgs e)
        {
            NumericUpDown num = (NumericUpDown)sender;
            io.AI[(int)num.Tag] = (int)num.Value;
        }

        private void Key_MouseDown(object sender, MouseEventArgs e)
        {
            // Pressed is called with true on mouse down and false on mouse up, so holding the
            // button holds the key.
            io.Pressed((byte)(int)((Control)sender).Tag, true);
        }

        private void Key_MouseUp(object sender, MouseEventArgs e)
        {
            io.Pressed((byte)(int)((Control)sender).Tag, false);
        }

        private void btnRecord_Click(object sender, EventArgs e)
        {
            // Toggles recording: the first click starts recording into the file named in the box.
            // The second click stops, passes the package file, node ID and device to
            // SetupNewMacro, saves, and logs the outcome.
            if (!io.MacroRec.IsRecording())
            {
                io.MacroRec.StartRecording(txtMacroFile.Text);
                btnRecord.Text = "Stop and save";
                return;
            }
            io.MacroRec.StopRecording();
            io.MacroRec.SetupNewMacro(GlobalProperties.FileName, io.NodeID, Device);
            // Logged through WriteAppLog, so the message appears in the log box on the next
            // redraw.
            WriteAppLog((io.MacroRec.Save() ? "Macro saved: " : "Macro not saved: ") + io.MacroRec.SaveFile);
            btnRecord.Text = "Record macro";
        }

        private void btnCheckPoint_Click(object sender, EventArgs e)
        {
            // Adds the current display image to the recorder as a check point.
            io.MacroRec.AddUITestPoint(io.GetDisplayImage());
        }
    }
}
