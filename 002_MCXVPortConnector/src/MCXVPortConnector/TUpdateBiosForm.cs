/*
 * Shows a window that lists the controller reached through MyKClass and every CANopen node that
 * answers, compares each device's bios version with the latest one known to TMCXDevicesInfo, and
 * flashes the checked devices one at a time. A WinForms timer drives everything: button handlers
 * and worker threads only change Status, and tmrRefresh_Tick reacts to each state on the UI
 * thread. Other nodes get their bios through an asynchronous CANopen domain write that the timer
 * polls, while the controller itself is updated on a worker thread. A web check can also download
 * and unzip a newer bios package, record its version in an XML config file and reload the device
 * list.
 */
#region USING DIRECTIVES

using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using LandeTec;
using MyKLibrary;

#endregion

namespace MCXVPortConnector
{
    public class TUpdateBiosForm : Form
    {
        /// <summary>
        /// Settings saved to TUpdateBiosFeature.cfg in the user data folder, so the last downloaded
        /// package version persists between runs.
        /// </summary>
        public class TUpdateBiosFeatureConfig
        {
            /// <summary>
            /// Version of the last released package downloaded; a web version counts as new only if
            /// it is greater than this.
            /// </summary>
            public int LastDownloadedBios = 0;
            /// <summary>
            /// Beta counterpart, kept as long because it may hold a server timestamp in yyMMddHHmm
            /// form, which can exceed the int range.
            /// </summary>
            public long LastDownloadedBetaBios = 0;
            public TNewWebVersionHelper.TConfig WebVerConfig = new TNewWebVersionHelper.TConfig();
        }

        /// <summary>
        /// Password passed to the unzip step of the downloaded bios package.
        /// </summary>
        private const string BiosPwd = "<BIOS_PACKAGE_PASSWORD>";
        /// <summary>
        /// States of the form's state machine; only Idle enables the buttons and hides the progress
        /// bar.
        /// </summary>
        private enum TStatus
        {
            Idle = 0,
            ScanNetwork,
            CheckForUpdatedMyKBios,
            CheckForWebUpdates,
            DownloadingBiosPackage,
            UnzippingBiosPackage,
            UpdateNext,
            UpdatingMyK,
            UpdatingDevice,
            Error,
            Completed
        }
        /// <summary>
        /// Raised after an update run ends or a new package is downloaded, so the owner can react
        /// to changed bios files or devices.
        /// </summary>
        public delegate void TaskCompletedEvent();
        public event TaskCompletedEvent TaskCompleted;
        /// <summary>
        /// When false, the beta bios checkbox stays hidden even while the form is idle.
        /// </summary>
        public bool EnableBetaBios = false;

        /// <summary>
        /// Returns the single shared form, creating it if none exists or the previous one was
        /// disposed. CANopenMng must be taken from the driver before the DeviceStatusChanged
        /// handler is attached. Starting the timer with a refresh request makes the first tick scan
        /// the network.
        /// </summary>
        public static TUpdateBiosForm Setup(MyKClass MyKDriver, TMCXDevicesInfo DevInfo)
        {
            if (frm == null || frm.IsDisposed)
                frm = new TUpdateBiosForm();
            frm.myk = MyKDriver;
            frm.CANopenMng = frm.myk.CANopenMng;
            frm.DeviceInfo = DevInfo;
            frm.CANopenMng.DeviceStatusChanged += frm.CANopenMng_DeviceStatusChanged;
            frm.RefreshDeviceListReq = true;
            frm.tmrRefresh.Enabled = true;
            return frm;
        }

        private void SetStatus(TStatus NewStatus)
        {
            Status = NewStatus;
        }

        /// <summary>
        /// Shared instance used by Setup and CheckForUpdatedMyKBios; the constructor is private, so
        /// callers get a form only through those methods.
        /// </summary>
        static TUpdateBiosForm frm;

        /// <summary>
        /// Set when some listed device is checked for update; while idle, the timer then shows the
        /// form if it is hidden.
        /// </summary>
        public bool NeedUpdate = false;
        /// <summary>
        /// Base folder of the released bios files; the beta folder is derived from it, and
        /// DeviceInfo.BiosFilePath is reset to it when beta is turned off.
        /// </summary>
        public string BiosFilePath;
        /// <summary>
        /// Written by worker threads and by the UI thread, and read by the timer on each tick.
        /// </summary>
        TStatus Status = TStatus.Idle;
        /// <summary>
        /// Status seen on the previous tick, so that buttons and cursor are updated only when the
        /// state changes.
        /// </summary>
        TStatus PrevStatus = TStatus.Idle;
        TUpdateBiosFeatureConfig Config = new TUpdateBiosFeatureConfig();
        List<int> DevicesToScan;
        MyKClass myk = null;
        TCANopenMng CANopenMng = null;
        TMCXDevicesInfo DeviceInfo = null;
        /// <summary>
        /// True when acquisition was running before the controller update stopped it, so it can be
        /// restarted afterwards.
        /// </summary>
        bool RestartAcq = false;
        /// <summary>
        /// Pending domain write to a node; the timer reads its Status as progress, and Cancel
        /// removes it from the manager.
        /// </summary>
        TCANopenMng.TCANrequest CurrReq = null;
        bool RefreshDeviceListReq = false;
        TNewWebVersionHelper CheckNewBios = null;
        TDownloadUpdForm DownloadBiosForm = null;
        bool Force = false;
        string ConfigFile;

        private IContainer components = null;
        private Label lblStatus;
        private ProgressBar progressBar1;
        private Button btnUpdateBios;
        private Button btnCancel;
        private System.Windows.Forms.Timer tmrRefresh;
        private ListView lstNetwork;
        private ColumnHeader colSel;
        private ColumnHeader colNodeID;
        private ColumnHeader colModel;
        private ColumnHeader colBiosVer;
        private ColumnHeader colNewVer;
        private Button btnRefresh;
        private Button btnCheckUpd;
        private CheckBox chkUseBetaBios;
        private ContextMenuStrip mnuUpdateBios;
        private ToolStripMenuItem mnuUnselectAll;

        private TUpdateBiosForm()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Can be raised outside the UI thread, so it only sets a flag that the timer acts on when
        /// idle.
        /// </summary>
        void CANopenMng_DeviceStatusChanged()
        {
            RefreshDeviceListReq = true;
        }

        /// <summary>
        /// Rebuilds the list from scratch. When the driver is open, the controller's row comes
        /// first and gets Tag -13, which UpdateNext uses to tell it apart from CANopen nodes. Then
        /// every live node ID from 1 to 127 gets a row and is queued for a background read of its
        /// bios data.
        /// </summary>
        private void RefreshDeviceList()
        {
            RefreshDeviceListReq = false;
            SetStatus(TStatus.ScanNetwork);
            DevicesToScan = new List<int>();
            NeedUpdate = false;
            lstNetwork.Items.Clear();
            if (myk.IsOpen())
            {
                AddDevice(myk.GetMyKNodeID(), myk.MyKBiosID, myk.MyKVersion);
                if (lstNetwork.Items.Count > 0)
                {
                    lstNetwork.Items[0].Tag = -13;
                    if (lstNetwork.Items[0].Checked)
                        NeedUpdate = true;
                }
            }
                       
            for (int i = 1; i < 128; i++)
            {
                if (CANopenMng.IsAlive(i))
                {
                    AddDevice(i, 0, 0);
                    DevicesToScan.Add(i);                   
                }
            }
            Thread t = new Thread(async_CollectDeviceInfo) { IsBackground = true, Name = "CollectDeviceInfo" };
            t.Start();
        }

        /// <summary>
        /// Runs on a worker thread and hands each node's result to UpdateDevice on the UI thread.
        /// The version comes from the low nibbles of bytes 0, 2 and 3 of the software version
        /// object. For example, 0x03020001 gives 1*100 + 2*10 + 3 = 123, shown as "1.23".
        /// </summary>
        void async_CollectDeviceInfo()
        {
            int BiosID, BiosVer, Tmp;
            foreach (int i in DevicesToScan)
            {
                BiosID = 0;
                BiosVer = 0;
                CANopenMng.ReadVar(i, 0x5D0301, ref BiosID);//Read BiosID
                CANopenMng.ReadVar(i, 0x100A00, ref BiosVer);//Read SwVersion
                Tmp = (BiosVer & 0x0F) * 100;
                Tmp += ((BiosVer >> 16) & 0x0F) * 10;
                Tmp += (BiosVer >> 24) & 0x0F;
                Utils.CallDelegateThreadSafeAsync(new fn_UpdateDevice(UpdateDevice), i, BiosID, Tmp);
            }

            // Returning to Idle lets the timer show the form if any node was found to be outdated.
            SetStatus(TStatus.Idle);
        }

        /// <summary>
        /// The row starts with the checkbox column, then the node ID as a sub item, so model,
        /// version and new version follow in the order of the list columns.
        /// </summary>
        void AddDevice(int NodeID, int BiosID, int BiosVer)
        {
            ListViewItem l = new ListViewItem();
            l.UseItemStyleForSubItems = false;
            l.Name = NodeID.ToString();
            l.SubItems.Add(l.Name);
            l.Tag = NodeID;
            lstNetwork.Items.Add(l);

            UpdateDevice(NodeID, BiosID, BiosVer);
        }

        private delegate void fn_UpdateDevice(int NodeID, int BiosID, int BiosVer);

        /// <summary>
        /// Finds the row whose Tag equals the node ID; the controller's row carries -13, so it
        /// cannot match a node ID from the scan.
        /// </summary>
        private void UpdateDevice(int NodeID, int BiosID, int BiosVer)
        {            
            ListViewItem l = null;
            foreach (ListViewItem i in lstNetwork.Items)
            {
                if ((int)i.Tag == NodeID)
                {
                    l = i;
                    break;
                }
            }

            if (l == null)
                return;
            // Rows of bios IDs unknown to DeviceInfo keep only the node ID.
            TMCXDevicesInfo.TDeviceInfo DevInfo = DeviceInfo.GetDeviceInfoByBiosID(BiosID);
            if (DevInfo != null)
            {
                l.SubItems.Add(DevInfo.FriendlyDescription);
                // Versions are stored times one hundred, so 105 becomes "1.05".
                l.SubItems.Add((BiosVer / 100).ToString() + "." + (BiosVer % 100).ToString().PadLeft(2, '0'));
                // A version of 0 means it could not be read, so such rows are never marked
                // outdated. In beta mode, outdated rows are shown in red but not checked.
                if (BiosVer > 0 && BiosVer < DevInfo.LatestBiosVer)
                {
                    l.SubItems[colBiosVer.Index].ForeColor = Color.Red;
                    if (!chkUseBetaBios.Checked)
                    {
                        l.Checked = true;
                        NeedUpdate = true;
                    }
                }
                if (DevInfo.LatestBiosVer > 0)
                    l.SubItems.Add((DevInfo.LatestBiosVer / 100).ToString() + "." + (DevInfo.LatestBiosVer % 100).ToString().PadLeft(2, '0'));
            }
        }

        /// <summary>
        /// Perc is a fraction from 0 to 1; with Maximum 10000, 0.25 gives a bar value of 2500.
        /// </summary>
        private void myk_ReportProgress(float Perc, string Descr)
        {
            progressBar1.Value = (int)Math.Round(progressBar1.Maximum * Perc);
            lblStatus.Text = Descr;
        }

        private void btnUpdateBios_Click(object sender, EventArgs e)
        {
            SetStatus(TStatus.UpdatingDevice);
            UpdateNext();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            if (CurrReq != null)
                CANopenMng.RemoveRequest(CurrReq);
            this.Close();
        }

        /// <summary>
        /// Runs on a worker thread. It flashes the controller from the current bios folder, which
        /// may be the beta one. If acquisition was stopped for the update, it is restarted and the
        /// thread waits 2.5 s before the timer moves to the next device.
        /// </summary>
        private void async_updbios()
        {
            bool Res;
            
            Res = myk.UpdateBios(DeviceInfo.BiosFilePath);

            if (RestartAcq)
            {
                myk.StartAcq();
                RestartAcq = false;
                Thread.Sleep(2500);
            }

            if (Res == true)
                SetStatus(TStatus.UpdateNext);
            else
                SetStatus(TStatus.Error);
        }

        /// <summary>
        /// Walks the rows in order. In the UpdateNext state, the first checked row is taken as the
        /// device just finished: it is unchecked and the state becomes UpdatingDevice, so the next
        /// checked row is started. For example, with rows 0 and 2 checked, after row 0 is done row
        /// 0 is unchecked and row 2 starts. If no checked row is left, the state becomes Completed.
        /// </summary>
        void UpdateNext()
        {
            for (int i = 0; i < lstNetwork.Items.Count; i++)
            {
                if (lstNetwork.Items[i].Checked && Status == TStatus.UpdateNext)
                {
                    lstNetwork.Items[i].Checked = false;
                    SetStatus(TStatus.UpdatingDevice);
                } 
                else if (lstNetwork.Items[i].Checked)
                {
                    // The controller's own row: its acquisition is stopped before flashing, and
                    // the user must confirm when its drive "0:" holds any entry, since the update
                    // wipes it.
                    if (i == 0 && lstNetwork.Items[0].Checked && (int)(lstNetwork.Items[0].Tag) == -13)
                    {
                        RestartAcq = myk.IsCommunicationOpen();
                        myk.StopAcq();

                        DialogResult res;
                        List<MyKClass.DirEntryInfo> lst = myk.GetDir("0:", false);
                        if (lst.Count == 0)
                            res = DialogResult.OK;
                        else
                            res = MessageBox.Show("All data in the MMIMYK internal disk will be deleted. Proceed?", Application.ProductName, MessageBoxButtons.OKCancel, MessageBoxIcon.Stop, MessageBoxDefaultButton.Button2);
                        if (res == DialogResult.OK)
                        {
                            SetStatus(TStatus.UpdatingMyK);
                            Thread t = new Thread(async_updbios) { IsBackground = true, Name = "UpdateMyKBios" };
                            t.Start();
                        }
                        else
                            SetStatus(TStatus.Error);
                    }
                    else
                    {
                        SetStatus(TStatus.UpdatingDevice);
                        UpdateBiosOnDevice((int)lstNetwork.Items[i].Tag);
                    }

                    // Only one device is updated at a time; the timer or the worker thread calls
                    // this method again afterwards.
                    return;
                }
            }
            SetStatus(TStatus.Completed);
        }

        /// <summary>
        /// Reads the node's bios ID again rather than trusting the list, so it picks the file
        /// matching the hardware that is there. It clears the upload request, waits 100 ms, then
        /// starts an asynchronous write of the whole file to the program object. The timer polls
        /// CurrReq for completion.
        /// </summary>
        void UpdateBiosOnDevice(int DestNode)
        {
            int BiosID = 0;
            CANopenMng.ReadVar(DestNode, 0x5D0301, ref BiosID);//Read BiosID
            if (BiosID < 1)
            {                
                SetStatus(TStatus.Error);
                return;
            }

            TMCXDevicesInfo.TDeviceInfo DevInfo = DeviceInfo.GetDeviceInfoByBiosID(BiosID);
            string FilePath = "";
            if (DevInfo != null)
                FilePath = DeviceInfo.BiosFilePath + DevInfo.BiosFileName; 
            // An empty path, when the bios ID is unknown, fails this check and ends the run with
            // an error.
            if (File.Exists(FilePath))
            {
                byte[] Bios = File.ReadAllBytes(FilePath);
                if (CANopenMng.WriteVar(DestNode, 0x1F5101, 0) == 0)//Reset Bios-Upload request
                {
                    Thread.Sleep(100);
                    CurrReq = CANopenMng.WriteDomainAsync(DestNode, 0x1F5001, Bios);
                }
                else
                    SetStatus(TStatus.Error);
            }
            else
                SetStatus(TStatus.Error);
        }

        /// <summary>
        /// Unchecking the beta box here fires its handler, which puts DeviceInfo back on the
        /// released bios folder before the form is reused.
        /// </summary>
        private void TUpdateMyKBiosForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            CANopenMng.DeviceStatusChanged -= CANopenMng_DeviceStatusChanged;
            SetStatus(TStatus.Idle);
            tmrRefresh.Enabled = false;
            chkUseBetaBios.Checked = false;
            if (DownloadBiosForm != null)
                DownloadBiosForm.Abort();
        }

        /// <summary>
        /// Ticks on the UI thread and drives the update through the current Status.
        /// </summary>
        private void tmrRefresh_Tick(object sender, EventArgs e)
        {
            if (Status != PrevStatus)
            {
                PrevStatus = Status;
                btnUpdateBios.Enabled = Status == TStatus.Idle;
                btnCheckUpd.Enabled = Status == TStatus.Idle;
                if (Status == TStatus.Idle)
                    this.Cursor = Cursors.Default;
                else
                    this.Cursor = Cursors.AppStarting;
            }
            
            if (Status == TStatus.Idle)
            {
                if (RefreshDeviceListReq)
                    RefreshDeviceList();
                if (NeedUpdate)
                    if (!this.Visible)
                        base.Show();
            }
            else
                if (Status == TStatus.Completed || Status == TStatus.Error)
                {
                    // Status is reset before the modal message box, because the timer keeps
                    // ticking while the box is open and would otherwise show it again.
                    bool IsError = Status == TStatus.Error;
                    SetStatus(TStatus.Idle);
                    if (!IsError)
                        MessageBox.Show("Success", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    else
                        MessageBox.Show("Error", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    if (RestartAcq)
                    {
                        myk.StartAcq();
                        RestartAcq = false;
                    }
                    Utils.CallDelegateThreadSafeAsync(TaskCompleted);
                    RefreshDeviceListReq = true;
                }
                else
                if (Status == TStatus.UpdateNext)
                    UpdateNext();
                else
                if (Status == TStatus.UpdatingMyK)
                {
                    progressBar1.Value = (int)Math.Round(progressBar1.Maximum * myk.ProgressPercent);
                    lblStatus.Text = myk.ProgressDescr;
                }
                else
                if (Status == TStatus.UpdatingDevice && CurrReq != null)
                {
                    // CurrReq.Status is a percentage up to 100. Any value above 100 means the
                    // transfer has ended, and only 127 counts as success. Before moving on, the
                    // completion flag of the program object that was written is set to 1.
                    int Perc = CurrReq.Status;
                    if (Perc > 100)
                    {
                        Thread.Sleep(100);
                        if (CurrReq.VarAddress == 0x1F5001)
                            CANopenMng.WriteVar(CurrReq.DestNode, 0x1F5101, 1);//Signal upload completd
                        else
                            if (CurrReq.VarAddress == 0x1F5002)
                                CANopenMng.WriteVar(CurrReq.DestNode, 0x1F5102, 1);//Signal upload completd
                        CANopenMng.RemoveRequest(CurrReq);
                        CurrReq = null;
                        if (Perc != 127)
                        {
                            SetStatus(TStatus.Error);
                            return;
                        }
                        else
                        {
                            SetStatus(TStatus.UpdateNext);
                            UpdateNext();
                        }
                    }
                    else
                    {
                        lblStatus.Text = "Updating device " + CurrReq.DestNode.ToString();
                        // A request status of 40 becomes 0.4 of 10000, a bar value of 4000.
                        progressBar1.Value = (int)Math.Round(progressBar1.Maximum * ((float)Perc / 100d));
                    }
                }
                else
                if (Status == TStatus.CheckForWebUpdates)
                {
                    lblStatus.Text = "Checking web for updates...";
                    progressBar1.Value = 0;
                }
                else
                    if (Status == TStatus.DownloadingBiosPackage)
                {
                    lblStatus.Text = DownloadBiosForm.ProgressDescr;
                    progressBar1.Value = (int)Math.Round(progressBar1.Maximum * DownloadBiosForm.ProgressPercent);
                }

            // The progress bar and label show only while busy; the beta checkbox shows only when
            // idle and enabled.
            progressBar1.Visible = Status != TStatus.Idle;
            lblStatus.Visible = progressBar1.Visible;
            chkUseBetaBios.Visible = !progressBar1.Visible && EnableBetaBios;
        }

        private void btnRefresh_Click(object sender, EventArgs e)
        {
            RefreshDeviceListReq = true;
        }

        /// <summary>
        /// Checks only the controller and, if it is older than the latest known bios and a bios
        /// file exists, asks whether to open the form as a modal dialog. It does nothing unless the
        /// shared form is idle.
        /// </summary>
        private static void CheckForUpdatedMyKBios(MyKClass MyKDriver, TMCXDevicesInfo DevInfo)
        {
            if (frm == null || frm.IsDisposed)
                frm = new TUpdateBiosForm();
            if (frm.Status != TStatus.Idle)
                return;
            frm.SetStatus(TStatus.CheckForUpdatedMyKBios);
            frm.myk = MyKDriver;
            frm.DeviceInfo = DevInfo;
            frm.CheckForUpdatedMyKBios2();
        }

        private void CheckForUpdatedMyKBios2()
        {
            int BiosID = myk.MyKBiosID;
            // A version of 0 is treated as unknown, so no update is offered.
            if (myk.MyKVersion != 0)
            {
                TMCXDevicesInfo.TDeviceInfo DevInfo = DeviceInfo.GetDeviceInfoByBiosID(BiosID);
                if (DevInfo == null)
                    return;
                string FilePath = DeviceInfo.BiosFilePath + DevInfo.BiosFileName;
                if (!File.Exists(FilePath))
                    return;
                if (myk.MyKVersion < DevInfo.LatestBiosVer)
                {
                    DialogResult res = MessageBox.Show("MMIMYK bios need to be updated. Proceed?", Application.ProductName, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
                    if (res == DialogResult.Yes)
                    {
                        ShowDialog();
                        return;
                    }
                }
            }
            SetStatus(TStatus.Idle);
        }
        
        /// <summary>
        /// Reloads the saved config before each check. When mmimyk.cfg is missing from the bios
        /// folder, the released version on record is reset to 0, so any released package counts as
        /// new. The beta checkbox selects which program name is looked up. If CheckNewVersion
        /// returns false, the state goes back to Idle right away.
        /// </summary>
        public void CheckForNewVersionOnWeb(bool ForceCheck = false)
        {
            SetStatus(TStatus.CheckForWebUpdates);
            CheckNewBios = new TNewWebVersionHelper();

            ConfigFile = TProgramInfo.GetUserDataPath() + "\\" + "TUpdateBiosFeature.cfg";
            Config = Utils.LoadXMLParams<TUpdateBiosFeatureConfig>(ConfigFile, new TUpdateBiosFeatureConfig());            
            if (!File.Exists(DeviceInfo.BiosFilePath + "mmimyk.cfg"))
                Config.LastDownloadedBios = 0;

            Force = ForceCheck;
            CheckNewBios.Config = Config.WebVerConfig;
            CheckNewBios.LatestVersionUrl = "https://updates.example/webver";
            CheckNewBios.ProgramName = "ReleasedBios";
            if (chkUseBetaBios.Checked)
                CheckNewBios.ProgramName = "BetaBios";
            if (!CheckNewBios.CheckNewVersion(ForceCheck, VersionInformationAvailable_Bios))
                SetStatus(TStatus.Idle);
        }       

        /// <summary>
        /// The NotifyNewVer passed in is replaced by comparing the web version with the saved one.
        /// In beta mode, a zero web version that is not newer is replaced by the server file's time
        /// as yyMMddHHmm, so newer uploads still compare higher. A forced check also reports when
        /// nothing is new.
        /// </summary>
        private void VersionInformationAvailable_Bios(bool NotifyNewVer, TWebVersionChecker VersionInfo)
        {
            DateTime Dt;
            long i;

            if (VersionInfo != null)
            {
                if (chkUseBetaBios.Checked)
                {
                    Dt = TWebVersionChecker.GetServerFileDate(VersionInfo.DownloadUrl);
                    i = ((Dt.Year % 100) * 10000L + Dt.Month * 100 + Dt.Day) * 10000 + Dt.Hour * 100 + Dt.Minute;
                    NotifyNewVer = Config.LastDownloadedBetaBios < VersionInfo.Version;
                    if (!NotifyNewVer && (VersionInfo.Version == 0))
                    {
                        VersionInfo.Version = i;
                        NotifyNewVer = Config.LastDownloadedBetaBios < VersionInfo.Version;
                    }
                }
                else
                    NotifyNewVer = Config.LastDownloadedBios < VersionInfo.Version;
            }
            else
                NotifyNewVer = false;

            if (!NotifyNewVer)
            {
                if (Force)
                    MessageBox.Show("No new bios available.", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Information);
                SetStatus(TStatus.Idle);
                return;
            }
            DialogResult res = MessageBox.Show("There is a new version of bios available! Do you want to get it?", Application.ProductName, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (res == DialogResult.Yes)
            {
                DownloadBiosForm = new TDownloadUpdForm();
                DownloadBiosForm.DownloadCompleted += frm_DownloadCompleted;
                // Unzips into the current bios folder, released or beta. DownloadCompleted later
                // records the version.
                DownloadBiosForm.GetFileFromWebAndUnzipAsync(VersionInfo.DownloadUrl, null, DeviceInfo.BiosFilePath + ".", BiosPwd);
                SetStatus(TStatus.DownloadingBiosPackage);
                if (!this.Visible)
                    base.Show();
            }
            else
                SetStatus(TStatus.Idle);
        }

        /// <summary>
        /// The parameter hides the static frm field. On success, the web version is saved in the
        /// slot matching the beta checkbox, with the released one cast to int. The devices ini is
        /// then reloaded so the new latest versions show up on the next refresh.
        /// </summary>
        void frm_DownloadCompleted(TDownloadUpdForm frm)
        {
            if (frm.Success)
            {
                TWebVersionChecker VersionInfo = CheckNewBios.GetWebVersion();
                if (VersionInfo != null)
                {
                    if (chkUseBetaBios.Checked)
                        Config.LastDownloadedBetaBios = VersionInfo.Version;
                    else
                        Config.LastDownloadedBios = (int)VersionInfo.Version;
    
                    Utils.SaveXMLParams(ConfigFile, Config);
                    DeviceInfo.LoadDevicesIni(DeviceInfo.DevicesIniFile);
                    Utils.CallDelegateThreadSafeAsync(TaskCompleted);
                    RefreshDeviceListReq = true;
                }                
            }
            else
                MessageBox.Show("Error downloading bios file", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
            SetStatus(TStatus.Idle);
        }

        private void btnCheckUpd_Click(object sender, EventArgs e)
        {
            if (Status == TStatus.Idle)
                CheckForNewVersionOnWeb(true);
        }

        /// <summary>
        /// The beta folder is a sibling "bios_beta" folder reached through "..\\" from
        /// BiosFilePath. When BiosFilePath is empty, the path is left as it is, but the ini is
        /// still reloaded and the list refreshed.
        /// </summary>
        private void chkUseBetaBios_CheckedChanged(object sender, EventArgs e)
        {
            if (chkUseBetaBios.Checked)
            {
                if (!String.IsNullOrEmpty(BiosFilePath))
                    DeviceInfo.BiosFilePath = BiosFilePath + "..\\bios_beta\\";
            }
            else
            {
                if (!String.IsNullOrEmpty(BiosFilePath))
                    DeviceInfo.BiosFilePath = BiosFilePath;
            }
            DeviceInfo.LoadDevicesIni(DeviceInfo.DevicesIniFile);
            RefreshDeviceListReq = true;
        }

        private void mnuUnselectAll_Click(object sender, EventArgs e)
        {
            foreach (ListViewItem l in lstNetwork.Items)
                l.Checked = false;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls. The progress bar maximum of 10000 sets the scale of every progress
        /// formula. The list columns are check, node ID, model, bios version and new version,
        /// matching the order in which AddDevice and UpdateDevice add sub items.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(TUpdateBiosForm));
            this.lblStatus = new Label();
            this.progressBar1 = new ProgressBar();
            this.btnUpdateBios = new Button();
            this.btnCancel = new Button();
            this.tmrRefresh = new System.Windows.Forms.Timer(this.components);
            this.lstNetwork = new ListView();
            this.colSel = new ColumnHeader();
            this.colNodeID = new ColumnHeader();
            this.colModel = new ColumnHeader();
            this.colBiosVer = new ColumnHeader();
            this.colNewVer = new ColumnHeader();
            this.btnRefresh = new Button();
            this.btnCheckUpd = new Button();
            this.chkUseBetaBios = new CheckBox();
            this.mnuUpdateBios = new ContextMenuStrip(this.components);
            this.mnuUnselectAll = new ToolStripMenuItem();
            this.mnuUpdateBios.SuspendLayout();
            this.SuspendLayout();
            // 
            // lblStatus
            // 
            this.lblStatus.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.lblStatus.Location = new Point(12, 171);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new Size(366, 13);
            this.lblStatus.TabIndex = 12;
            this.lblStatus.Text = ".";
            this.lblStatus.Visible = false;
            // 
            // progressBar1
            // 
            this.progressBar1.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.progressBar1.Location = new Point(12, 187);
            this.progressBar1.Maximum = 10000;
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(366, 17);
            this.progressBar1.TabIndex = 11;
            this.progressBar1.Visible = false;
            // 
            // btnUpdateBios
            // 
            this.btnUpdateBios.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnUpdateBios.Location = new Point(12, 210);
            this.btnUpdateBios.Name = "btnUpdateBios";
            this.btnUpdateBios.Size = new Size(106, 34);
            this.btnUpdateBios.TabIndex = 13;
            this.btnUpdateBios.Text = "Update bios";
            this.btnUpdateBios.UseVisualStyleBackColor = true;
            this.btnUpdateBios.Click += new EventHandler(this.btnUpdateBios_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnCancel.DialogResult = DialogResult.Cancel;
            this.btnCancel.Location = new Point(272, 210);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new Size(106, 34);
            this.btnCancel.TabIndex = 14;
            this.btnCancel.Text = "Cancel";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
            // 
            // tmrRefresh
            // 
            this.tmrRefresh.Tick += new EventHandler(this.tmrRefresh_Tick);
            // 
            // lstNetwork
            // 
            this.lstNetwork.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.lstNetwork.CheckBoxes = true;
            this.lstNetwork.Columns.AddRange(new ColumnHeader[] {
            this.colSel,
            this.colNodeID,
            this.colModel,
            this.colBiosVer,
            this.colNewVer});
            this.lstNetwork.ContextMenuStrip = this.mnuUpdateBios;
            this.lstNetwork.Font = new Font("Tahoma", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lstNetwork.FullRowSelect = true;
            this.lstNetwork.Location = new Point(12, 9);
            this.lstNetwork.MultiSelect = false;
            this.lstNetwork.Name = "lstNetwork";
            this.lstNetwork.Size = new Size(366, 159);
            this.lstNetwork.TabIndex = 15;
            this.lstNetwork.UseCompatibleStateImageBehavior = false;
            this.lstNetwork.View = View.Details;
            // 
            // colSel
            // 
            this.colSel.Text = "U";
            this.colSel.Width = 20;
            // 
            // colNodeID
            // 
            this.colNodeID.Text = "NodeID";
            this.colNodeID.TextAlign = HorizontalAlignment.Right;
            // 
            // colModel
            // 
            this.colModel.Text = "Model";
            this.colModel.Width = 100;
            // 
            // colBiosVer
            // 
            this.colBiosVer.Text = "BiosVer";
            this.colBiosVer.TextAlign = HorizontalAlignment.Right;
            // 
            // colNewVer
            // 
            this.colNewVer.Text = "NewVer";
            this.colNewVer.TextAlign = HorizontalAlignment.Right;
            // 
            // btnRefresh
            // 
            this.btnRefresh.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnRefresh.Location = new Point(252, 224);
            this.btnRefresh.Name = "btnRefresh";
            this.btnRefresh.Size = new Size(14, 20);
            this.btnRefresh.TabIndex = 16;
            this.btnRefresh.Text = "R";
            this.btnRefresh.UseVisualStyleBackColor = true;
            this.btnRefresh.Visible = false;
            this.btnRefresh.Click += new EventHandler(this.btnRefresh_Click);
            // 
            // btnCheckUpd
            // 
            this.btnCheckUpd.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            this.btnCheckUpd.Location = new Point(143, 210);
            this.btnCheckUpd.Name = "btnCheckUpd";
            this.btnCheckUpd.Size = new Size(103, 34);
            this.btnCheckUpd.TabIndex = 17;
            this.btnCheckUpd.Text = "Check web for updates";
            this.btnCheckUpd.UseVisualStyleBackColor = true;
            this.btnCheckUpd.Click += new EventHandler(this.btnCheckUpd_Click);
            // 
            // chkUseBetaBios
            // 
            this.chkUseBetaBios.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.chkUseBetaBios.AutoSize = true;
            this.chkUseBetaBios.Location = new Point(287, 187);
            this.chkUseBetaBios.Name = "chkUseBetaBios";
            this.chkUseBetaBios.Size = new Size(91, 17);
            this.chkUseBetaBios.TabIndex = 18;
            this.chkUseBetaBios.Text = "Use beta bios";
            this.chkUseBetaBios.UseVisualStyleBackColor = true;
            this.chkUseBetaBios.Visible = false;
            this.chkUseBetaBios.CheckedChanged += new EventHandler(this.chkUseBetaBios_CheckedChanged);
            // 
            // mnuUpdateBios
            // 
            this.mnuUpdateBios.Items.AddRange(new ToolStripItem[] {
            this.mnuUnselectAll});
            this.mnuUpdateBios.Name = "mnuUpdateBios";
            this.mnuUpdateBios.Size = new Size(135, 26);
            // 
            // mnuUnselectAll
            // 
            this.mnuUnselectAll.Name = "mnuUnselectAll";
            this.mnuUnselectAll.Size = new Size(134, 22);
            this.mnuUnselectAll.Text = "Unselect all";
            this.mnuUnselectAll.Click += new EventHandler(this.mnuUnselectAll_Click);
            // 
            // TUpdateBiosForm
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(390, 256);
            this.Controls.Add(this.chkUseBetaBios);
            this.Controls.Add(this.btnCheckUpd);
            this.Controls.Add(this.btnRefresh);
            this.Controls.Add(this.lstNetwork);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnUpdateBios);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.progressBar1);
            this.Icon = ((Icon)(resources.GetObject("$this.Icon")));
            this.Name = "TUpdateBiosForm";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Update bios";
            this.FormClosing += new FormClosingEventHandler(this.TUpdateMyKBiosForm_FormClosing);
            this.mnuUpdateBios.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
