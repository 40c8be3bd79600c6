/*
 * Drives the network browser, CAN spy and inspector tools of the port connector. Each test starts
 * the program in process through App, starts its bridge and polls the simulated node with App.Read
 * and App.Write until the tool shows the expected state. Browser opens the browser and waits for
 * the single node row, Drop and AppPk feed it a file as a drag and drop would, and Inspector fills
 * the watch grid and returns a reader of its value column. The forms live on the program's UI
 * thread, so every control access goes through Invoke or app.Ui. Actions that may raise a message
 * box are posted with BeginInvoke so the test can answer the box itself.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace Tests.portconnector
{
    /// <summary>The CANopen tools on the simulated controller (node 1 of the virtual CAN), with the bridge running.</summary>
    [Collection("portconnector")]
    public class NetworkTests
    {
        /// <summary>
        /// Object addresses of node 1 used by several tests. Turned into strings with ToString,
        /// they appear in decimal, so SN shows as 1056900 in the CAN spy address column.
        /// </summary>
        const int SN = 0x102084, AppID = 0x551389, AppDomain = 0x1F0402, AppControl = 0x1F0502;

        /// <summary>
        /// Opens the browser from the main menu and waits until the scan lists exactly one row, the
        /// only node of the simulated network. nb gives back the form for later menu clicks.
        /// </summary>
        static ListView Browser(App app, out Form nb)
        {
            nb = app.Tool("mnuNetworkBrowser", "TNetworkBrowser");
            var lst = (ListView)App.Get(nb, "lstNetwork");
            App.Until(() => app.Ui(() => lst.Items.Count) == 1);
            return lst;
        }

        /// <summary>Drops file onto the first row of the network browser.</summary>
        static void Drop(Form nb, ListView lst, string file)
        {
            // Posted with BeginInvoke so the caller is not blocked: a drop can raise a message
            // box, which the test then answers with App.Box.
            nb.BeginInvoke(new Action(() =>
            {
                // DragEventArgs takes screen coordinates. A point 5 right and 3 down of the first
                // row's top-left corner is converted from list coordinates so the drop lands on
                // that row.
                Point p = lst.PointToScreen(lst.Items[0].Bounds.Location + new Size(5, 3));
                App.Call(nb, "lstNetwork_DragDrop", lst, new DragEventArgs(new DataObject(DataFormats.FileDrop, new[] { file }), 0, p.X, p.Y, DragDropEffects.Copy, DragDropEffects.Copy));
            }));
        }

        static string AppPk()
        {
            string pk = Path.Combine(Run.NewDir(), "app.pk");
            // Two marker bytes and then 98 zeros make a 100-byte file, the length the download
            // test expects to read back from AppDomain.
            File.WriteAllBytes(pk, new byte[] { (byte)'P', (byte)'K' }.Concat(new byte[98]).ToArray());
            return pk;
        }

        [Fact]
        public void NetworkBrowserShowsTheNodeWithItsIdentity()
        {
            using (var app = new App())
            {
                // With an empty bios folder, the expected row below has no (red) mark on its
                // version, unlike the row in the catalogue test that has a newer bios.
                app.Catalogue(Run.NewDir());
                app.StartBridge();
                // Written before the browser opens so the scan reads 77 into the last column of
                // the row.
                App.Write(1, AppID, 77);
                Form nb;
                ListView lst = Browser(app, out nb);
                Assert.Equal("1 Controller 08|1|Controller 08|5|1.00|080G8042|1001|77", App.Row(lst, 0));
                App.Click(nb, "mnuDetails");
                Assert.Equal(View.LargeIcon, app.Ui(() => lst.View));
                App.Write(1, SN, 2002);
                // Refresh empties the list inside the same UI call, so the count is 0 before the
                // rescan. The row then comes back with the serial number written just before.
                Assert.Equal(0, app.Ui(() => { App.Click(nb, "mnuRefresh"); return lst.Items.Count; }));
                App.Until(() => app.Ui(() => lst.Items.Count) == 1);
                // Sub-item 6 is the serial column, which held 1001 in the row checked above.
                Assert.Equal("2002", app.Ui(() => lst.Items[0].SubItems[6].Text));
            }
        }

        [Fact]
        public void NodeActionsOfTheNetworkBrowser()
        {
            // Started with -enablesp; the test later expects the special options menu to be
            // available.
            using (var app = new App("-enablesp"))
            {
                app.StartBridge();
                Form nb;
                ListView lst = Browser(app, out nb);
                // Several steps below make the row go away (heartbeat off, node id change). select
                // therefore waits for the row to be listed again before selecting it, and the node
                // actions are clicked with it selected.
                Action select = () => { App.Until(() => app.Ui(() => lst.Items.Count) == 1); app.Ui(() => lst.Items[0].Selected = true); };
                select();
                App.Click(nb, "mnuStopApp");
                // Stop and start are checked on the node itself: AppControl reads 0 after stop and
                // 1 after start.
                App.Until(() => App.Read(1, AppControl) == 0);
                App.Click(nb, "mnuStartApp");
                App.Until(() => App.Read(1, AppControl) == 1);

                App.Write(1, 0x101700, 0);       // heartbeat off: the node is no longer alive
                App.Until(() => app.Ui(() => lst.Items.Count) == 0);
                App.Click(nb, "mnuResetHeartbeat");
                select();

                string pk = AppPk();
                Drop(nb, lst, pk);
                // The download is done when AppDomain reads 100, the length of the file, and
                // AppControl is back at 1.
                App.Until(() => App.Read(1, AppDomain) == 100 && App.Read(1, AppControl) == 1);

                // network speed by LSS: the node answers the bit timing, the interface device takes it
                var lss = new List<byte[]>();
                // The bridge is the program's static caltatra field; its CAN frames are watched
                // through its OnReceivedCANframe event, reached by reflection.
                object bridge = App.Get(App.Type("Program"), "caltatra");
                var ev = bridge.GetType().GetEvent("OnReceivedCANframe");
                // A static method is bound with a first argument, so the delegate is closed over
                // the list. Lss receives lss first and the event's own parameters after it, which
                // makes it match the handler type.
                Delegate h = Delegate.CreateDelegate(ev.EventHandlerType, lss, typeof(NetworkTests).GetMethod("Lss", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
                ev.AddEventHandler(bridge, h);
                select();
                // Invoke rather than BeginInvoke, so the speed is set before the next line reads
                // MyK_CurrSpeed.
                nb.Invoke(new Action(((ToolStripMenuItem)App.Get(nb, "mnuSetNetSpeed")).DropDownItems[2].PerformClick));   // 250 kbps
                Assert.Equal(3, bridge.GetType().GetProperty("MyK_CurrSpeed").GetValue(bridge));
                App.Click(nb, "mnuResetNetSpeed");
                Assert.Equal(6, bridge.GetType().GetProperty("MyK_CurrSpeed").GetValue(bridge));   // 50 kbps
                // Frames arrive on whichever thread raises the event, so they are counted under
                // the same lock Lss adds them under. The test waits for four frames whose first
                // two bytes are 0x13 and 0.
                App.Until(() => { lock (lss) return lss.Count(d => d[0] == 0x13 && d[1] == 0) == 4; });
                // Removed so the handler stops collecting frames for the rest of the test.
                ev.RemoveEventHandler(bridge, h);

                // Calls the context menu's Opening handler directly, as showing the menu would, so
                // its items are updated for the selected node before they are checked or clicked.
                Action menu = () => { select(); nb.Invoke(new Action(() => App.Call(nb, "mnuNetworkBrowser_Opening", null, new System.ComponentModel.CancelEventArgs()))); };
                menu();
                Assert.True(app.Ui(() => ((ToolStripMenuItem)App.Get(nb, "mnuSpecialOptions")).Available));
                // wait false: the click opens a dialog, which is waited for next and filled on its
                // own thread.
                App.Click(nb, "mnuSetPNSN", false);
                Form pn = App.WaitForm("TSetPNandSN_Form");
                pn.Invoke(new Action(() =>
                {
                    Assert.Equal("8042", app.Control<TextBox>(pn, "txtPN").Text);
                    app.Control<TextBox>(pn, "txtPN").Text = "1234";
                    // 4000000000 is above int.MaxValue. Read returns an int, so the assertion
                    // below expects the wrapped value, unchecked((int)4000000000), which is
                    // -294967296.
                    app.Control<TextBox>(pn, "txtSN").Text = "4000000000";
                    app.Control<Button>(pn, "btnOK").PerformClick();
                }));
                Assert.Equal(1234, App.Read(1, 0x102082));
                Assert.Equal(unchecked((int)4000000000), App.Read(1, SN));

                foreach (int id in new[] { 2, 1 })   // to node 2 and back
                {
                    menu();   // the ids in use are disabled
                    // Drop-down item id - 1 is the entry for node id. It is posted with
                    // BeginInvoke because the change ends with a Done! message box that Box
                    // answers.
                    nb.BeginInvoke(new Action(((ToolStripMenuItem)App.Get(nb, "mnuChangeNodeID")).DropDownItems[id - 1].PerformClick));
                    Assert.Equal("Done!", App.Box());
                    // The row comes back named after the new node id. The closure captures the
                    // loop's own id, 2 and then 1.
                    App.Until(() => app.Ui(() => lst.Items.Count == 1 && lst.Items[0].Name == id.ToString()));
                }
            }
        }

        /// <summary>
        /// Handler for the bridge's frame event, with the list bound as first argument. Only frames
        /// with COB-ID 0x7E4 are kept, each data array cloned so the stored copy does not follow
        /// later changes to the passed array.
        /// </summary>
        static void Lss(List<byte[]> lss, uint CobID, bool Extended, byte Len, byte[] Data, byte Error)
        {
            if (CobID == 0x7E4)
                lock (lss)
                    lss.Add((byte[])Data.Clone());
        }

        [Fact]
        public void CanSpyListsTheSdoTrafficWithCounts()
        {
            using (var app = new App())
            {
                app.StartBridge();
                Form spy = app.Tool("mnuCANSpy", "TCANSpy");
                App.Click(spy, "mnuAutoResetUpdateFlag");   // counts add up
                Form nb;
                ListView lst = Browser(app, out nb);
                Drop(nb, lst, AppPk());   // the list is read again once the app is loaded
                var log = (ListView)App.Get(spy, "lstSpyLog");
                // Looks up the log row whose Tag equals the key (the strings built below) and
                // joins its columns with |. It returns null while the row is not logged yet, so
                // Until keeps polling.
                Func<string, string> row = key => spy.Invoke(new Func<string>(() =>
                {
                    ListViewItem i = log.Items.Cast<ListViewItem>().FirstOrDefault(x => (string)x.Tag == key);
                    return i == null ? null : string.Join("|", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
                })) as string;
                // source, dest, address, op, value, recent, count
                App.Until(() => row("127;1;2;" + AppControl) == "127|1|" + AppControl + "|W|1|*|2");
                App.Until(() => row("1;127;1;" + SN) == "1|127|1056900|R|1001|*|2");
                App.Until(() => row("1;127;1;5001") == "1|127|5001|R|0|*|2");
            }
        }

        /// <summary>The inspector watching the rows (node, index, node, index, ...): the value shown in row r.</summary>
        static Func<int, string> Inspector(App app, out Form ins, params string[] rows)
        {
            app.StartBridge();
            Form f = ins = app.Tool("mnuInspector", "TVarBrowser");
            var grd = (DataGridView)App.Get(f, "grdValues");
            f.Invoke(new Action(() =>
            {
                // rows holds node and index pairs, one grid row for each pair; an odd count would
                // index past the end of the array.
                for (int i = 0; i < rows.Length; i += 2)
                    grd.Rows.Add(rows[i], rows[i + 1]);
                App.Call(f, "grdValues_CellEndEdit", grd, new DataGridViewCellEventArgs(1, 0));   // an index edited
            }));
            // Reads column 2 of row r on the form's thread; the result is null while the cell
            // holds no string.
            return r => f.Invoke(new Func<string>(() => grd.Rows[r].Cells[2].Value as string)) as string;
        }

        [Fact]
        public void InspectorWatchesAndWritesVariables()
        {
            using (var app = new App())
            {
                Form ins;
                Func<int, string> value = Inspector(app, out ins, "1", "100", "1", SN.ToString());   // Modbus register 100, the serial number
                // Row 0 starts at 0, and row 1 at the serial number 1001 also seen in the browser
                // test.
                App.Until(() => value(0) == "0" && value(1) == "1001");
                // Writing 55 at 0x550064 must show up in row 0, the row watching index 100.
                App.Write(1, 0x550064, 55);
                App.Until(() => value(0) == "55");
                var grd = (DataGridView)App.Get(ins, "grdValues");
                ins.Invoke(new Action(() =>
                {
                    // Editing the value column of row 1 and ending the edit writes the new value
                    // to the node, where it is read back as 3003.
                    grd.Rows[1].Cells[2].Value = "3003";
                    App.Call(ins, "grdValues_CellEndEdit", grd, new DataGridViewCellEventArgs(2, 1));
                }));
                Assert.Equal(3003, App.Read(1, SN));
            }
        }

        [Fact]
        public void CatalogueGivesModelBiosFileAndLatestVersion()
        {
            string bios = Run.NewDir();
            // mmimyk.cfg names caltatra08.bin as the bios file and 1.40 as its latest version. The
            // bios file itself is 27 bytes of text.
            File.WriteAllText(Path.Combine(bios, "mmimyk.cfg"), "!DOWN caltatra08.bin BIOS CHKC 5\n// caltatra08.bin 1.40\n");
            File.WriteAllText(Path.Combine(bios, "caltatra08.bin"), "BIOS 1.40 of the controller");
            using (var app = new App())
            {
                app.Catalogue(bios);
                app.StartBridge();
                Form nb;
                ListView lst = Browser(app, out nb);
                Assert.Equal("1 Controller 08|1|Controller 08|5|1.00(red)|080G8042|1001|0", App.Row(lst, 0));   // older than 1.40
                string text = Path.Combine(Run.NewDir(), "caltatra08.bin");   // the model's name, but no bios in it
                File.WriteAllText(text, "a text file, not the firmware of a node");
                Drop(nb, lst, text);
                // The drop is rejected with this message box, which Box answers with OK.
                Assert.Equal("Invalid file!", App.Box());
                app.Ui(() => lst.Items[0].Selected = true);
                App.Click(nb, "mnuUpdateBios");   // the model's bios file
                // The update is done when 0x1F0401 reads 27, the length of the bios file written
                // above, and 0x1F0501 reads 1.
                App.Until(() => App.Read(1, 0x1F0401) == 27 && App.Read(1, 0x1F0501) == 1);
            }
        }

        [Fact]
        public void RequestsToAMissingNodeOrObjectEndWithTheirAbortCode()
        {
            using (var app = new App())
            {
                Form ins;
                Func<int, string> value = Inspector(app, out ins, "9", "100", "1", 0x123456.ToString());   // no node 9; no such object in node 1
                // Read failures are shown as text in the value column: a timeout for the missing
                // node, and the object dictionary abort for the missing index.
                App.Until(() => value(0) == "SDO protocol timed out" && value(1) == "Object does not exist in the object dictionary");
            }
        }
    }
}
