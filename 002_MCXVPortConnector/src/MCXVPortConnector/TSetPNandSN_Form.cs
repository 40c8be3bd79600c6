/*
 * Special option of the network browser (with -enablesp): sets the part number (object 0x102082)
 * and serial number (0x102084) of a node, showing the values it has now.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MCXVPortConnector
{
    /// <summary>
    /// Modal dialog that reads two values from a CAN node through Program.CANopenMng, lets the user
    /// edit them, and writes both back to the node. ShowForm builds the dialog. It fills each text
    /// box only when that read returns 0, then blocks in ShowDialog. The OK handler parses both
    /// boxes and writes the first value. It writes the second value only if the first write
    /// returned 0, and it shows the abort-code text on any nonzero result.
    /// </summary>
    public class TSetPNandSN_Form : Form
    {
        /// <summary>
        /// Node that every read and write goes to; ShowForm sets it before the dialog is shown.
        /// </summary>
        int NodeID;
        private Label lblPN, lblSN;
        private TextBox txtPN, txtSN;
        private Button btnOK, btnCancel;

        private TSetPNandSN_Form()
        {
            lblPN = new Label { Text = "P/N:", Location = new Point(12, 15), AutoSize = true };
            txtPN = new TextBox { Name = "txtPN", Location = new Point(60, 12), Size = new Size(120, 20) };
            lblSN = new Label { Text = "S/N:", Location = new Point(12, 45), AutoSize = true };
            txtSN = new TextBox { Name = "txtSN", Location = new Point(60, 42), Size = new Size(120, 20) };
            btnOK = new Button { Name = "btnOK", Text = "OK", Location = new Point(12, 80), Size = new Size(75, 28) };
            btnCancel = new Button { Name = "btnCancel", Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(105, 80), Size = new Size(75, 28) };
            btnOK.Click += btnOK_Click;
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            ClientSize = new Size(195, 120);
            Controls.AddRange(new Control[] { lblPN, txtPN, lblSN, txtSN, btnOK, btnCancel });
            FormBorderStyle = FormBorderStyle.FixedDialog;
            Name = "TSetPNandSN_Form";
        }

        /// <summary>
        /// Static entry point: the constructor is private, so this is the only way to open the
        /// dialog. The using block disposes the form once ShowDialog returns.
        /// </summary>
        public static void ShowForm(int NodeID)
        {
            using (TSetPNandSN_Form frm = new TSetPNandSN_Form())
            {
                int pn = 0, sn = 0;
                frm.NodeID = NodeID;
                frm.Text = "Set PN/SN of node " + NodeID;
                // A nonzero return leaves the box empty rather than filled with the default 0 held
                // in pn.
                if (Program.CANopenMng.ReadVar(NodeID, 0x102082, ref pn) == 0)
                    frm.txtPN.Text = pn.ToString();
                // Shown as unsigned to match the uint parse in btnOK_Click, so a read of -1
                // appears as 4294967295.
                if (Program.CANopenMng.ReadVar(NodeID, 0x102084, ref sn) == 0)
                    frm.txtSN.Text = ((uint)sn).ToString();
                frm.ShowDialog();
            }
        }

        private void btnOK_Click(object sender, EventArgs e)
        {
            int pn;
            uint sn;
            // An empty box or an out-of-range value stops here and keeps the dialog open. Examples
            // are a negative S/N or a P/N above 2147483647.
            if (!int.TryParse(txtPN.Text, out pn) || !uint.TryParse(txtSN.Text, out sn))
            {
                MessageBox.Show("Invalid number", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            int res = Program.CANopenMng.WriteVar(NodeID, 0x102082, pn);
            if (res == 0)
                res = Program.CANopenMng.WriteVar(NodeID, 0x102084, (int)sn);
            if (res != 0)
            {
                MessageBox.Show(MyKLibrary.TCANopenMng.GetCANAbortCodeDescription(res), Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // Only reached when both writes returned 0. Any failure returns earlier and leaves the
            // dialog open for another try.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
