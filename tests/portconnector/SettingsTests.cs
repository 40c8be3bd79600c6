/*
 * Checks that settings made in the port connector's windows survive a restart. Each test changes
 * them under App, which starts with its settings cleared, then starts App(true), which keeps the
 * saved configuration, and reads them back. symlink and unlink come from libc so that a serial
 * port name can be made to exist for the connection dialog and be removed again.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace Tests.portconnector
{
    [Collection("portconnector")]
    public class SettingsTests
    {
        [DllImport("libc")]
        static extern int symlink(string target, string link);
        [DllImport("libc")]
        static extern int unlink(string link);

        /// <summary>
        /// The menu click is posted, and the test waits for the dialog form instead of the click.
        /// </summary>
        static Form OpenCanConfig(App app)
        {
            app.Menu("mnuConnection");
            return App.WaitForm("CanConfig");
        }

        /// <summary>
        /// Reads a form field by name through App.Get, so controls are reached by their field
        /// names.
        /// </summary>
        static T C<T>(Form f, string name) { return (T)App.Get(f, name); }

        [Fact]
        public void ConnectionSettingsStayAfterARestart()
        {
            const string port = "/dev/ttyUSB97";   // a name in the serial port list
            string canlog = Path.Combine(Run.NewDir(), "can.log");
            // The link to /dev/null makes the port name exist while the test runs.
            symlink("/dev/null", port);
            try
            {
                using (var app = new App())
                {
                    Form dlg = OpenCanConfig(app);
                    // All changes are made in one Invoke on the dialog's thread, ending with OK.
                    dlg.Invoke(new Action(() =>
                    {
                        C<ComboBox>(dlg, "txtMyK").SelectedIndex = 1;               // the device found
                        C<ComboBox>(dlg, "txtSpeed").SelectedIndex = 3;             // 250 kbps
                        C<RadioButton>(dlg, "radTimeSSmmm").Checked = true;
                        C<CheckBox>(dlg, "chkEnableFileLog").Checked = true;
                        C<TextBox>(dlg, "txtCanLogFileName").Text = canlog;
                        C<ComboBox>(dlg, "txtCan2ComPort").SelectedItem = port;
                        C<Button>(dlg, "btnOK").PerformClick();
                    }));
                }
                // true keeps the configuration file that the first run saved.
                using (var app = new App(true))
                {
                    app.Ui(() => ((Button)App.Get(app.Main, "btnStart")).PerformClick());   // the device takes the speed
                    Form dlg = OpenCanConfig(app);
                    dlg.Invoke(new Action(() =>
                    {
                        Assert.Equal(1, C<ComboBox>(dlg, "txtMyK").SelectedIndex);
                        Assert.Equal(3, C<ComboBox>(dlg, "txtSpeed").SelectedIndex);
                        Assert.False(C<CheckBox>(dlg, "chkAuto").Checked);
                        Assert.True(C<RadioButton>(dlg, "radTimeSSmmm").Checked);
                        Assert.True(C<CheckBox>(dlg, "chkEnableFileLog").Checked);
                        Assert.Equal(canlog, C<TextBox>(dlg, "txtCanLogFileName").Text);
                        Assert.Equal(port, C<ComboBox>(dlg, "txtCan2ComPort").Text);
                        C<Button>(dlg, "btnCancel").PerformClick();
                    }));
                }
            }
            finally
            {
                // Removed in finally so a failing test leaves no link behind; symlink fails when
                // the link name already exists.
                unlink(port);
            }
        }

        [Fact]
        public void TypedVirtualComNumbersAreUsedAndSaved()
        {
            using (var app = new App())
            {
                object bridge = App.Get(App.Type("Program"), "caltatra");
                // The two virtual COM number boxes of the main window. They are set through Text,
                // as typed, rather than through Value.
                var boxes = new[] { C<NumericUpDown>(app.Main, "numVcom"), C<NumericUpDown>(app.Main, "numVcomMyK") };
                foreach (int n in new[] { 2, 3 })   // typed again after the bridge ran
                {
                    app.Ui(() => { boxes[0].Text = n.ToString(); boxes[1].Text = (n + 4).ToString(); });   // typed into the boxes
                    app.StartBridge();
                    // The bridge keeps the numbers as bytes. Both are widened to int for the
                    // comparison: 2 and 6 on the first pass, 3 and 7 on the second.
                    Assert.Equal(new[] { n, n + 4 }, new[] { (int)(byte)App.Get(bridge, "com485toVcom"), (byte)App.Get(bridge, "comMyKtoVcom") });
                    app.StartBridge();   // stops it
                }
            }
            // After the restart with kept settings, the boxes show the last pair typed, 3 and 7.
            using (var app = new App(true))
                Assert.Equal(new decimal[] { 3, 7 }, app.Ui(() => new[] { C<NumericUpDown>(app.Main, "numVcom").Value, C<NumericUpDown>(app.Main, "numVcomMyK").Value }));
        }
    }
}
