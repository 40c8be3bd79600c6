/*
 * Adds behaviour to WinForms DataGridView controls: a checkable menu that shows and hides columns,
 * with each column stored in its menu item's Tag, and right-click cell selection. It also clears a
 * cell on Delete, turns off header word wrap across a control tree, copies visible cells to the
 * clipboard as tab-separated text, and attaches a patch object that handles clicks on hidden rows.
 * The Set* methods always detach their static handler before attaching it again, so repeated calls
 * never leave a handler attached twice.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace LandeTec
{
    public static class DatatGridViewExtensions
    {
        #region ===== General column methods - SetColumnSortMode, UpdateShowHideMenu, RestoreVisibleColumns =====

        public static void SetColumnSortMode(this DataGridView dataGridView,
            DataGridViewColumnSortMode sortMode)
        {
            foreach (DataGridViewColumn col in dataGridView.Columns) col.SortMode = sortMode;
        }

        /// <summary>
        /// On the first call, when the dropdown is empty, it builds one checked item per currently
        /// visible column. Later calls copy each item's Checked state back onto its column. Columns
        /// already hidden when the menu was built get no item, so the menu can never show them.
        /// </summary>
        public static void UpdateShowHideMenu(this DataGridView dataGridView, ToolStripMenuItem mnu)
        {
            if (mnu.DropDownItems.Count == 0)
            {
                //add a menu item for every grid column (except the hidden from the start)
                foreach (DataGridViewColumn col in dataGridView.Columns)
                {
                    if (col.Visible)
                    {
                        ToolStripMenuItem m = new ToolStripMenuItem(col.HeaderText);
                        m.Tag = col;
                        m.Checked = true;
                        m.CheckedChanged += new EventHandler(mnuShowHideColumn_CheckedChanged);
                        m.CheckOnClick = true;
                        mnu.DropDownItems.Add(m);
                    }
                }
            }
            else
            {
                //update visibility setting, based on the checked/unchecked menu items
                foreach (ToolStripMenuItem m in mnu.DropDownItems)
                {
                    // Assumes every dropdown item was created above and holds a DataGridViewColumn
                    // in Tag.
                    DataGridViewColumn col = (DataGridViewColumn)m.Tag;
                    col.Visible = m.Checked;
                }
            }
        }

        /// <summary>
        /// Makes every listed column visible but leaves the items' Checked states unchanged, so a
        /// later UpdateShowHideMenu call applies the checks again.
        /// </summary>
        public static void RestoreVisibleColumns(this DataGridView dataGridView, ToolStripMenuItem mnu)
        {
            DataGridViewColumn col;
            foreach (ToolStripMenuItem m in mnu.DropDownItems)
            {
                col = (DataGridViewColumn)m.Tag;
                col.Visible = true;
            }
        }

        /// <summary>
        /// Runs on each check toggle, so column visibility follows the menu at once, without
        /// waiting for UpdateShowHideMenu.
        /// </summary>
        private static void mnuShowHideColumn_CheckedChanged(object sender, EventArgs e)
        {
            //update column visibility
            if (sender is ToolStripMenuItem)
            {
                ToolStripMenuItem m = (ToolStripMenuItem)sender;
                DataGridViewColumn col = (DataGridViewColumn)m.Tag;
                col.Visible = m.Checked;
            }
        }
#endregion

#region ===== Style methods - ApplyColorToGridStyle =====
        /// <summary>
        /// Copies only the colours that are set in Style. An empty ForeColor or BackColor leaves
        /// the target's colour as it was.
        /// </summary>
        public static void ApplyColorToGridStyle(System.Windows.Forms.DataGridViewCellStyle CellStyle, System.Windows.Forms.DataGridViewCellStyle Style)
        {
            if (!Style.ForeColor.IsEmpty) CellStyle.ForeColor = Style.ForeColor;
            if (!Style.BackColor.IsEmpty) CellStyle.BackColor = Style.BackColor;
        }
#endregion

#region ===== Automatically select item on clicking row header - SetSelectCellOnMouseDown =====

        /// <summary>
        /// Detaching first means two calls with On true still attach each handler once, and On
        /// false just removes them.
        /// </summary>
        public static void SetSelectCellOnMouseDown(this DataGridView grd, bool On)
        {
            //Move the cell selection to the mouse position.
            grd.CellMouseDown -= new DataGridViewCellMouseEventHandler(grd_CellMouseDown);
            grd.MouseDown -= new MouseEventHandler(grd_MouseDown);

            if (On)
            {
                grd.CellMouseDown += new DataGridViewCellMouseEventHandler(grd_CellMouseDown);
                grd.MouseDown += new MouseEventHandler(grd_MouseDown);
            }
        }


        static void grd_MouseDown(object sender, MouseEventArgs e)
        {
            // Any right mouse-down on the grid clears the current cell.
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                DataGridView grd = (DataGridView)sender;
                grd.CurrentCell = null;
            }
        }

        static void grd_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button == System.Windows.Forms.MouseButtons.Right)
            {
                DataGridView grd = (DataGridView)sender;

                // Negative indexes mean a header was clicked, so header clicks never pick a
                // current cell.
                if (e.RowIndex >= 0 & e.ColumnIndex >= 0)
                    grd.CurrentCell = (DataGridViewCell)grd.Rows[e.RowIndex].Cells[e.ColumnIndex];
            }
        }

#endregion

#region ===== Support of Del key to clear content - SetClearCellOnDel =====
        public static void SetClearCellOnDel(this DataGridView grd, bool On)
        {
            // Detach-then-attach keeps exactly one KeyDown handler per grid, whatever the number
            // of calls.
            grd.KeyDown -= new KeyEventHandler(grd_KeyDown);
            if (On) grd.KeyDown += new KeyEventHandler(grd_KeyDown);
        }

        static void grd_KeyDown(object sender, KeyEventArgs e)
        {
            DataGridView grd = (DataGridView)sender;
            if (grd.CurrentCell == null) return;

            // Only a bare Delete on an editable cell is handled. SuppressKeyPress stops the grid
            // from processing the key any further.
            if (e.Modifiers == Keys.None && e.KeyCode == Keys.Delete && !grd.CurrentCell.ReadOnly)
            {
                e.SuppressKeyPress = true;

                try
                {
                    // The cleared value depends on the current value's runtime type: strings
                    // become "", ints 0 and doubles 0.0. Checkbox cells become false, with
                    // RefreshEdit updating the shown editor, and combo cells become null. Other
                    // types are left unchanged, and any exception from the assignment is
                    // swallowed.
                    if (grd.CurrentCell.Value is string)
                        grd.CurrentCell.Value = "";
                    else if (grd.CurrentCell.Value is int)
                        grd.CurrentCell.Value = 0;
                    else if (grd.CurrentCell.Value is double)
                        grd.CurrentCell.Value = 0.0;
                    else if (grd.CurrentCell is DataGridViewCheckBoxCell)
                        { grd.CurrentCell.Value = false; grd.RefreshEdit(); }
                    else if (grd.CurrentCell is DataGridViewComboBoxCell)
                        ((DataGridViewComboBoxCell)grd.CurrentCell).Value = null;
                }
                catch { }
            }

        }

#endregion

#region ===== Disable Wordwrap on Datagridview headercontrol - focus on ColumnHeaderDefaultCellStyle =====
        //  call it after InitializeComponent before anything else
        public static void DisableWordWrapOnGridHeaders(System.Windows.Forms.Control f)
        {
            // Recurses into every child control, so grids nested in panels or tab pages are
            // reached too.
            foreach (Control c in f.Controls)
            {
                if (c is System.Windows.Forms.DataGridView)
                {
                    DataGridView v = (DataGridView)c;
                    v.ColumnHeadersDefaultCellStyle.WrapMode = DataGridViewTriState.False;
                }
                DisableWordWrapOnGridHeaders(c);
            }
        }
        #endregion

        #region ===== Support for Ctrl-C to copy content =====

        /// <summary>
        /// Builds one header line of the visible columns, then one line per visible row holding
        /// only visible columns. Every field, including the last, ends with a tab, and null or
        /// image values become empty fields. For example, columns A and B with one row 1, 2 give
        /// "A\tB\t", newline, "1\t2\t", newline.
        /// </summary>
        public static void CopyAllToClipboard(System.Windows.Forms.DataGridView grd)
        {
            StringBuilder sb = new StringBuilder();
            int Col;

            //first column headers
            for (Col = 0; Col < grd.Columns.Count; Col++)
            {
                System.Windows.Forms.DataGridViewColumn c = grd.Columns[Col];
                if (c.Visible) sb.Append(c.HeaderText + "\t");
            }
            sb.AppendLine();

            //then data
            for (int Row = 0; Row < grd.Rows.Count; Row++)
            {
                // Rows.Count includes the new-row placeholder when the grid allows adding rows, so
                // that row appears as a line of empty fields.
                System.Windows.Forms.DataGridViewRow r = grd.Rows[Row];
                if (r.Visible)
                {
                    for (Col = 0; Col < grd.Columns.Count; Col++)
                        if (grd.Columns[Col].Visible)
                        {
                            object o = r.Cells[Col].Value;
                            if (o == null) o = "";
                            else if (o is System.Drawing.Image) o = "";
                            sb.Append(o.ToString() + "\t");
                        }
                    sb.AppendLine();
                }
            }

            System.Windows.Forms.Clipboard.SetText(sb.ToString());   // ... to the clipboard
        }
        #endregion

        #region ===== Support for selecting rows with invisible first cell =====
        public static void PatchForInvisibleRowSelection(System.Windows.Forms.DataGridView grd)
        {
            // The patch object is not stored anywhere. It stays alive because the grid's event
            // handlers reference it, and each call attaches one more independent set of handlers.
            TPatchForInvisibleRowSelection p = new TPatchForInvisibleRowSelection(grd);
        }

        //Processor for invisible grid row selection
        private class TPatchForInvisibleRowSelection
        {
            /// <summary>
            /// TargetRow is the row under the last mouse-down, or -1. ForcedVisible records that
            /// RowValidating unhid that row. RevertToCell is the cell that SelectionChanged should
            /// restore.
            /// </summary>
            int TargetRow = -1;
            bool ForcedVisible = false;
            DataGridViewCell RevertToCell = null;

            public TPatchForInvisibleRowSelection(DataGridView grd)
            {
                grd.CellMouseDown += new DataGridViewCellMouseEventHandler(grd_CellMouseDown);
                grd.SelectionChanged += new EventHandler(grd_SelectionChanged);
                grd.RowValidating += new DataGridViewCellCancelEventHandler(grd_RowValidating);
                grd.CellValueChanged += new DataGridViewCellEventHandler(grd_CellValueChanged);
            }

            void grd_CellValueChanged(object sender, DataGridViewCellEventArgs e)
            {
                //The row may have been forced visible in a previous CellMouseDown event without crash.
                //Reset the state to prevent row hide in SelectionChanged.
                DataGridView grd = (DataGridView)sender;
                // Storing the current cell arms the revert in SelectionChanged. Clearing
                // ForcedVisible stops that handler from hiding the row again.
                RevertToCell = grd.CurrentCell;
                ForcedVisible = false;
            }

            void grd_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
            {
                //Remember the potentially invisible starting row
                TargetRow = e.RowIndex;
                // A new click discards any revert left pending by an earlier edit.
                RevertToCell = null;
                ForcedVisible = false;
            }

            void grd_RowValidating(object sender, DataGridViewCellCancelEventArgs e)
            {
                //If the selected row is still invisible, force it to be visible to prevent further selection crash.
                DataGridView grd = (DataGridView)sender;
                // A header mouse-down gives RowIndex -1, so TargetRow stays -1 and nothing is
                // unhidden. A visible target is dropped, so SelectionChanged does nothing for it.
                if (TargetRow >= 0 && !grd.Rows[TargetRow].Visible)
                {
                    ForcedVisible = true;
                    grd.Rows[TargetRow].Visible = true;
                }
                else TargetRow = -1;
            }

            void grd_SelectionChanged(object sender, EventArgs e)
            {
                //Force back the selection and invisibility of the original starting row
                DataGridView grd = (DataGridView)sender;
                // Taking and clearing TargetRow means each click is handled at most once.
                int SourceRow = TargetRow;
                TargetRow = -1;

                if (RevertToCell != null)
                {
                    // Any exception from restoring the cell is ignored, and the pending cell is
                    // cleared either way.
                    try { grd.CurrentCell = RevertToCell; }
                    catch { }
                    RevertToCell = null;
                }
                else SourceRow = -1;  //do not revert if the value has been changed
                // Hides the row again only when a revert cell was present and RowValidating forced
                // the row visible, since SourceRow is -1 otherwise.
                if ((SourceRow >= 0) && ForcedVisible) grd.Rows[SourceRow].Visible = false;
            }
        }
        #endregion
    }
}
