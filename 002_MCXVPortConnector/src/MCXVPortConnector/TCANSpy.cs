/*
 * Decodes CAN frames that the TCommDriver receives or sends into SDO and XCP records and keeps one
 * list row per distinct source, destination, operation and address. Load attaches one handler to
 * both driver events, and it passes each frame through Utils.CallDelegateThreadSafeAsync to the
 * decoder. A decoded record updates the matching row's value, recent mark and count, or adds a
 * row. A two-second timer clears marks and counts while auto-reset is checked; closing stops it
 * and detaches both handlers.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using MyKLibrary;
using LandeTec;

namespace MCXVPortConnector
{
    public partial class TCANSpy : Form
    {
        public TCommDriver CommDriver;

        public int FilterSource = -1;
        public int FilterDest = -1;
        private static TCANSpy frm;
        /// <summary>
        /// Built once in the constructor so every frame reaches the decoder through the same
        /// delegate.
        /// </summary>
        private TCommDriver.ReceivedCANframeEventHandler received_can;

        public static void Show(Icon ico, TCommDriver drv)
        {
            if ((frm == null) || frm.IsDisposed)
            {
                frm = new TCANSpy();
                frm.Icon = ico;
            }
            else if (frm.CommDriver != drv)
            {
                frm.CommDriver.OnReceivedCANframe -= new TCommDriver.ReceivedCANframeEventHandler(frm.CommDriver_OnReceivedCANframe);
                frm.CommDriver.OnSentCANframe -= new TCommDriver.ReceivedCANframeEventHandler(frm.CommDriver_OnReceivedCANframe);
                drv.OnReceivedCANframe += new TCommDriver.ReceivedCANframeEventHandler(frm.CommDriver_OnReceivedCANframe);
                drv.OnSentCANframe += new TCommDriver.ReceivedCANframeEventHandler(frm.CommDriver_OnReceivedCANframe);
            }
            frm.CommDriver = drv;
            frm.Show();
        }

        public TCANSpy()
        {
            InitializeComponent();
            received_can = new TCommDriver.ReceivedCANframeEventHandler(CANSpy_ReceivedCANframe);
        }

        private void CANSpy_Load(object sender, EventArgs e)
        {
            CommDriver.OnReceivedCANframe += new TCommDriver.ReceivedCANframeEventHandler(CommDriver_OnReceivedCANframe);
            CommDriver.OnSentCANframe += new TCommDriver.ReceivedCANframeEventHandler(CommDriver_OnReceivedCANframe);
            tmrResetRecentFlag.Enabled = true;
        }

        private void CommDriver_OnReceivedCANframe(uint CobID, bool Extended, byte Len, byte[] Data, byte Error)
        {
            Utils.CallDelegateThreadSafeAsync(received_can, CobID, Extended, Len, Data.Clone(), Error);
        }

        private void CANSpy_ReceivedCANframe(uint CobID, bool Extended, byte Len, byte[] data, byte Error)
        {
            // ColumnHeader.Index is -1 once the header no longer belongs to a list view, so late
            // frames after teardown are dropped, as are frames carrying an error code.
            if (IsDisposed || colValue.Index < 0)
                return;
            if (Error != 0)
                return;

            TSpyRecord rec = new TSpyRecord();
            //Analizar si es un mensaje SDO
            if ((CobID & 0xFFFF_C000u) == 0x8000u) //SDO request SDO[Dest][Source]
            {
                // Bits 2 and 3 are masked off, so 0x43, 0x47, 0x4B and 0x4F all count. Every
                // branch reads bytes 4 to 7 as the value, so the frame must carry eight bytes.
                if ((data[0] & 0xF3) == 0x43) //Upload request
                {
                    rec.Source = (int)CobID & 0x7F;
                    rec.Dest = ((int)CobID >> 7) & 0x7F;
                    // Bytes 1 and 2 form a little-endian index with byte 3 appended below it, e.g.
                    // data[1]=0x34, data[2]=0x12, data[3]=0x05 gives 0x123405.
                    rec.Address = (data[2] * 0x100 + data[1]) * 0x100 + data[3]; //MSB first
                    rec.Value = BitConverter.ToInt32(data, 4);
                    rec.Op = 1;
                } else if (data[0] == 0x80) //SDO request cancel
                {
                    rec.Source = (int)CobID & 0x7F;
                    rec.Dest = ((int)CobID >> 7) & 0x7F;
                    rec.Address = (data[2] * 0x100 + data[1]) * 0x100 + data[3]; //MSB first
                    rec.Value = BitConverter.ToInt32(data, 4);
                    rec.Op = 0x80;
                }
            } else if ((CobID & 0xFFFF_C000u) == 0x4000u) //SDO response SDO[Source][Dest]
            {
                if (data[0] == 0x23) //Permiso de escritura
                {
                    rec.Source = (int)CobID & 0x7F;
                    rec.Dest = ((int)CobID >> 7) & 0x7F;
                    rec.Address = (data[2] * 0x100 + data[1]) * 0x100 + data[3]; //MSB first
                    rec.Value = BitConverter.ToInt32(data, 4);
                    rec.Op = 2;
                } else if (data[0] == 0x80) //SDO abort
                {
                    rec.Source = (int)CobID & 0x7F;
                    rec.Dest = ((int)CobID >> 7) & 0x7F;
                    rec.Address = (data[2] * 0x100 + data[1]) * 0x100 + data[3]; //MSB first
                    rec.Value = BitConverter.ToInt32(data, 4);
                    rec.Op = 0x80;
                }
            }
            else if ((CobID & 0xFF_FFFF80u) == 0x1_0000u) { //XCP
                if ((data[0] & 0x80) != 0) //Answer from XVP
                {
                    rec.Source = (int)CobID & 0x7F;
                    rec.Dest = data[0] & 0x7F;
                    rec.Op = (rec.Dest == 0) ? 4 : 3; //4 : Broadcast, 3 : XCP
                    rec.Address = (data[2] * 0x100 + data[1]) * 0x100 + data[3]; //MSB first
                    rec.Value = BitConverter.ToInt32(data, 4);
                }
            }

            // Strips the 0x550000 offset the variable browser adds to short indexes, so 0x550064
            // is listed as 100.
            if ((rec.Address & 0xFFFF_0000L) == 0x55_0000L)
                rec.Address = rec.Address & 0xFFFF;
            // Op stays 0 for frames matching no pattern, so those are ignored.
            if (rec.Op != 0)
                AddSpyRecord(rec);
        }

        /// <summary>
        /// Rows are found by a linear scan on a key kept in each item's Tag. The count is held as
        /// an int in the count subitem's Tag, since its text may be blank after a reset. Subitems
        /// are added in column order, so column indexes address them.
        /// </summary>
        private void AddSpyRecord(TSpyRecord rec)
        {
            var key = rec.Source.ToString() + ';' + rec.Dest + ';' + rec.Op + ';' + rec.Address;
            lock (lstSpyLog)
            {
                foreach (ListViewItem item in lstSpyLog.Items)
                {
                    if ((string)item.Tag == key)
                    {
                        item.SubItems[colValue.Index].Text = rec.Value.ToString();
                        item.SubItems[colRecent.Index].Text = "*";
                        item.SubItems[colCount.Index].Tag = (int)item.SubItems[colCount.Index].Tag + 1;
                        item.SubItems[colCount.Index].Text = item.SubItems[colCount.Index].Tag.ToString();
                        return;
                    }
                }
                var i = lstSpyLog.Items.Add(rec.Source.ToString());
                i.Tag = key;

                i.SubItems.Add(rec.Dest.ToString());
                i.SubItems.Add(rec.Address.ToString());
                i.SubItems.Add(GetOpText(rec.Op).ToString());
                i.SubItems.Add(rec.Value.ToString());
                i.SubItems.Add("*");
                i.SubItems.Add("1");
                i.SubItems[colCount.Index].Tag = 1;
            }
        }

        /// <summary>
        /// Unknown codes fall back to their decimal number.
        /// </summary>
        private string GetOpText(int p)
        {
            if (p == 1)
                return "R";
            if (p == 2)
                return "W";
            if (p == 3)
                return "S";
            if (p == 4)
                return "B";
            if (p == 0x80)
                return "A";
            if (p == 0x81)
                return "AR";
            if (p == 0x83)
                return "AW";
            return p.ToString();
        }

        /// <summary>
        /// Fires every 2000 ms while enabled; with auto-reset checked, each tick clears recent
        /// marks and counts.
        /// </summary>
        private void tmrResetRecentFlag_Tick(object sender, EventArgs e)
        {
            if (mnuAutoResetUpdateFlag.Checked)
                mnuResetUpdateFlag_Click(null, null);
        }

        private void CANSpy_FormClosing(object sender, FormClosingEventArgs e)
        {
            tmrResetRecentFlag.Enabled = false;
            // Removing with a new delegate works because delegates compare equal by target and
            // method.
            CommDriver.OnReceivedCANframe -= new TCommDriver.ReceivedCANframeEventHandler(CommDriver_OnReceivedCANframe);
            CommDriver.OnSentCANframe -= new TCommDriver.ReceivedCANframeEventHandler(CommDriver_OnReceivedCANframe);
        }

        private void mnuClearList_Click(object sender, EventArgs e)
        {
            lock (lstSpyLog)
            {
                lstSpyLog.Items.Clear();
            }
        }

        private void mnuResetUpdateFlag_Click(object sender, EventArgs e)
        {
            lock (lstSpyLog)
            {
                foreach (ListViewItem item in lstSpyLog.Items)
                {
                    // Only flagged rows are touched; resetting Tag to 0 makes the next matching
                    // frame show a count of 1.
                    if (!string.IsNullOrEmpty(item.SubItems[colRecent.Index].Text))
                    {
                        item.SubItems[colRecent.Index].Text = "";
                        item.SubItems[colCount.Index].Tag = 0;
                        item.SubItems[colCount.Index].Text = "";
                    }
                }
            }
        }

        private class TSpyRecord
        {
            public int Source;
            public int Dest;
            public int Address;
            public int Op;
            public Int64 Value;
        }
    }
}
