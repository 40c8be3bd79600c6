/*
 * Keeps a grid of node and index rows in step with a list of repeated read requests held by the
 * TCANopenMng given to Show, and writes edited values back to the device. Editing a node or index
 * cell, or deleting a row, clears the manager's list and rebuilds it, storing each row's request
 * in its Tag. Each completed request refreshes every tagged row, and closing the window clears the
 * list.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using MyKLibrary;

namespace MCXVPortConnector
{
    public partial class TVarBrowser : Form
    {
        TCANopenMng can;
        static TVarBrowser frm;

        /// <summary>
        /// Keeps a single window: a new form and its icon are set only when none exists or the last
        /// one was disposed, while the driver is rebound on every call.
        /// </summary>
        public static void Show(Icon ico, TCANopenMng drv)
        {
        if ((frm == null) || frm.IsDisposed)
        {
            frm = new TVarBrowser();
            frm.Icon = ico;
        }
        frm.can = drv;
            frm.Show();
        }

        public TVarBrowser()
        {
            InitializeComponent();
        }

        private void TVarBrowser_Load(object sender, EventArgs e)
        {
            // Show must have set the driver before the form loads; the handler is attached once
            // per form instance.
            can.OnRequestCompleted += new TCANopenMng.EventHandlerRequestCompleted(can_OnRequestCompleted);
        }

        /// <summary>
        /// The request passed in is not used; every tagged row is refreshed, a zero return code
        /// showing the first four bytes of Data as an Int32 and any other code its abort
        /// description.
        /// </summary>
        void can_OnRequestCompleted(TCANopenMng.TCANrequest req)
        {
            TCANopenMng.TCANrequest r;
            foreach (DataGridViewRow row in grdValues.Rows)
            {
                if (row.Tag is TCANopenMng.TCANrequest)
                {
                    r = (TCANopenMng.TCANrequest)row.Tag;
                    if (r.ReturnCode == 0)
                        row.Cells[colValue.Index].Value = BitConverter.ToInt32(r.Data, 0).ToString() ?? "";
                    else
                        row.Cells[colValue.Index].Value = TCANopenMng.GetCANAbortCodeDescription(r.ReturnCode);
                }
            }
       }

        private void TVarBrowser_FormClosing(object sender, FormClosingEventArgs e)
        {
            can.ClearRequestList();
            can.OnRequestCompleted -= new TCANopenMng.EventHandlerRequestCompleted(can_OnRequestCompleted);
        }

        private void grdValues_UserDeletedRow(object sender, DataGridViewRowEventArgs e)
        {
            ReloadRequestList();
        }

        private void ReloadRequestList()
        {
            if (can == null)
                return;
            can.ClearRequestList();

            int n, addr;
            TCANopenMng.TCANrequest req;
            foreach (DataGridViewRow row in grdValues.Rows)
            {
                n = 0;
                addr = 0;
                if (row.Cells[colNodeID.Index].Value is string)
                    int.TryParse((string)row.Cells[colNodeID.Index].Value, out n);
                if (row.Cells[colAddress.Index].Value is string)
                    int.TryParse((string)row.Cells[colAddress.Index].Value, out addr);

                row.Tag = null;
                // Empty or unparsable cells leave 0, so such rows keep a null Tag and get no
                // request. An index below 65536 is offset, e.g. 100 becomes 0x550064.
                if ((n >= 1) && (addr >= 1))
                {
                    if (addr < 65536)
                        addr = 0x55_0000 + addr;
                    req = can.AddMultipleReadVar(n, addr);
                    row.Tag = req;
                }
            }
        }

        private void grdValues_CellEndEdit(object sender, DataGridViewCellEventArgs e)
        {
            if ((e.ColumnIndex == colValue.Index) && (e.RowIndex >= 0))
            {
                var row = grdValues.Rows[e.RowIndex];
                Int64 d = 0;
                // An unparsable entry leaves d at 0 and that is written; the address sent is the
                // offset one stored in the request.
                if ((row.Cells[colValue.Index].Value is string) && (row.Tag is TCANopenMng.TCANrequest))
                {
                    Int64.TryParse((string)row.Cells[colValue.Index].Value, out d);
                    var r = (TCANopenMng.TCANrequest)row.Tag;
                    can.WriteVar(r.DestNode, r.VarAddress, d);
                }
                return;
            }
            // Node or index edits rebuild all requests; the value branch above returns first, so
            // writing never rebuilds.
            if (e.ColumnIndex >= 0)
                ReloadRequestList();
        }
    }
}
