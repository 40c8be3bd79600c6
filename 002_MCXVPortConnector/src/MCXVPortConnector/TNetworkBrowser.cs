/*
 * Shows a single tool window that polls node addresses 1 to 127 through the shared CANopen
 * manager. It adds one row per live node, filled with identity values read from the device, and
 * drops rows for nodes that stop answering. A UI timer drives both node discovery and the progress
 * of the one pending file transfer, which is held in CurrReq. Menu and drag-and-drop handlers
 * start transfers through LoadFile or a direct domain write, and they refuse while CurrReq is set.
 * Refresh actions only clear the list and leave the timer to rebuild it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using MyKLibrary;
using static MyKLibrary.TCANopenMng;
using System.Drawing;
using System.IO;
using System.Threading;

namespace MCXVPortConnector
{
    /// <summary>
    /// Constructed only through the static Show, so at most one live window exists at a time.
    /// </summary>
    public class TNetworkBrowser : Form
    {
        /// <summary>
        /// The single shared instance; Show replaces it once the user has closed the window and it
        /// is disposed.
        /// </summary>
        static TNetworkBrowser frm;
        /// <summary>
        /// Copied from Program in the Load handler, together with CANopenMng, before the timer is
        /// enabled there.
        /// </summary>
        TMCXDevicesInfo DeviceInfo;
        TCANopenMng CANopenMng;
        /// <summary>
        /// The row currently highlighted under a drag; UnselectItem restores it and clears this
        /// field.
        /// </summary>
        ListViewItem PrevSelected;
        /// <summary>
        /// The one file transfer in progress. While it is non-null, new transfers and file drags
        /// are refused. The timer clears it once its status passes 100.
        /// </summary>
        TCANrequest CurrReq;

        /// <summary>
        /// Timer intervals in milliseconds. The short one follows a tick that added a node, so
        /// further nodes are found quickly; the long one is used otherwise.
        /// </summary>
        int QuickLoop = 500;
        int LongLoop = 2000;

        /// <summary>
        /// Designer texts of the start/stop items, saved in Load. Each menu opening adds a node
        /// suffix to these base texts, so the suffix replaces the previous one instead of piling
        /// up.
        /// </summary>
        string MenuStartAppText;
        string MenuStopAppText;

        #region Network browser form methods

        private TNetworkBrowser()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Reuses the single window and creates a new one only if none exists or the previous one
        /// was closed. The icon is set only on creation.
        /// </summary>
        public static void Show(Icon ico)
        {
            if (frm == null || frm.IsDisposed)
            {
                frm = new TNetworkBrowser();
                frm.Icon = ico;
            }
            frm.Show();
            // Re-enabled on every call, so a window shown again always resumes polling.
            frm.tmrRefresh.Enabled = true;
        }

        /// <summary>
        /// Lets other code clear the list while the window is open; does nothing otherwise.
        /// </summary>
        public static void RefreshDeviceList()
        {
            if (frm == null || frm.IsDisposed) return;
            frm.RefreshDeviceList_internal();
        }

        private void TNetworkBrowser_Load(object sender, EventArgs e)
        {
            DeviceInfo = Program.DeviceInfo;
            CANopenMng =  Program.CANopenMng;

            lstNetwork.AllowDrop = true;
            // Builds the change-node-ID submenu with items for addresses 1 to 127. The Opening
            // handler relies on item index i holding node i+1, and the click handler reads the
            // address from Tag.
            for (int i = 1; i < 128; i++)
            {
                ToolStripMenuItem mnu = (ToolStripMenuItem)mnuChangeNodeID.DropDownItems.Add(i.ToString());
                mnu.Tag = i;
                mnu.Click += new EventHandler(mnuChangeNodeID_Click);
            }

            // A zero width hides the first column.
            colSel.Width = 0;
            // Applies the view that matches the designer's initial check state, which is details.
            mnuDetails_Click(null, e);
            MenuStartAppText = mnuStartApp.Text;
            MenuStopAppText = mnuStopApp.Text;
            tmrRefresh.Enabled = true;
        }
        #endregion

        #region tmrRefresh Methods

        /// <summary>
        /// CheckOnClick flips the check before this runs, so the new state picks details or
        /// large-icon view.
        /// </summary>
        private void mnuDetails_Click(object sender, EventArgs e)
        {
            if (mnuDetails.Checked)
            {
                lstNetwork.View = View.Details;
            }
            else
            {
                lstNetwork.View = View.LargeIcon;
            }
        }

        private void tmrRefresh_Tick(object sender, EventArgs e)
        {
            // Stopped while working and restarted at the end. The next interval then counts from
            // the end of this pass, and any interval change takes effect.
            tmrRefresh.Enabled = false;
            tmrRefresh.Interval = LongLoop;
            for (int i = 1; i < 128; i++)
            {
                // Rows are keyed by the node number as a string in Name, which is what Find and
                // RemoveByKey look up.
                if(CANopenMng.IsAlive(i))
                {
                    ListViewItem lst;
                    ListViewItem[] items = lstNetwork.Items.Find(i.ToString(),false);
                    if (items.Length == 0)
                    {
                        lst = new ListViewItem();
                        lst.Name = i.ToString();
                        // Per-subitem styles are needed for the red firmware color. Drag
                        // highlighting switches this off temporarily.
                        lst.UseItemStyleForSubItems = false;
                        // Pads the row so every column index is a valid subitem before values are
                        // written by index.
                        while(lst.SubItems.Count < lstNetwork.Columns.Count)
                        {
                            lst.SubItems.Add("");
                        }
                        lst.SubItems[colNodeID.Index].Tag = i;
                        lst.SubItems[colNodeID.Index].Text = i.ToString();
                        TMCXDevicesInfo.TDeviceInfo di = null;
                        // GetMoreInfo fills only the column whose index matches x, so each pass
                        // reads at most one value. BiosID sits at index 3 and BiosVer at 4, so di
                        // is known before the version is compared.
                        for (int x = 0; x < lstNetwork.Columns.Count; x++)
                        {
                            if(GetMoreInfo((byte)i,lst.SubItems[x],x))
                            {
                                if (x == colBiosID.Index)
                                {
                                    // Tag holds the raw id stored by GetMoreInfo. An unknown id
                                    // leaves Model blank and the row Tag null, which later stops
                                    // bios update and .bin drops for that row.
                                    di = DeviceInfo.GetDeviceInfoByBiosID((int)lst.SubItems[colBiosID.Index].Tag);
                                    if (di != null)
                                    {
                                        lst.SubItems[colModel.Index].Text = di.FriendlyDescription;
                                    }
                                    lst.Text = i.ToString() + " " + lst.SubItems[colModel.Index].Text;
                                    lst.Tag = di;
                                }
                                else if (x == colBiosVer.Index)
                                {
                                    lst.SubItems[x].ForeColor = Color.Empty;
                                    if (di != null)
                                    {
                                        int BiosVer = (int)lst.SubItems[colBiosVer.Index].Tag;
                                        // Firmware older than the catalog's latest version is
                                        // shown in red, for example BiosVer 132 against a
                                        // LatestBiosVer of 140.
                                        if (BiosVer < di.LatestBiosVer)
                                        {
                                            lst.SubItems[x].ForeColor = Color.Red;
                                        }
                                    }
                                }
                            }
                        }
                        // Only one new node is added per tick. The short interval brings the next
                        // tick sooner, and the break leaves higher addresses for later passes.
                        lstNetwork.Items.Add(lst);
                        tmrRefresh.Interval = QuickLoop;
                        break;
                    }
                    lst = items[0];
                }
                else
                {
                    // A dead node loses its row; removing a key that is not present does nothing.
                    lstNetwork.Items.RemoveByKey(i.ToString());
                }
            }
            // The progress bar is visible only while a transfer is pending.
            if (CurrReq != null)
            {
                progressBar1.Visible = true;
                RefreshPendingRequest();
            }
            else
            {
                progressBar1.Visible = false;
            }
            tmrRefresh.Enabled = true;
        }

        /// <summary>
        /// Polls the pending request. A status up to 100 drives the progress bar; anything above
        /// ends the request.
        /// </summary>
        private void RefreshPendingRequest()
        {
            if (CurrReq != null)
            {
                int prog = CurrReq.Status;
                if (prog > 100)
                {
                    // Pauses the UI thread briefly before the follow-up write.
                    Thread.Sleep(100);
                    // Writes 1 to the address paired with the transfer target, the counterpart of
                    // the 0 written before the transfer started. The 0x1F0402 path also clears the
                    // list so the node's row is read again.
                    if (CurrReq.VarAddress == 0x1F0401)
                    {
                        CANopenMng.WriteVar(CurrReq.DestNode, 0x1F0501, 1);
                    }
                    else if (CurrReq.VarAddress == 0x1F0402)
                    {
                        CANopenMng.WriteVar(CurrReq.DestNode, 0x1F0502, 1);
                        RefreshDeviceList_internal();
                    }
                    // Releasing the request and clearing CurrReq allows new transfers again.
                    CANopenMng.RemoveRequest(CurrReq);
                    CurrReq = null;
                }
                else
                {
                    progressBar1.Value = prog;
                }
            }
        }

        /// <summary>
        /// Reads the one value that belongs to column i from node NodeID into x, with the raw
        /// number in Tag and the display text in Text. Returns false for columns it does not
        /// handle, for dead nodes, and for reads that return nonzero.
        /// </summary>
        private bool GetMoreInfo(byte NodeID,ListViewItem.ListViewSubItem x,int i)
        {
            int val = 0;
            if(!CANopenMng.IsAlive(NodeID)) return false;
            // A value of -1 is treated as unset. The cast shows a negative serial as unsigned, so
            // -2 displays as 4294967294.
            if (i == colSN.Index && CANopenMng.ReadVar(NodeID, 0x102084, ref val) == 0 && val != -1)
            {
                x.Tag = val;
                x.Text = ((uint)val).ToString();
                return true;
            }
            if (i == colPN.Index && CANopenMng.ReadVar(NodeID, 0x102082, ref val) == 0 && val != -1)
            {
                x.Tag = val;
                // Keeps the first four digits after left-padding with zeros, so 123 gives 080G0123
                // and 12345 gives 080G1234. The value 8192 is replaced with a fixed text.
                x.Text = "080G" + val.ToString().PadLeft(4,'0').Substring(0,4);
                if (val == 8192)
                {
                    x.Text = "084B8042";
                }
                return true;
            }
            if (i == colBiosVer.Index && CANopenMng.ReadVar(NodeID, 0x100600, ref val) == 0)
            {
                // Takes the low nibble of bytes 0, 2 and 3 as hundreds, tens and units. For
                // example, 0x02030001 gives 132, shown as 1.32.
                int fw = (val & 0x0F) * 100;
                fw += ((val >> 16) & 0x0f) * 10;
                fw += ((val >> 24) & 0x0f);
                x.Tag = fw;
                x.Text = (fw / 100).ToString() + "." + (fw % 100).ToString().PadLeft(2,'0');
                return true;
            }
            if (i == colBiosID.Index && CANopenMng.ReadVar(NodeID, 0x5D0001, ref val) == 0)
            {
                x.Tag = val;
                x.Text = val.ToString();
                return true;
            }
            // AppID is read with a different call from the other columns.
            if (i == colAppID.Index && CANopenMng.ReadMBVar(NodeID, 0x1389, ref val) == 0)
            {
                x.Tag = val;
                x.Text = val.ToString();
                return true;
            }
            return false;
        }

        #endregion

        #region File select & load app methods

        /// <summary>
        /// Starts one asynchronous transfer to DestNode and returns true once it is queued.
        /// Completion is handled by the timer through CurrReq.
        /// </summary>
        private bool LoadFile(int DestNode, string file, bool isApp)
        {
            if (CurrReq != null)
            {
                MessageBox.Show("Another file transfer is in progress... wait!");
                return false;
            }
            if (File.Exists(file))
            {
                byte[] data;
                data = File.ReadAllBytes(file);
                if (!isApp && !TMCXDevicesInfo.IsValidCALTATRABiosFile(file)) { MessageBox.Show("Invalid file!"); return false; }
                // A non-application .bin file goes to 0x1F0401, after 0 is written to 0x1F0501 and
                // a short pause.
                if (!isApp && file.ToLower().EndsWith(".bin"))
                {
                    CANopenMng.WriteVar(DestNode, 0x1F0501, 0);
                    Thread.Sleep(100);
                    CurrReq = CANopenMng.WriteDomainAsync(DestNode, 0x1F0401, data);
                    return true;
                }
                // Any other non-application file goes to 0x1F0402. An application file goes there
                // only if it is longer than 10 bytes and its first byte is 0x21 or 0x50; other
                // application files fall through to the error.
                if (!isApp || (data.Length > 10 && (data[0] == 0x21 || data[0] == 0x50)))
                {
                    CANopenMng.WriteVar(DestNode, 0x1F0502, 0);
                    Thread.Sleep(100);
                    CurrReq = CANopenMng.WriteDomainAsync(DestNode, 0x1F0402, data);
                    return true;
                }
            }
            // Also reached when the file does not exist.
            MessageBox.Show("Invalid file!");
            return false;
        }
        #endregion

        #region Network browser item select methods

        /// <summary>
        /// Returns the node of the single selected row, read from the NodeID subitem's Tag, or -1
        /// when nothing is selected.
        /// </summary>
        private int GetSelectedNodeID()
        {
            if (lstNetwork.SelectedItems.Count == 1)
            {
                ListViewItem x = lstNetwork.SelectedItems[0];
                int NodeID = (int)x.SubItems[colNodeID.Index].Tag;
                return NodeID;
            }
            return -1;
        }
        #endregion

        #region Context menu methods

        /// <summary>
        /// Flashes the catalog bios file for the selected node's model through the manager
        /// directly. It does not go through LoadFile's file checks.
        /// </summary>
        private void mnuUpdateBios_Click(object sender, EventArgs e)
        {
            if (CurrReq != null)
            {
                MessageBox.Show("Another file transfer is in progress... wait!");
                return;
            }
            if (lstNetwork.SelectedItems.Count != 1) return;
            ListViewItem x = lstNetwork.SelectedItems[0];
            int NodeID = (int)x.SubItems[colNodeID.Index].Tag;
            TMCXDevicesInfo.TDeviceInfo di = (TMCXDevicesInfo.TDeviceInfo)x.Tag;
            // A row with an unknown bios id has no catalog entry and is skipped without a message.
            if (di == null) return;
            // Plain concatenation, so BiosFilePath must end with a path separator.
            string biosPath = DeviceInfo.BiosFilePath + di.BiosFileName;
            if (!File.Exists(biosPath))
            {
                MessageBox.Show("Bios file not found (" + Path.GetFullPath(biosPath) + ")!");
                return;
            }
            byte[] data = File.ReadAllBytes(biosPath);
            CANopenMng.WriteVar(NodeID, 0x1F0501, 0);
            Thread.Sleep(100);
            CurrReq = CANopenMng.WriteDomainAsync(NodeID, 0x1F0401, data);
        }

        private void mnuSetNetSpeedSubitem_Click(object sender, EventArgs e)
        {
            // The item Tags hold kbps strings, which are multiplied to bit/s before conversion;
            // for example, "250" becomes 250000.
            ToolStripDropDownItem x = (ToolStripDropDownItem)sender;
            int speed = 50;
            int.TryParse((string)x.Tag, out speed);
            speed = MyKClass_base.CanSpeed2SpeedCode(speed * 1000);
            // The wait cursor covers the call. Afterwards the list is cleared so the timer
            // rebuilds it.
            this.Cursor = Cursors.WaitCursor;
            Program.MainForm.SetNetworkSpeed(speed);
            this.Cursor = Cursors.Default;
            RefreshDeviceList_internal();
        }

        /// <summary>
        /// Remembers the last folder in the shared config. A .pk file loads as an application;
        /// anything else, such as the dialog's .bin option, is sent as bios.
        /// </summary>
        private void mnuLoadApp_Click(object sender, EventArgs e)
        {
            int NodeID = GetSelectedNodeID();
            if(NodeID < 1) return;
            if (!string.IsNullOrEmpty(frmMain.Config.LoadAppLastDir))
            {
                dlgOpenFilePk.InitialDirectory = frmMain.Config.LoadAppLastDir;
            }
            dlgOpenFilePk.FileName = "";
            DialogResult dr = dlgOpenFilePk.ShowDialog();
            if (dr == DialogResult.OK)
            {
                frmMain.Config.LoadAppLastDir = Path.GetDirectoryName(dlgOpenFilePk.FileName);
                if (dlgOpenFilePk.FileName.ToLower().EndsWith(".pk"))
                {
                    LoadFile(NodeID, dlgOpenFilePk.FileName, true);

                }
                else
                {
                    LoadFile(NodeID, dlgOpenFilePk.FileName, false);
                }
            }
        }

        private void mnuNetworkBrowser_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            //check network speed
            int CurrSpeed = MyKClass_base.CanSpeedCode2Speed((byte)Program.caltatra.MyK_CurrSpeed) / 1000;
            // Converts the current speed code to kbps and checks the item whose Tag matches; for
            // example, 250000 bit/s gives "250".
            foreach (ToolStripMenuItem x in mnuSetNetSpeed.DropDownItems)
            {
                if ((string)x.Tag == CurrSpeed.ToString())
                {
                    x.Checked = true;
                }
                else
                {
                    x.Checked = false;
                }
            }
            int NodeID = GetSelectedNodeID();
            ToolStripMenuItem y;
            // Per-node actions need a selection. Without one they are hidden or disabled, and
            // start/stop act on all nodes.
            if (NodeID >= 1)
            {
                mnuChangeNodeID.Visible = true;
                mnuUpdateBios.Enabled = true;
                mnuLoadApp.Enabled = true;
                // Item i stands for node i+1. The current address is checked, and addresses
                // already in use are disabled.
                for (int i = 0; i < mnuChangeNodeID.DropDownItems.Count; i++)
                {
                    y = (ToolStripMenuItem)mnuChangeNodeID.DropDownItems[i];
                    y.Checked = ((i + 1) == NodeID);
                    y.Enabled = !CANopenMng.IsAlive(i + 1);
                }
                mnuStartApp.Text = MenuStartAppText + " (node " + NodeID + ")";
                mnuStopApp.Text = MenuStopAppText + " (node " + NodeID + ")";
            }
            else
            {
                mnuChangeNodeID.Visible = false;
                mnuUpdateBios.Enabled = false;
                mnuLoadApp.Enabled = false;
                mnuStartApp.Text = MenuStartAppText + " (all)";
                mnuStopApp.Text = MenuStopAppText + " (all)";
            }
            // The special options stay hidden unless Program enables them.
            mnuSpecialOptions.Available = Program.EnableSpecialOptions;
        }

        private void mnuResetHeartbeat_Click(object sender, EventArgs e)
        {
            Program.MainForm.ResetNetworkHeartbeat();
        }
        
        private void mnuResetNetSpeed_Click(object sender, EventArgs e)
        {
            this.Cursor = Cursors.WaitCursor;
            Program.MainForm.ResetNetworkSpeed();
            this.Cursor = Cursors.Default;
        }

        /// <summary>
        /// Tag holds the new address set in Load. The list is cleared afterwards, whatever the
        /// result, so rows are rebuilt under the current addresses.
        /// </summary>
        private void mnuChangeNodeID_Click(object sender, EventArgs e)
        {
            int NodeID = GetSelectedNodeID();
            if (NodeID < 1) return;
            if (sender is ToolStripMenuItem)
            {
                ToolStripMenuItem mnu = (ToolStripMenuItem)sender;
                int NewNodeID = (int)mnu.Tag;
                if(Program.caltatra.ChangeRemoteNodeID(NodeID,NewNodeID))
                {
                    MessageBox.Show("Done!");
                }
                else
                {
                    MessageBox.Show("Error!");
                }
                RefreshDeviceList_internal();
            }
        }

        private void mnuRefresh_Click(object sender, EventArgs e)
        {
            RefreshDeviceList_internal();
        }

        /// <summary>
        /// Only clears the rows; tmrRefresh re-adds live nodes one per tick.
        /// </summary>
        private void RefreshDeviceList_internal()
        {
            lstNetwork.Items.Clear();
        }

        /// <summary>
        /// With no selection, node 0 is sent, matching the "(all)" label. Start writes 1 and stop
        /// writes 0 to 0x1F0502.
        /// </summary>
        private void mnuStartApp_Click(object sender, EventArgs e)
        {
            int NodeID = GetSelectedNodeID();
            if (NodeID < 1) NodeID = 0;
            CANopenMng.WriteVarMPDO((byte)NodeID,0x1F0502,1);
        }

        private void mnuStopApp_Click(object sender, EventArgs e)
        {
            int NodeID = GetSelectedNodeID();
            if (NodeID < 1) NodeID = 0;
            CANopenMng.WriteVarMPDO((byte)NodeID, 0x1F0502, 0);
        }

        /// <summary>
        /// Opens the PN/SN form only when a node is selected.
        /// </summary>
        private void mnuSetPNSN_Click(object sender, EventArgs e)
        {
            int NodeID = GetSelectedNodeID();
            if (NodeID >= 1)
            {
                TSetPNandSN_Form.ShowForm(NodeID);
            }
        }
        #endregion

        #region Drag & Drop Methods

        /// <summary>
        /// Accepts file drops only while no transfer is pending.
        /// </summary>
        private void lstNetwork_DragEnter(object sender, DragEventArgs e)
        {
            if (e.Data.GetDataPresent(DataFormats.FileDrop) && CurrReq == null)
            {
                e.Effect = DragDropEffects.Copy;
            }
            else
            {
                e.Effect = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Highlights the row under the cursor after clearing the previous one. Whole-row style is
        /// switched on so the back color covers every column.
        /// </summary>
        private void lstNetwork_DragOver(object sender, DragEventArgs e)
        {
            Point pp = lstNetwork.PointToClient(new Point(e.X, e.Y));
            ListViewItem li = lstNetwork.GetItemAt(pp.X, pp.Y);
            if (PrevSelected != null && (PrevSelected != li))
            {
                UnselectItem();
            }
            if(li != null && (PrevSelected != li))
            {
                li.UseItemStyleForSubItems = true;
                li.BackColor = Color.LimeGreen;
                PrevSelected = li;
            }
        }

        /// <summary>
        /// Handles only single-file drops onto a row. A .pk file loads as an application, and a
        /// .bin file loads as bios after a name check against the model's catalog file name. Other
        /// files are ignored.
        /// </summary>
        private void lstNetwork_DragDrop(object sender, DragEventArgs e)
        {
            Point pp = lstNetwork.PointToClient(new Point(e.X, e.Y));
            ListViewItem li = lstNetwork.GetItemAt(pp.X, pp.Y);
            object o = e.Data.GetData(DataFormats.FileDrop);
            if (li != null && o is string[])
            {
                string[] s = (string[])o;
                if (s.Length == 1)
                {

                    int DestNode = (int)li.SubItems[colNodeID.Index].Tag;
                    // Lowercased so the extension tests ignore case; LoadFile receives the lowered
                    // path.
                    s[0] = s[0].ToLower();
                    if (s[0].EndsWith(".pk"))
                    {
                        LoadFile(DestNode, s[0], true);
                    }
                    else if (s[0].EndsWith(".bin"))
                    {
                        TMCXDevicesInfo.TDeviceInfo di = (TMCXDevicesInfo.TDeviceInfo)li.Tag;
                        if (di == null) return;
                        FileInfo fi = new FileInfo(s[0]);
                        DialogResult dr;
                        if (fi.Name.StartsWith(di.BiosFileName))
                        {
                            dr = DialogResult.Yes;
                        }
                        else
                        {
                            // The default button is No, and only Yes loads the file.
                            dr = MessageBox.Show("Bios file seem to be incompatible. Load anyway?", Application.ProductName, MessageBoxButtons.YesNoCancel, MessageBoxIcon.Error, MessageBoxDefaultButton.Button2);
                        }
                        if (dr == DialogResult.Yes)
                        {
                            LoadFile(DestNode, s[0], false);
                        }
                    }

                }
            }
            UnselectItem();
        }

        private void lstNetwork_DragLeave(object sender, EventArgs e)
        {
            UnselectItem();
        }

        /// <summary>
        /// Restores per-subitem styles so the red firmware color shows again.
        /// </summary>
        private void UnselectItem()
        {
            if (PrevSelected != null)
            {
                PrevSelected.UseItemStyleForSubItems = false;
                PrevSelected.BackColor = Color.Empty;
                PrevSelected = null;
            }
        }
        #endregion

        #region Windows Form Designer generated code

        /// <summary>
        /// Owns the timer and the context menu, so Dispose releases them.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private ListView lstNetwork;
        private ContextMenuStrip mnuNetworkBrowser;
        private ToolStripMenuItem mnuDetails;
        private System.Windows.Forms.Timer tmrRefresh;
        private ColumnHeader colNodeID;
        private ColumnHeader colModel;
        private ColumnHeader colBiosID;
        private ColumnHeader colBiosVer;
        private ColumnHeader colPN;
        private ColumnHeader colSN;
        private ColumnHeader colAppID;
        private ColumnHeader colSel;
        private ToolStripMenuItem mnuUpdateBios;
        private ProgressBar progressBar1;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripMenuItem mnuLoadApp;
        private ToolStripSeparator toolStripSeparator2;
        private ToolStripMenuItem mnuChangeNodeID;
        private ToolStripMenuItem mnuSetNetSpeed;
        private ToolStripMenuItem kbpsToolStripMenuItem;
        private ToolStripMenuItem kbpsToolStripMenuItem2;
        private ToolStripMenuItem kbpsToolStripMenuItem3;
        private ToolStripMenuItem kbpsToolStripMenuItem4;
        private ToolStripMenuItem kbpsToolStripMenuItem5;
        private ToolStripMenuItem kbpsToolStripMenuItem6;
        private OpenFileDialog dlgOpenFilePk;
        private ToolStripMenuItem mnuResetHeartbeat;
        private ToolStripMenuItem mnuRefresh;
        private ToolStripMenuItem mnuResetNetSpeed;
        private ToolStripMenuItem mnuStartApp;
        private ToolStripMenuItem mnuStopApp;
        private ToolStripMenuItem mnuSpecialOptions;
        private ToolStripMenuItem mnuSetPNSN;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The column order added here fixes the Index values that GetMoreInfo and the timer rely
        /// on. The speed items' Tag strings must stay kbps integers, because both the click handler
        /// and the Opening handler parse or compare them.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lstNetwork = new ListView();
            this.colSel = new ColumnHeader();
            this.colNodeID = new ColumnHeader();
            this.colModel = new ColumnHeader();
            this.colBiosID = new ColumnHeader();
            this.colBiosVer = new ColumnHeader();
            this.colPN = new ColumnHeader();
            this.colSN = new ColumnHeader();
            this.colAppID = new ColumnHeader();
            this.mnuNetworkBrowser = new ContextMenuStrip(this.components);
            this.mnuDetails = new ToolStripMenuItem();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.mnuRefresh = new ToolStripMenuItem();
            this.mnuUpdateBios = new ToolStripMenuItem();
            this.mnuLoadApp = new ToolStripMenuItem();
            this.toolStripSeparator2 = new ToolStripSeparator();
            this.mnuChangeNodeID = new ToolStripMenuItem();
            this.mnuSetNetSpeed = new ToolStripMenuItem();
            this.kbpsToolStripMenuItem = new ToolStripMenuItem();
            this.kbpsToolStripMenuItem2 = new ToolStripMenuItem();
            this.kbpsToolStripMenuItem3 = new ToolStripMenuItem();
            this.kbpsToolStripMenuItem4 = new ToolStripMenuItem();
            this.kbpsToolStripMenuItem5 = new ToolStripMenuItem();
            this.kbpsToolStripMenuItem6 = new ToolStripMenuItem();
            this.mnuResetHeartbeat = new ToolStripMenuItem();
            this.mnuResetNetSpeed = new ToolStripMenuItem();
            this.mnuStopApp = new ToolStripMenuItem();
            this.mnuStartApp = new ToolStripMenuItem();
            this.mnuSpecialOptions = new ToolStripMenuItem();
            this.mnuSetPNSN = new ToolStripMenuItem();
            this.tmrRefresh = new System.Windows.Forms.Timer(this.components);
            this.progressBar1 = new ProgressBar();
            this.dlgOpenFilePk = new OpenFileDialog();
            this.mnuNetworkBrowser.SuspendLayout();
            this.SuspendLayout();
            // 
            // lstNetwork
            // 
            this.lstNetwork.Anchor = ((AnchorStyles)((((AnchorStyles.Top | AnchorStyles.Bottom) | AnchorStyles.Left) | AnchorStyles.Right)));
            this.lstNetwork.Columns.AddRange(new ColumnHeader[] {
            this.colSel,
            this.colNodeID,
            this.colModel,
            this.colBiosID,
            this.colBiosVer,
            this.colPN,
            this.colSN,
            this.colAppID});
            this.lstNetwork.ContextMenuStrip = this.mnuNetworkBrowser;
            this.lstNetwork.Font = new Font("Tahoma", 9F, FontStyle.Regular, GraphicsUnit.Point, ((byte)(0)));
            this.lstNetwork.FullRowSelect = true;
            this.lstNetwork.Location = new Point(12, 12);
            this.lstNetwork.MultiSelect = false;
            this.lstNetwork.Name = "lstNetwork";
            this.lstNetwork.Size = new Size(579, 226);
            this.lstNetwork.TabIndex = 0;
            this.lstNetwork.UseCompatibleStateImageBehavior = false;
            this.lstNetwork.View = View.Details;
            this.lstNetwork.DragDrop += new DragEventHandler(this.lstNetwork_DragDrop);
            this.lstNetwork.DragEnter += new DragEventHandler(this.lstNetwork_DragEnter);
            this.lstNetwork.DragOver += new DragEventHandler(this.lstNetwork_DragOver);
            this.lstNetwork.DragLeave += new EventHandler(this.lstNetwork_DragLeave);
            // 
            // colSel
            // 
            this.colSel.Text = "!";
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
            // colBiosID
            // 
            this.colBiosID.Text = "BiosID";
            this.colBiosID.TextAlign = HorizontalAlignment.Right;
            // 
            // colBiosVer
            // 
            this.colBiosVer.Text = "BiosVer";
            this.colBiosVer.TextAlign = HorizontalAlignment.Right;
            // 
            // colPN
            // 
            this.colPN.Text = "P/N";
            this.colPN.Width = 100;
            // 
            // colSN
            // 
            this.colSN.Text = "SN";
            this.colSN.Width = 100;
            // 
            // colAppID
            // 
            this.colAppID.Text = "AppID";
            this.colAppID.TextAlign = HorizontalAlignment.Right;
            // 
            // mnuNetworkBrowser
            // 
            this.mnuNetworkBrowser.Items.AddRange(new ToolStripItem[] {
            this.mnuDetails,
            this.toolStripSeparator1,
            this.mnuRefresh,
            this.mnuUpdateBios,
            this.mnuLoadApp,
            this.toolStripSeparator2,
            this.mnuChangeNodeID,
            this.mnuSetNetSpeed,
            this.mnuResetHeartbeat,
            this.mnuResetNetSpeed,
            this.mnuStopApp,
            this.mnuStartApp,
            this.mnuSpecialOptions});
            this.mnuNetworkBrowser.Name = "mnuNetworkBrowser";
            this.mnuNetworkBrowser.Size = new Size(183, 258);
            this.mnuNetworkBrowser.Opening += new System.ComponentModel.CancelEventHandler(this.mnuNetworkBrowser_Opening);
            // 
            // mnuDetails
            // 
            this.mnuDetails.Checked = true;
            this.mnuDetails.CheckOnClick = true;
            this.mnuDetails.CheckState = CheckState.Checked;
            this.mnuDetails.Name = "mnuDetails";
            this.mnuDetails.Size = new Size(182, 22);
            this.mnuDetails.Text = "Details view";
            this.mnuDetails.Click += new EventHandler(this.mnuDetails_Click);
            // 
            // toolStripSeparator1
            // 
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new Size(179, 6);
            // 
            // mnuRefresh
            // 
            this.mnuRefresh.Name = "mnuRefresh";
            this.mnuRefresh.Size = new Size(182, 22);
            this.mnuRefresh.Text = "Refresh";
            this.mnuRefresh.Click += new EventHandler(this.mnuRefresh_Click);
            // 
            // mnuUpdateBios
            // 
            this.mnuUpdateBios.Name = "mnuUpdateBios";
            this.mnuUpdateBios.Size = new Size(182, 22);
            this.mnuUpdateBios.Text = "Update bios";
            this.mnuUpdateBios.Click += new EventHandler(this.mnuUpdateBios_Click);
            // 
            // mnuLoadApp
            // 
            this.mnuLoadApp.Name = "mnuLoadApp";
            this.mnuLoadApp.Size = new Size(182, 22);
            this.mnuLoadApp.Text = "Load app...";
            this.mnuLoadApp.Click += new EventHandler(this.mnuLoadApp_Click);
            // 
            // toolStripSeparator2
            // 
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new Size(179, 6);
            // 
            // mnuChangeNodeID
            // 
            this.mnuChangeNodeID.Name = "mnuChangeNodeID";
            this.mnuChangeNodeID.Size = new Size(182, 22);
            this.mnuChangeNodeID.Text = "Change node ID";
            // 
            // mnuSetNetSpeed
            // 
            this.mnuSetNetSpeed.DropDownItems.AddRange(new ToolStripItem[] {
            this.kbpsToolStripMenuItem,
            this.kbpsToolStripMenuItem2,
            this.kbpsToolStripMenuItem3,
            this.kbpsToolStripMenuItem4,
            this.kbpsToolStripMenuItem5,
            this.kbpsToolStripMenuItem6});
            this.mnuSetNetSpeed.Name = "mnuSetNetSpeed";
            this.mnuSetNetSpeed.Size = new Size(182, 22);
            this.mnuSetNetSpeed.Text = "Set network speed";
            // 
            // kbpsToolStripMenuItem
            // 
            this.kbpsToolStripMenuItem.Name = "kbpsToolStripMenuItem";
            this.kbpsToolStripMenuItem.Size = new Size(126, 22);
            this.kbpsToolStripMenuItem.Tag = "1000";
            this.kbpsToolStripMenuItem.Text = "1000 kbps";
            this.kbpsToolStripMenuItem.Click += new EventHandler(this.mnuSetNetSpeedSubitem_Click);
            // 
            // kbpsToolStripMenuItem2
            // 
            this.kbpsToolStripMenuItem2.Name = "kbpsToolStripMenuItem2";
            this.kbpsToolStripMenuItem2.Size = new Size(126, 22);
            this.kbpsToolStripMenuItem2.Tag = "500";
            this.kbpsToolStripMenuItem2.Text = "500 kbps";
            this.kbpsToolStripMenuItem2.Click += new EventHandler(this.mnuSetNetSpeedSubitem_Click);
            // 
            // kbpsToolStripMenuItem3
            // 
            this.kbpsToolStripMenuItem3.Name = "kbpsToolStripMenuItem3";
            this.kbpsToolStripMenuItem3.Size = new Size(126, 22);
            this.kbpsToolStripMenuItem3.Tag = "250";
            this.kbpsToolStripMenuItem3.Text = "250 kbps";
            this.kbpsToolStripMenuItem3.Click += new EventHandler(this.mnuSetNetSpeedSubitem_Click);
            // 
            // kbpsToolStripMenuItem4
            // 
            this.kbpsToolStripMenuItem4.Name = "kbpsToolStripMenuItem4";
            this.kbpsToolStripMenuItem4.Size = new Size(126, 22);
            this.kbpsToolStripMenuItem4.Tag = "125";
            this.kbpsToolStripMenuItem4.Text = "125 kbps";
            this.kbpsToolStripMenuItem4.Click += new EventHandler(this.mnuSetNetSpeedSubitem_Click);
            // 
            // kbpsToolStripMenuItem5
            // 
            this.kbpsToolStripMenuItem5.Checked = true;
            this.kbpsToolStripMenuItem5.CheckState = CheckState.Checked;
            this.kbpsToolStripMenuItem5.Name = "kbpsToolStripMenuItem5";
            this.kbpsToolStripMenuItem5.Size = new Size(126, 22);
            this.kbpsToolStripMenuItem5.Tag = "50";
            this.kbpsToolStripMenuItem5.Text = "50 kbps";
            this.kbpsToolStripMenuItem5.Click += new EventHandler(this.mnuSetNetSpeedSubitem_Click);
            // 
            // kbpsToolStripMenuItem6
            // 
            this.kbpsToolStripMenuItem6.Name = "kbpsToolStripMenuItem6";
            this.kbpsToolStripMenuItem6.Size = new Size(126, 22);
            this.kbpsToolStripMenuItem6.Tag = "20";
            this.kbpsToolStripMenuItem6.Text = "20 kbps";
            this.kbpsToolStripMenuItem6.Click += new EventHandler(this.mnuSetNetSpeedSubitem_Click);
            // 
            // mnuResetHeartbeat
            // 
            this.mnuResetHeartbeat.Name = "mnuResetHeartbeat";
            this.mnuResetHeartbeat.Size = new Size(182, 22);
            this.mnuResetHeartbeat.Text = "Reset heartbeat";
            this.mnuResetHeartbeat.Click += new EventHandler(this.mnuResetHeartbeat_Click);
            // 
            // mnuResetNetSpeed
            // 
            this.mnuResetNetSpeed.Name = "mnuResetNetSpeed";
            this.mnuResetNetSpeed.Size = new Size(182, 22);
            this.mnuResetNetSpeed.Text = "Reset network speed";
            this.mnuResetNetSpeed.Click += new EventHandler(this.mnuResetNetSpeed_Click);
            // 
            // mnuStopApp
            // 
            this.mnuStopApp.Name = "mnuStopApp";
            this.mnuStopApp.Size = new Size(182, 22);
            this.mnuStopApp.Text = "Stop application";
            this.mnuStopApp.Click += new EventHandler(this.mnuStopApp_Click);
            // 
            // mnuStartApp
            // 
            this.mnuStartApp.Name = "mnuStartApp";
            this.mnuStartApp.Size = new Size(182, 22);
            this.mnuStartApp.Text = "Start application";
            this.mnuStartApp.Click += new EventHandler(this.mnuStartApp_Click);
            // 
            // mnuSpecialOptions
            // 
            this.mnuSpecialOptions.DropDownItems.AddRange(new ToolStripItem[] {
            this.mnuSetPNSN});
            this.mnuSpecialOptions.Name = "mnuSpecialOptions";
            this.mnuSpecialOptions.Size = new Size(182, 22);
            this.mnuSpecialOptions.Text = "Special options";
            this.mnuSpecialOptions.Visible = false;
            // 
            // mnuSetPNSN
            // 
            this.mnuSetPNSN.Name = "mnuSetPNSN";
            this.mnuSetPNSN.Size = new Size(129, 22);
            this.mnuSetPNSN.Text = "Set PN/SN";
            this.mnuSetPNSN.Click += new EventHandler(this.mnuSetPNSN_Click);
            // 
            // tmrRefresh
            // 
            this.tmrRefresh.Interval = 2000;
            this.tmrRefresh.Tick += new EventHandler(this.tmrRefresh_Tick);
            // 
            // progressBar1
            // 
            this.progressBar1.Anchor = ((AnchorStyles)(((AnchorStyles.Bottom | AnchorStyles.Left) | AnchorStyles.Right)));
            this.progressBar1.Location = new Point(12, 244);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new Size(579, 12);
            this.progressBar1.TabIndex = 1;
            this.progressBar1.Visible = false;
            // 
            // dlgOpenFilePk
            // 
            this.dlgOpenFilePk.DefaultExt = "pk";
            this.dlgOpenFilePk.Filter = "CALTATRA Applications|*.pk|CALTATRA Bios|*.bin";
            this.dlgOpenFilePk.Title = "Select CALTATRA application file";
            // 
            // TNetworkBrowser
            // 
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(603, 268);
            this.Controls.Add(this.progressBar1);
            this.Controls.Add(this.lstNetwork);
            this.Name = "TNetworkBrowser";
            this.Text = "Network Browser";
            this.Load += new EventHandler(this.TNetworkBrowser_Load);
            this.mnuNetworkBrowser.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
