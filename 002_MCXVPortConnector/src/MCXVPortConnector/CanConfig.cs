/*
 * Loads the adapter, node, speed, timestamp, logging and serial-port settings from Program.caltatra and
 * frmMain.Config into the controls on Load, and writes them back when OK is pressed. The adapter
 * serials read on load are kept in ser, so OK can turn the chosen list index back into a serial. A
 * fast timer keeps the time-format labels showing live sample values. The speed and default
 * checkboxes keep "force network speed" enabled only for a fixed speed on an open adapter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Threading;

namespace MCXVPortConnector
{
    public class CanConfig : Form
    {
        /// <summary>
        /// Set on load; tmrRefresh measures elapsed time from here for the sample labels.
        /// </summary>
        private DateTime EnterTime;
        /// <summary>
        /// Adapter serials from the last Initialize call; txtMyK item i+1 maps to ser[i] because
        /// item 0 is the automatic entry.
        /// </summary>
        private string[] ser;

        private IContainer components;
        private ComboBox txtMyK;
        private Label label1;
        private Label label2;
        private ComboBox txtSpeed;
        private Button btnOK;
        private Button btnCancel;
        private CheckBox chkAuto;
        private GroupBox selTimeFormat;
        private RadioButton radTimemmmm;
        private RadioButton radTimeSSmmm;
        private RadioButton radTimeHHMM;
        private System.Windows.Forms.Timer tmrRefresh;
        private CheckBox chkEnableFileLog;
        private OpenFileDialog openFileDialog1;
        private TextBox txtCanLogFileName;
        private Button btnBrowse;
        private RadioButton radTimeNone;
        private CheckBox chkDecodeFrames;
        private CheckBox chkHideHB;
        private Label label3;
        private ComboBox txtNodeID;
        private CheckBox chkForceNetSpeed;
        private CheckBox chkHideDataSegment;
        private CheckBox chkPublicTcpServer;
        private ComboBox txtCan2ComPort;
        private Label label4;
        private ToolTip toolTip1;

        public CanConfig()
        {
            InitializeComponent();
        }

        private void CanConfig_Load(object sender, EventArgs e)
        {
            string[] names;
            // names is read at every index of ser, so it needs at least ser.Length entries.
            Program.caltatra.MyK.Initialize(out ser, out names);
            txtMyK.Items.Clear();
            txtMyK.Items.Add("(Auto)");
            txtMyK.SelectedIndex = 0;
            // This write to the shared config happens on load, before OK or Cancel, and keeps the
            // loop below from moving the selection off index 0.
            if (Program.caltatra.MyK_ID == null)
                frmMain.Config.AutoSelectMYK = true;
            for (int i = 0; i < ser.Length; i++)
            {
                txtMyK.Items.Add(ser[i] + " - " + names[i]);
                // Shifted by one for the automatic entry: a match on ser[2] selects item 3.
                if (!frmMain.Config.AutoSelectMYK && Program.caltatra.MyK_ID == ser[i])
                    txtMyK.SelectedIndex = i + 1;
            }
            // Only the label changes; btnOK still treats index 0 as automatic.
            if (ser.Length > 0)
                txtMyK.Items[0] = "(Auto) " + ser[0] + " - " + names[0];
            
            txtNodeID.Items.Clear();
            txtNodeID.Items.Add("");
            // Item index equals node ID (1 to 127, with 0 blank), so the stored ID is used as the
            // index directly and falls back to blank when out of range.
            for (int i = 1; i < 128; i++)
                txtNodeID.Items.Add("" + i);
            if (Program.caltatra.MyK_NodeID < 0 || Program.caltatra.MyK_NodeID >= txtNodeID.Items.Count)
                txtNodeID.SelectedIndex = 0;
            else
                txtNodeID.SelectedIndex = Program.caltatra.MyK_NodeID;

            EnterTime = DateTime.Now;

            // Setting SelectedIndex fires txtSpeed_SelectedIndexChanged, which clears chkAuto, so
            // chkAuto must be set afterwards. An out-of-range speed selects item 6 (50 kbps) and
            // ticks the default box.
            if (Program.caltatra.MyK_CurrSpeed < 0 || Program.caltatra.MyK_CurrSpeed >= txtSpeed.Items.Count)
            {
                txtSpeed.SelectedIndex = 6;
                chkAuto.Checked = true;
            }
            else
            {
                txtSpeed.SelectedIndex = Program.caltatra.MyK_CurrSpeed;
                // -1 marks the adapter default, the same value btnOK writes.
                chkAuto.Checked = (Program.caltatra.MyK_CANSpeed == -1);
            }

            // A code outside 0 to 3 leaves every button unchecked, and btnOK then keeps the stored
            // code.
            radTimeNone.Checked = (frmMain.Config.TimeFormat == 0);
            radTimeSSmmm.Checked = (frmMain.Config.TimeFormat == 1);
            radTimemmmm.Checked = (frmMain.Config.TimeFormat == 2);
            radTimeHHMM.Checked = (frmMain.Config.TimeFormat == 3);

            txtCanLogFileName.Text = frmMain.Config.CanLogFile;
            chkEnableFileLog.Checked = frmMain.Config.CanLogEnabled;
            chkDecodeFrames.Checked = frmMain.Config.CanLogDecodeFrames;
            chkHideHB.Checked = frmMain.Config.CanHideHB;
            chkHideDataSegment.Checked = frmMain.Config.Can_HideDataSegment;
            chkPublicTcpServer.Checked = frmMain.Config.EnablePublicTcpServer;

            txtCan2ComPort.Items.Clear();
            txtCan2ComPort.Items.Add("(Disabled)");
            txtCan2ComPort.SelectedIndex = 0;
            // A stored port that is no longer present leaves "(Disabled)" selected.
            foreach (string port in System.IO.Ports.SerialPort.GetPortNames())
            {
                txtCan2ComPort.Items.Add(port);
                if (port == frmMain.Config.Can2ComPort)
                {
                    txtCan2ComPort.Text = port;
                }
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            // Index 0 (automatic) or -1 (no selection) clears the ID.
            if (txtMyK.SelectedIndex <= 0)
                Program.caltatra.MyK_ID = null;
            else
                Program.caltatra.MyK_ID = ser[txtMyK.SelectedIndex - 1];
            frmMain.Config.AutoSelectMYK = (Program.caltatra.MyK_ID == null);

            if (radTimeNone.Checked) frmMain.Config.TimeFormat = 0;
            else if (radTimeHHMM.Checked) frmMain.Config.TimeFormat = 3;
            else if (radTimeSSmmm.Checked) frmMain.Config.TimeFormat = 1;
            else if (radTimemmmm.Checked) frmMain.Config.TimeFormat = 2;

            frmMain.Config.CanLogFile = txtCanLogFileName.Text;
            frmMain.Config.CanLogEnabled = chkEnableFileLog.Checked;
            frmMain.Config.CanLogDecodeFrames = chkDecodeFrames.Checked;
            frmMain.Config.CanHideHB = chkHideHB.Checked;
            frmMain.Config.Can_HideDataSegment = chkHideDataSegment.Checked;
            frmMain.Config.EnablePublicTcpServer = chkPublicTcpServer.Checked;

            // Exactly one path runs. A forced speed goes through SetNetworkSpeed and does not set
            // MyK_CANSpeed here. Otherwise the list index is stored as the speed, so item 2 stores
            // 2 (500 kbps).
            if (chkAuto.Checked)
                Program.caltatra.MyK_CANSpeed = -1;
            else if (chkForceNetSpeed.Checked)
                Program.MainForm.SetNetworkSpeed(txtSpeed.SelectedIndex);
            else
                Program.caltatra.MyK_CANSpeed = txtSpeed.SelectedIndex;

            // Index 0 is "(Disabled)", stored as null.
            if (txtCan2ComPort.SelectedIndex == 0)
                frmMain.Config.Can2ComPort = null;
            else
                frmMain.Config.Can2ComPort = txtCan2ComPort.Text;

            DialogResult = DialogResult.OK;
            Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            Close();
        }

        private void tmrRefresh_Tick(object sender, EventArgs e)
        {
            TimeSpan elapsed = DateTime.Now - EnterTime;
            radTimeHHMM.Text = DateTime.Now.ToString("HH:mm:ss.fff");
            // After 2.5 s this shows "2.500 s"; the invariant culture keeps the dot separator.
            radTimeSSmmm.Text = elapsed.TotalSeconds.ToString("###0.000 s", CultureInfo.InvariantCulture);
            radTimemmmm.Text = (int)elapsed.TotalMilliseconds + " ms";
        }

        private void btnBrowse_Click(object sender, EventArgs e)
        {
            // CheckFileExists is off, so a new log file name can be entered.
            openFileDialog1.FileName = txtCanLogFileName.Text;
            if (openFileDialog1.ShowDialog() == DialogResult.OK)
            {
                txtCanLogFileName.Text = openFileDialog1.FileName;
            }
        }

        private void txtSpeed_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Setting false raises CheckedChanged only when the box was ticked, so the direct call
            // below also refreshes the force option when it was already clear.
            chkAuto.Checked = false;
            chkAuto_CheckedChanged(sender, e);
        }

        private void chkAuto_CheckedChanged(object sender, EventArgs e)
        {
            // Item 9 is AUTO, so forcing is offered only for items 0 to 8, and only while the
            // adapter reports open.
            chkForceNetSpeed.Enabled = !chkAuto.Checked && txtSpeed.SelectedIndex < 9 && Program.caltatra.MyK.IsOpen();
            if (!chkForceNetSpeed.Enabled) chkForceNetSpeed.Checked = false;
        }

        /// <summary>
        /// components owns the timer and tooltip, so both are disposed here.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the layout. The refresh timer is enabled here at a 13 ms interval, and Load is
        /// hooked last so CanConfig_Load runs after every control exists.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            txtMyK = new ComboBox();
            label1 = new Label();
            label2 = new Label();
            txtSpeed = new ComboBox();
            btnOK = new Button();
            btnCancel = new Button();
            chkAuto = new CheckBox();
            selTimeFormat = new GroupBox();
            radTimeNone = new RadioButton();
            radTimemmmm = new RadioButton();
            radTimeSSmmm = new RadioButton();
            radTimeHHMM = new RadioButton();
            tmrRefresh = new System.Windows.Forms.Timer(components);
            chkEnableFileLog = new CheckBox();
            openFileDialog1 = new OpenFileDialog();
            txtCanLogFileName = new TextBox();
            btnBrowse = new Button();
            chkDecodeFrames = new CheckBox();
            chkHideHB = new CheckBox();
            label3 = new Label();
            txtNodeID = new ComboBox();
            chkForceNetSpeed = new CheckBox();
            chkHideDataSegment = new CheckBox();
            chkPublicTcpServer = new CheckBox();
            txtCan2ComPort = new ComboBox();
            label4 = new Label();
            toolTip1 = new ToolTip(components);
            selTimeFormat.SuspendLayout();
            SuspendLayout();

            txtMyK.DropDownStyle = ComboBoxStyle.DropDownList;
            txtMyK.FormattingEnabled = true;
            txtMyK.Location = new Point(64, 16);
            txtMyK.Name = "txtMyK";
            txtMyK.Size = new Size(221, 21);
            txtMyK.TabIndex = 0;

            label1.Location = new Point(7, 21);
            label1.Name = "label1";
            label1.Size = new Size(51, 16);
            label1.TabIndex = 1;
            label1.Text = "MyK:";

            label2.Location = new Point(7, 56);
            label2.Name = "label2";
            label2.Size = new Size(51, 16);
            label2.TabIndex = 3;
            label2.Text = "Speed:";

            txtSpeed.DropDownStyle = ComboBoxStyle.DropDownList;
            txtSpeed.FormattingEnabled = true;
            txtSpeed.Items.AddRange(new object[] { "1000 kbps", "---", "500 kbps", "250 kbps", "125 kbps", "---", "50 kbps", "20 kbps", "---", "AUTO" });
            txtSpeed.Location = new Point(64, 51);
            txtSpeed.Name = "txtSpeed";
            txtSpeed.Size = new Size(77, 21);
            txtSpeed.TabIndex = 2;
            txtSpeed.SelectedIndexChanged += new EventHandler(txtSpeed_SelectedIndexChanged);

            btnOK.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            btnOK.Location = new Point(24, 383);
            btnOK.Name = "btnOK";
            btnOK.Size = new Size(96, 40);
            btnOK.TabIndex = 10;
            btnOK.Text = "OK";
            btnOK.UseVisualStyleBackColor = true;
            btnOK.Click += new EventHandler(btnOK_Click);

            btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            btnCancel.DialogResult = DialogResult.Cancel;
            btnCancel.Location = new Point(246, 383);
            btnCancel.Name = "btnCancel";
            btnCancel.Size = new Size(96, 40);
            btnCancel.TabIndex = 10;
            btnCancel.Text = "Cancel";
            btnCancel.UseVisualStyleBackColor = true;
            btnCancel.Click += new EventHandler(btnCancel_Click);

            chkAuto.AutoSize = true;
            chkAuto.Location = new Point(147, 56);
            chkAuto.Name = "chkAuto";
            chkAuto.Size = new Size(82, 17);
            chkAuto.TabIndex = 11;
            chkAuto.Text = "MyK default";
            chkAuto.UseVisualStyleBackColor = true;
            chkAuto.CheckedChanged += new EventHandler(chkAuto_CheckedChanged);

            selTimeFormat.Controls.Add(radTimeNone);
            selTimeFormat.Controls.Add(radTimemmmm);
            selTimeFormat.Controls.Add(radTimeSSmmm);
            selTimeFormat.Controls.Add(radTimeHHMM);
            selTimeFormat.Location = new Point(48, 189);
            selTimeFormat.Name = "selTimeFormat";
            selTimeFormat.Size = new Size(276, 97);
            selTimeFormat.TabIndex = 12;
            selTimeFormat.TabStop = false;
            selTimeFormat.Text = "Time format";

            radTimeNone.Location = new Point(163, 24);
            radTimeNone.Name = "radTimeNone";
            radTimeNone.Size = new Size(107, 17);
            radTimeNone.TabIndex = 3;
            radTimeNone.TabStop = true;
            radTimeNone.Text = "(no time)";
            radTimeNone.UseVisualStyleBackColor = true;

            radTimemmmm.Location = new Point(17, 66);
            radTimemmmm.Name = "radTimemmmm";
            radTimemmmm.Size = new Size(120, 17);
            radTimemmmm.TabIndex = 2;
            radTimemmmm.TabStop = true;
            radTimemmmm.Text = "mmmm";
            radTimemmmm.UseVisualStyleBackColor = true;

            radTimeSSmmm.Location = new Point(17, 43);
            radTimeSSmmm.Name = "radTimeSSmmm";
            radTimeSSmmm.Size = new Size(120, 17);
            radTimeSSmmm.TabIndex = 1;
            radTimeSSmmm.TabStop = true;
            radTimeSSmmm.Text = "ss.mmm";
            radTimeSSmmm.UseVisualStyleBackColor = true;

            radTimeHHMM.Location = new Point(17, 20);
            radTimeHHMM.Name = "radTimeHHMM";
            radTimeHHMM.Size = new Size(120, 24);
            radTimeHHMM.TabIndex = 0;
            radTimeHHMM.TabStop = true;
            radTimeHHMM.Text = "hh:mm:ss.mmm";
            radTimeHHMM.UseVisualStyleBackColor = true;

            tmrRefresh.Enabled = true;
            tmrRefresh.Interval = 13;
            tmrRefresh.Tick += new EventHandler(tmrRefresh_Tick);

            chkEnableFileLog.AutoSize = true;
            chkEnableFileLog.Location = new Point(27, 298);
            chkEnableFileLog.Name = "chkEnableFileLog";
            chkEnableFileLog.Size = new Size(92, 17);
            chkEnableFileLog.TabIndex = 13;
            chkEnableFileLog.Text = "Enable file log";
            chkEnableFileLog.UseVisualStyleBackColor = true;

            openFileDialog1.CheckFileExists = false;
            openFileDialog1.DefaultExt = "log";
            openFileDialog1.FileName = "openFileDialog1";
            openFileDialog1.Filter = "Log files (*.log)|*.log|All files (*.*)|*.*";
            openFileDialog1.Title = "Select log file name";

            txtCanLogFileName.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            txtCanLogFileName.Location = new Point(27, 321);
            txtCanLogFileName.Name = "txtCanLogFileName";
            txtCanLogFileName.Size = new Size(297, 20);
            txtCanLogFileName.TabIndex = 14;
            txtCanLogFileName.Text = "canlog.log";

            btnBrowse.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            btnBrowse.Location = new Point(328, 319);
            btnBrowse.Name = "btnBrowse";
            btnBrowse.Size = new Size(33, 22);
            btnBrowse.TabIndex = 15;
            btnBrowse.Text = "...";
            btnBrowse.UseVisualStyleBackColor = true;
            btnBrowse.Click += new EventHandler(btnBrowse_Click);

            chkDecodeFrames.Checked = true;
            chkDecodeFrames.CheckState = CheckState.Checked;
            chkDecodeFrames.Location = new Point(136, 298);
            chkDecodeFrames.Name = "chkDecodeFrames";
            chkDecodeFrames.Size = new Size(109, 17);
            chkDecodeFrames.TabIndex = 17;
            chkDecodeFrames.Text = "Decode frames";
            chkDecodeFrames.UseVisualStyleBackColor = true;

            chkHideHB.Checked = true;
            chkHideHB.CheckState = CheckState.Checked;
            chkHideHB.Location = new Point(36, 347);
            chkHideHB.Name = "chkHideHB";
            chkHideHB.Size = new Size(122, 17);
            chkHideHB.TabIndex = 17;
            chkHideHB.Text = "Hide Heartbeat";
            chkHideHB.UseVisualStyleBackColor = true;

            label3.Location = new Point(7, 92);
            label3.Name = "label3";
            label3.Size = new Size(51, 16);
            label3.TabIndex = 19;
            label3.Text = "NodeID:";

            txtNodeID.DropDownStyle = ComboBoxStyle.DropDownList;
            txtNodeID.Enabled = false;
            txtNodeID.FormattingEnabled = true;
            txtNodeID.Location = new Point(64, 87);
            txtNodeID.Name = "txtNodeID";
            txtNodeID.Size = new Size(53, 21);
            txtNodeID.TabIndex = 18;

            chkForceNetSpeed.AutoSize = true;
            chkForceNetSpeed.Enabled = false;
            chkForceNetSpeed.Location = new Point(240, 56);
            chkForceNetSpeed.Name = "chkForceNetSpeed";
            chkForceNetSpeed.Size = new Size(126, 17);
            chkForceNetSpeed.TabIndex = 20;
            chkForceNetSpeed.Text = "Force network speed";
            chkForceNetSpeed.UseVisualStyleBackColor = true;

            chkHideDataSegment.Location = new Point(164, 347);
            chkHideDataSegment.Name = "chkHideDataSegment";
            chkHideDataSegment.Size = new Size(122, 17);
            chkHideDataSegment.TabIndex = 21;
            chkHideDataSegment.Text = "Hide data segment";
            chkHideDataSegment.UseVisualStyleBackColor = true;

            chkPublicTcpServer.AutoSize = true;
            chkPublicTcpServer.Location = new Point(214, 125);
            chkPublicTcpServer.Name = "chkPublicTcpServer";
            chkPublicTcpServer.Size = new Size(146, 17);
            chkPublicTcpServer.TabIndex = 24;
            chkPublicTcpServer.Text = "Enable public TCP server";
            chkPublicTcpServer.UseVisualStyleBackColor = true;
            chkPublicTcpServer.Visible = false;

            txtCan2ComPort.DropDownStyle = ComboBoxStyle.DropDownList;
            txtCan2ComPort.FormattingEnabled = true;
            txtCan2ComPort.Location = new Point(87, 123);
            txtCan2ComPort.Name = "txtCan2ComPort";
            txtCan2ComPort.Size = new Size(88, 21);
            txtCan2ComPort.TabIndex = 25;
            toolTip1.SetToolTip(txtCan2ComPort, "Emulate CAN on a COM port");

            label4.AutoSize = true;
            label4.Location = new Point(10, 126);
            label4.Name = "label4";
            label4.Size = new Size(71, 13);
            label4.TabIndex = 26;
            label4.Text = "CAN to COM:";

            AutoScaleDimensions = new SizeF(6f, 13f);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = btnCancel;
            ClientSize = new Size(372, 435);
            Controls.Add(label4);
            Controls.Add(txtCan2ComPort);
            Controls.Add(chkPublicTcpServer);
            Controls.Add(chkHideDataSegment);
            Controls.Add(chkForceNetSpeed);
            Controls.Add(label3);
            Controls.Add(txtNodeID);
            Controls.Add(chkHideHB);
            Controls.Add(chkDecodeFrames);
            Controls.Add(btnBrowse);
            Controls.Add(txtCanLogFileName);
            Controls.Add(chkEnableFileLog);
            Controls.Add(selTimeFormat);
            Controls.Add(chkAuto);
            Controls.Add(btnCancel);
            Controls.Add(btnOK);
            Controls.Add(label2);
            Controls.Add(txtSpeed);
            Controls.Add(label1);
            Controls.Add(txtMyK);
            Name = "CanConfig";
            Text = "CAN Config";
            Load += new EventHandler(CanConfig_Load);
            selTimeFormat.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
