using System;
using System.Drawing;
using System.Windows.Forms;

namespace LandeTec
{
    /// <summary>
    /// This class adds support for drag & drop to existing, initialized DataGridView's.
    /// </summary>
    internal class DataGridDragAndDropHelper
    {
        // A delegate/eventhandler for the main event of this helper: the final DragDrop operation.
        public delegate void DragDropEventHandler(DataGridView DropGrid,
            DataGridView.HitTestInfo DropInfo, DragEventArgs e, object x);

        public event DragDropEventHandler DragDrop;

        // A delegate/eventhandler that checks whether a drag is allowed.  This is called when a possible drag is detected.
        public delegate DragDropEffects DragStartEventHandler(DataGridView Grid, DataGridView.HitTestInfo DragInfo);
        public event DragStartEventHandler DragStart;

        public bool HighlightFullRow = false;

        private Rectangle dragBoxFromMouseDown; // help variable for grd_MouseDown and grd_MouseMove
        private DataGridView.HitTestInfo DragInfo; // the position of the datagrid'cell where the drag came from
        private DataGridViewCell SelectedCell;
        private DataGridViewSelectionMode OrigSelectionMode;

        /// <summary>
        /// EnableDrag enables drag support to an existing datagridview.
        /// </summary>
        /// <param name="grd">The datagridview to enable support for</param>
        public void EnableDrag(DataGridView grd)
        {
            // Release these events first so that multiple subscibers are not added erroneously
            grd.MouseDown -= new MouseEventHandler(grd_MouseDown);
            grd.MouseMove -= new MouseEventHandler(grd_MouseMove);

            grd.MouseDown += new MouseEventHandler(grd_MouseDown);
            grd.MouseMove += new MouseEventHandler(grd_MouseMove);
        }

        /// <summary>
        /// EnableDrop enables drop support to an existing datagridview.
        /// </summary>
        /// <param name="grd">The datagridview to enable support for</param>
        public void EnableDrop(DataGridView grd)
        {
            // Release these events first so that multiple subscibers are not added erroneously
            grd.DragEnter -= new DragEventHandler(grd_DragEnter);
            grd.DragOver -= new DragEventHandler(grd_DragOver);
            grd.DragLeave -= new EventHandler(grd_DragLeave);
            grd.DragDrop -= new DragEventHandler(grd_DragDrop);

            grd.AllowDrop = true;
            grd.DragEnter += new DragEventHandler(grd_DragEnter);
            grd.DragOver += new DragEventHandler(grd_DragOver);
            grd.DragLeave += new EventHandler(grd_DragLeave);
            grd.DragDrop += new DragEventHandler(grd_DragDrop);
        }

        // Handler that handles the DragEnter event, to continue processing a drag
        private void grd_DragEnter(object sender, DragEventArgs e)
        {
            DataGridView grd = (DataGridView)sender;
            OrigSelectionMode = grd.SelectionMode;
        }

        // Handler that handles the DragLeave event, to stop processing a drag
        private void grd_DragLeave(object sender, EventArgs e)
        {
            DataGridView grd = (DataGridView)sender;
            // Remove highlighting of a possible old cell
            HighlightCell(SelectedCell, false);
            SelectedCell = null;

            grd.SelectionMode = OrigSelectionMode;
        }

        // Handler that remembers inits drag n' drop
        private void grd_MouseDown(object sender, MouseEventArgs e)
        {
            DataGridView grd = (DataGridView)sender;
            // Determine where the mouse was upon a mouse-down event, and if it was
            // within a row, than initiate drag drop.  It is only accepted to drag
            // from a single row.
            DragInfo = grd.HitTest(e.X, e.Y);
            if (DragInfo.Type == DataGridViewHitTestType.Cell)
            {
                // Calculate the point where the mouse was down.
                Size dragSize = SystemInformation.DragSize;
                dragBoxFromMouseDown =
                    new Rectangle(new Point(e.X - (dragSize.Width / 2),
                        e.Y - (dragSize.Height / 2)), dragSize);
            }
            else
            {
                dragBoxFromMouseDown = Rectangle.Empty;
            }
        }

        // Handler that handles drag n' drop
        private void grd_MouseMove(object sender, MouseEventArgs e)
        {
            DataGridView grd = (DataGridView)sender;
            if ((e.Button & MouseButtons.Left) == MouseButtons.Left)
            {
                if (dragBoxFromMouseDown != Rectangle.Empty &&
                    !dragBoxFromMouseDown.Contains(e.X, e.Y))
                {
                    DragDropEffects Effect = CheckDragStart(grd, DragInfo);

                    if (Effect != DragDropEffects.None)
                    {
                        // Initiate the drag-drop process
                        DataGridViewCell dragcell = grd.Rows[DragInfo.RowIndex].Cells[DragInfo.ColumnIndex];
                        grd.DoDragDrop(dragcell, Effect);
                    }
                }
            }
        }

        // Handler that handles the DragOver event, to continue processing a drag
        private void grd_DragOver(object sender, DragEventArgs e)
        {
            DataGridView grd = (DataGridView)sender;
            Point p = grd.PointToClient(new Point(e.X, e.Y));
            DataGridView.HitTestInfo Info = grd.HitTest(p.X, p.Y);
            // If the cell is different than the last cell, than remove highlighting of
            // the last cell.
            DataGridViewCell Cell = GetCell(grd, Info);
            if (SelectedCell != Cell)
            {
                HighlightCell(SelectedCell, false);
                SelectedCell = Cell;
                if (SelectedCell != null && SelectedCell.ReadOnly == false)
                {
                    // Highlight the new cell
                    HighlightCell(SelectedCell, true);
                    // Set drag n drop to allow dropping
                    e.Effect = DragDropEffects.Move;
                }
                else
                {
                    e.Effect = DragDropEffects.None;
                }
            }
        }

        // Handler that performs the final drag-drop
        private void grd_DragDrop(object sender, DragEventArgs e)
        {
            DataGridView grd = (DataGridView)sender;
            Point p = grd.PointToClient(new Point(e.X, e.Y));
            DataGridView.HitTestInfo Info = grd.HitTest(p.X, p.Y);

            string[] formats = e.Data.GetFormats();
            object FileGroupDescriptor = null;
            if (formats.Length > 0)
            {
                FileGroupDescriptor = e.Data.GetData(formats[0]);
            }

            PerformDrop(grd, Info, e, FileGroupDescriptor);

            // Removes highlighting
            grd_DragLeave(sender, e);
        }

        // Helper function that performs the highlighting
        protected void HighlightCell(DataGridViewCell Cell, bool on)
        {
            if (Cell != null)
            {
                if (HighlightFullRow == true)
                {
                    // This is the best way to enable full row selection
                    Cell.DataGridView.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                    Cell.OwningRow.Selected = on;
                }
                else
                {
                    Cell.Selected = on;
                }
            }
        }

        // Helper function to raise a DragDrop event
        protected void PerformDrop(DataGridView DropGrid, DataGridView.HitTestInfo DropInfo, DragEventArgs e, object x)
        {
            Utils.CallDelegateThreadSafe(this.DragDrop, DropGrid, DropInfo, e, x);
        }

        // Helper function to raise a CheckDragStart event
        protected DragDropEffects CheckDragStart(DataGridView Grid, DataGridView.HitTestInfo DragInfo)
        {
            if (DragStart != null)
            {
                return DragStart(Grid, DragInfo);
            }
            else
            {
                if (DragInfo.RowIndex >= 0 && DragInfo.ColumnIndex >= 0)
                {
                    return DragDropEffects.Move;
                }
                else
                {
                    return DragDropEffects.None;
                }
            }
        }

        // Helper function to return the cell belonging to a hittest object
        public static DataGridViewCell GetCell(DataGridView Grid, DataGridView.HitTestInfo DropInfo)
        {
            if (DropInfo.RowIndex >= 0 && DropInfo.ColumnIndex >= 0)
            {
                // Return the Cell
                DataGridViewCell Cell = Grid.Rows[DropInfo.RowIndex].Cells[DropInfo.ColumnIndex];
                return Cell;
            }
            else // That means that the cell could not be gotten
            {
                return null;
            }
        }
    }
}
