using System;
using System.Collections;
using System.IO;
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
                foreach (string cmd in new[] { "$mb 1 6 10 4660", "$mb 1 6 11 0x10", "$mb 1 3 10 2", "hello" })
                {
                    int n = count();
                    log.Invoke(new Action(() => { box.Text = cmd; App.Call(log, "txtSendCom_KeyPress", box, new KeyPressEventArgs('\r')); }));
                    App.Until(() => count() >= n + (cmd == "hello" ? 1 : 2));   // the command, and the controller's answer
                }
                var stats = (DataGridView)App.Get(log, "grdStats");
                Func<string> node1 = () => (string)log.Invoke(new Func<string>(() => (string)stats.Rows[1].Cells[1].Value));
                App.Until(() => app.Ui(() => stats.RowCount) == 2);
                Assert.StartsWith("Read/Write: 3, Timeout: 0,", node1());

                string file = Path.Combine(Run.NewDir(), "com.log");
                App.Until(() => app.Ui(() => ((DataGridView)App.Get(log, "grdLog")).RowCount) == 7);
                log.Invoke(new Action(() => { ((Control)App.Get(log, "grdLog")).Refresh(); App.Call(log, "SaveLog", file); }));   // rows are decoded as they are drawn
                string text = File.ReadAllText(file);
                Assert.Contains("01 06 00 0A 12 34 ", text);
                Assert.Contains("| MBW: id=1 addr=10 val=4660|", text);
                Assert.Contains("| MBRA: id=1 val=4660|", text);

                log.Invoke(new Action(() => { App.Call(log, "ResetLogAndStatistics"); App.Call(log, "LoadLog", file); }));
                Assert.Equal(7, count());
                Assert.StartsWith("Read/Write: 3, Timeout: 0,", node1());

                log.Invoke(new Action(() => App.Call(log, "picHelpCom_Click", null, EventArgs.Empty)));
                Form help = App.WaitForm("HelpForm");
                Assert.Contains("$mb <ident> 0x06 <addr> <val1>", help.Invoke(new Func<string>(() => help.Controls[0].Text)) as string);
            }
        }
    }
}
