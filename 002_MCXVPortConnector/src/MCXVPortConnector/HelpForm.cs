/*
 * A small window that shows a help text, as TComLog's help picture asks with ShowHelp. One window is
 * reused; each call replaces its text.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace MCXVPortConnector
{
    public class HelpForm : Form
    {
        static HelpForm frm;
        private TextBox txtHelp;

        private HelpForm()
        {
            txtHelp = new TextBox { Name = "txtHelp", Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill, Font = new Font(FontFamily.GenericMonospace, 9f) };
            ClientSize = new Size(560, 360);
            Controls.Add(txtHelp);
            Name = "HelpForm";
            Text = "Help";
        }

        public static void ShowHelp(string Text)
        {
            if (frm == null || frm.IsDisposed)
                frm = new HelpForm();
            frm.txtHelp.Text = Text.Replace("\r\n", "\n").Replace("\n", Environment.NewLine);
            frm.Show();
            frm.BringToFront();
        }
    }
}
