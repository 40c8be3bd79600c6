/*
 * Tests the COM log window while the bridge runs. Commands typed into its box go to the
 * controller, and the window queues each command with its answer and keeps per-node statistics.
 * Its log is saved, loaded and saved again under other time formats, and its help text is checked.
 * The second test shows that a 300-character text command reaches a connected telnet client in one
 * piece, ending in CR LF.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace Tests.portconnector
{
    [Collection("portconnector")]
    public class ComLogTests
    {
        [Fact]
        public void ComLogDecodesTheTrafficSendsCommandsSavesAndLoads()
        {
            using (var app = new App())
            {
                app.Ui(() => ((Button)App.Get(app.Main, "btnStart")).PerformClick());
                app.Menu("mnuComLog");
                Form log = App.WaitForm("TComLog");
                var box = (ComboBox)App.Get(log, "txtSendCom");
                var queue = (IList)App.Get(log, "ComQueue");
                Func<int> count = () => (int)log.Invoke(new Func<int>(() => queue.Count));
                // The $mb commands write 4660 to register 10 and 0x10 to register 11, then read
                // two registers from 10; "hello" is sent as plain text.
                foreach (string cmd in new[] { "$mb 1 6 10 4660", "$mb 1 6 11 0x10", "$mb 1 3 10 2", "hello" })
                {
                    int n = count();
                    log.Invoke(new Action(() => { box.Text = cmd; App.Call(log, "txtSendCom_KeyPress", box, new KeyPressEventArgs('\r')); }));
                    App.Until(() => count() >= n + (cmd == "hello" ? 1 : 2));   // the command, and the controller's answer
                }
                var stats = (DataGridView)App.Get(log, "grdStats");
                Func<string> node1 = () => (string)log.Invoke(new Func<string>(() => (string)stats.Rows[1].Cells[1].Value));
                // Row 1 is node 1's row, which shows the three $mb exchanges.
                App.Until(() => app.Ui(() => stats.RowCount) == 2);
                Assert.StartsWith("Read/Write: 3, Timeout: 0,", node1());

                // saved with the clock time whatever the time format shown, and decoded before its rows are drawn; loaded back
                string file = Path.Combine(Run.NewDir(), "com.log");
                object config = App.Get(App.Type("frmMain"), "Config");
                log.Invoke(new Action(() => App.Call(log, "SaveLog", file)));
                foreach (int format in new[] { 0, 3 })
                {
                    // Each pass loads the file saved by the pass before, then saves it again under
                    // a new time format, so format 0 and format 3 output must both load back.
                    log.Invoke(new Action(() =>
                    {
                        App.Call(log, "ResetLogAndStatistics");
                        App.Call(log, "LoadLog", file);
                        config.GetType().GetField("TimeFormat").SetValue(config, format);
                        App.Call(log, "SaveLog", file);
                    }));
                    // 7 queued items: three commands with their answers, plus the text with no
                    // answer.
                    Assert.Equal(7, count());
                    Assert.StartsWith("Read/Write: 3, Timeout: 0,", node1());
                    string[] lines = File.ReadAllLines(file);
                    Assert.Equal(7, lines.Length);   // each with its time and decoding
                    Assert.All(lines, l => Assert.Matches(@"^\d\d:\d\d:\d\d\.\d{3} ([0-9A-F]{2} )+\| .+\|$", l));
                    // 10 is 00 0A and 4660 is 12 34, followed by the CRC.
                    Assert.Contains(" 01 06 00 0A 12 34 A4 BF | MBW: id=1 addr=10 val=4660|", lines[0]);
                    Assert.EndsWith("| MBRA: id=1 val=4660|", lines[5]);
                }

                log.Invoke(new Action(() => App.Call(log, "picHelpCom_Click", null, EventArgs.Empty)));
                Form help = App.WaitForm("HelpForm");
                Assert.Contains("$mb <ident> 0x06 <addr> <val1>", help.Invoke(new Func<string>(() => help.Controls[0].Text)) as string);
            }
        }

        [Fact]
        public void ALongTextCommandReachesTheTelnetClientWhole()
        {
            using (var app = new App())
            {
                app.Ui(() => ((Button)App.Get(app.Main, "btnStart")).PerformClick());
                using (var s = Modbus.Telnet())
                {
                    // One exchange makes sure the telnet client is connected and served before the
                    // text is sent.
                    Modbus.Exchange(s, Modbus.Frame(1, 3, 0, 20, 0, 1), 7);   // the client is served
                    app.Menu("mnuComLog");
                    Form log = App.WaitForm("TComLog");
                    var box = (ComboBox)App.Get(log, "txtSendCom");
                    string text = new string('a', 300);
                    log.Invoke(new Action(() => { box.Text = text; App.Call(log, "txtSendCom_KeyPress", box, new KeyPressEventArgs('\r')); }));
                    // 302 bytes: the 300 characters, with CR LF added.
                    Assert.Equal(Encoding.ASCII.GetBytes(text + "\r\n"), Modbus.Read(s, 302));
                }
            }
        }
    }
}
