/*
 * Tests the AllaNex launcher, the simulator window and the library behind them, each in a fresh
 * folder prepared by Gdb.App. Launch and End start and stop the launcher as a user would, and
 * WaitActive follows the Active value written to Simulation_1.dat. Lit reads the display picture
 * of a Window. The window tests act on controls through Window and wait with WaitFor, because
 * inputs reach the outputs and the display only after a delay.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml;
using Tests.nvmdebugger;
using Xunit;

namespace Tests.simulator
{
    public class SimulatorTests
    {
        /// <summary>Waits for [Run] Active=value in dir's Simulation_1.dat: 1 once the window is open.</summary>
        static void WaitActive(string dir, string value)
        {
            // Polls every 100 ms for up to 30 s. A match on the text Active=1 does not accept a
            // stale Active=-1.
            string f = Path.Combine(dir, "Simulation_1.dat");
            for (int ms = 0; ms < 30000; ms += 100)
            {
                if (File.Exists(f) && File.ReadAllText(f).Contains("Active=" + value))
                    return;
                Thread.Sleep(100);
            }
            throw new TimeoutException("no Active=" + value + " in " + f);
        }

        /// <summary>Starts the launcher on app in dir, its input at end as without a terminal; output: all it and the simulator print.</summary>
        static Process Launch(string dir, out Task<string> output, string app = "app.pk")
        {
            Process p = Process.Start(Run.Info("AllaNex.exe", app, dir));
            // stdin is closed at once, so the launcher sees end of input as it would without a
            // terminal. stdout is gathered into output, and stderr is read and dropped so that
            // neither pipe fills up.
            p.StandardInput.Close();
            output = p.StandardOutput.ReadToEndAsync();
            p.StandardError.ReadToEndAsync();
            return p;
        }

        /// <summary>Ends what Launch started, as the user does: AllaNex -stop.</summary>
        static void End(Process p, string dir, string app = "app.pk")
        {
            // Stops through a second launcher run with -stop, then kills the first process if it
            // has not exited within 30 s.
            Run.Exe("AllaNex.exe", "-stop " + app, dir);
            if (!p.WaitForExit(30000))
                p.Kill();
        }

        /// <summary>Is the display pixel (x, y) of the window lit?</summary>
        static bool Lit(Window w, int x, int y)
        {
            // Display pixel (x, y) is sampled at picture pixel (2x+1, 2y+1), e.g. (4, 42) at (9,
            // 85). A red value above 128 counts as lit.
            return ((Bitmap)w.Get<PictureBox>("picDisplay").Image).GetPixel(x * 2 + 1, y * 2 + 1).R > 128;    // white, not blue
        }

        [Fact]
        public void TheLauncherOpensTheWindowWithTheAppAndWaitsForIt()
        {
            string dir = Run.NewDir();
            Gdb.App(Path.Combine(dir, "Apps"));     // a path with capitals
            // Asked with a lower-case apps/, the launcher exits with 1, because the folder was
            // made as Apps.
            Assert.Equal(1, Run.Exe("AllaNex.exe", "apps/app.pk", dir).ExitCode);
            File.WriteAllText(Path.Combine(dir, "Simulation_1.dat"), "[Run]\nActive=-1\n");    // left by an earlier stop
            Task<string> output;
            Process p = Launch(dir, out output, "Apps/app.pk");
            try
            {
                WaitActive(dir, "1");
                Assert.False(p.WaitForExit(3000));    // the simulator runs on, its launcher's input at end
            }
            finally
            {
                // Called in finally so the simulator is stopped even when an assertion fails. The
                // output is read only after it ends.
                End(p, dir, "Apps/app.pk");
            }
            Assert.Contains("mcxdbg v1.00", output.Result);     // the simulator loaded app.pk
            Assert.Contains("done.", output.Result);
        }

        [Fact]
        public void StopClosesTheWindowAndTheLauncherReturns()
        {
            string dir = Gdb.App(Run.NewDir());
            Task<string> output;
            Process p = Launch(dir, out output);
            try
            {
                WaitActive(dir, "1");
                // -stop succeeds with exit code 0, and the waiting launcher then exits with 0 as
                // well.
                Assert.Equal(0, Run.Exe("AllaNex.exe", "-stop app.pk", dir).ExitCode);
                Assert.True(p.WaitForExit(30000));
                Assert.Equal(0, p.ExitCode);
            }
            finally
            {
                End(p, dir);
            }
        }

        [Fact]
        public void TheLauncherPassesAPathWithASpaceWhole()
        {
            string parent = Run.NewDir(), dir = Gdb.App(Path.Combine(parent, "my apps"));
            Task<string> output;
            // The app path is quoted so the space in my apps stays inside one argument. --cd names
            // the folder the simulator is to work in, which is where WaitActive looks.
            Process p = Launch(parent, out output, "\"" + Path.Combine(dir, "app.pk") + "\" \"--cd=" + dir + "\"");
            try
            {
                WaitActive(dir, "1");     // the simulator went to that folder
            }
            finally
            {
                End(p, dir);
            }
        }

        [Fact]
        public void KeysAndInputsOfTheWindowReachTheLibraryWhoseOutputsAndDisplayItShowsAndKeepsForItsNextStart()
        {
            string dir = Gdb.App(Run.NewDir());
            using (var w = new Window(dir))
            {
                // Key U is held down with the mouse while a digital and an analog input are set.
                w.Mouse("U", true);
                w.Do(() => ((CheckBox)w.Find("DI1")).Checked = true);
                w.Do(() => w.Get<NumericUpDown[]>("numAI")[1].Value = 500);
                // All outputs are awaited in one condition because they arrive at different times;
                // the message tells what was expected.
                w.WaitFor(() => ((CheckBox)w.Find("DO1")).Checked && w.Find("AO2 ---: 500") != null
                    && w.Get<Label[]>("lblLed")[0].BackColor == Color.Lime && w.Find("Key LEDs: 01") != null
                    && Lit(w, 0, 0) && Lit(w, 0, 9) && Lit(w, 4, 42) && !Lit(w, 4, 41)
                    && w.Get<TextBox>("txtLog").Text.Contains("key U pressed"), "DO1, AO2, LED1, key U and their pixels");
                // Releasing U must clear the pixel at (0, 9) that the key had lit.
                w.Mouse("U", false);
                w.WaitFor(() => !Lit(w, 0, 9) && w.Get<TextBox>("txtLog").Text.Contains("key U released"), "key U released");
            }
            // A new window on the same folder shows DI1 and the second analog input as they were
            // left, so the inputs are kept for the next start.
            using (var w = new Window(dir))
                Assert.True(w.Do(() => ((CheckBox)w.Find("DI1")).Checked && w.Get<NumericUpDown[]>("numAI")[1].Value == 500));
        }

        [Fact]
        public void RecordsKeysAndACheckPointAsATestDefinitionAndTellsAMacroNotSaved()
        {
            string dir = Gdb.App(Run.NewDir());
            using (var w = new Window(dir))
            {
                w.Do(() => ((Button)w.Find("Record macro")).PerformClick());
                w.Mouse("D", true);
                w.WaitFor(() => Lit(w, 21, 9), "key D");
                w.Do(() => ((Button)w.Find("Check point")).PerformClick());
                w.Mouse("D", false);
                w.Do(() => ((Button)w.Find("Stop and save")).PerformClick());
                var xml = new XmlDocument();
                xml.Load(Path.Combine(dir, "macro.xml"));
                // A check point is taken while D is held. The saved steps are the first delay, the
                // key, the check-point image and the release as an empty KeyPressed.
                Assert.Equal(new[] { "Delay", "KeyPressed:D", "MatchUI:MatchUI_1.png", "KeyPressed:" },
                    xml.SelectNodes("/TTestDefinition/TestStepList/Step").Cast<XmlNode>()
                        .Select(s => s["ActionType"].InnerText + (s["ValueS"] == null ? "" : ":" + s["ValueS"].InnerText)));
                // The check-point image keeps the pixel lit by key D, read at (43, 19) as Lit
                // does.
                using (var png = new Bitmap(Path.Combine(dir, "MatchUI_1.png")))
                    Assert.True(png.GetPixel(21 * 2 + 1, 9 * 2 + 1).R > 128);

                // Two clicks on btnRecord start and stop a recording, which is saved to the path
                // in the macro file box.
                Action macro = () => { w.Get<Button>("btnRecord").PerformClick(); w.Get<Button>("btnRecord").PerformClick(); };
                w.Do(macro);    // a second macro in the same window
                xml.Load(Path.Combine(dir, "macro.xml"));
                Assert.Equal("app.pk", xml.SelectSingleNode("//Device/PkFileName").InnerText);
                // A second macro saved in the same window must still list one Device.
                Assert.Equal(1, xml.SelectNodes("//Device").Count);
                // A folder named folder.xml cannot be written as a file, so the save fails and the
                // window logs it.
                string folder = Directory.CreateDirectory(Path.Combine(dir, "folder.xml")).FullName;
                w.Do(() => w.Get<TextBox>("txtMacroFile").Text = folder);
                w.Do(macro);
                w.WaitFor(() => w.Get<TextBox>("txtLog").Text.Contains("Macro not saved: " + folder), "macro not saved");
            }
        }

        [Fact]
        public void TheDebuggerOpensTheWindowBesideItsPromptAndEndsWithIt()
        {
            string dir = Gdb.App(Run.NewDir());
            using (var g = new Gdb("app.pk", dir))
            {
                WaitActive(dir, "1");
                g.Do("break main.c:4");
                g.Do("run", "main.c:4:0:beg");
                Run.Exe("AllaNex.exe", "-stop app.pk", dir);     // closes the window as its close box does
                // The debugger ends within 30 s once its window is closed.
                Assert.True(g.Ends(30000));
            }
        }

        [Fact]
        public void APt1000InputIsSentAsTheResistanceOfItsTable()
        {
            // AIScaledInput1=7 applies a table to input 1, so the value 255 is sent as a
            // resistance.
            using (var w = new Window(Gdb.App(Run.NewDir()), "[Simulator]\nSimulatePhysicalIO=1\n[IOSettings]\nAIScaledInput1=7\n"))
            {
                w.Do(() => w.Get<NumericUpDown[]>("numAI")[0].Value = 255);    // 25.5 degrees: between 1114.0 and 1118.7 ohm
                w.WaitFor(() => w.Find("AO1 ---: 1116") != null, "AO1 at 1116 ohm");
            }
        }

        [Fact]
        public void ASettingThatIsNoNumberTakesItsDefault()
        {
            using (var w = new Window(Gdb.App(Run.NewDir()), "[Simulator]\nSimulatePhysicalIO=1\n[IOSettings]\nAIScaledInput1=Pt1000\n"))
            {
                // Pt1000 is no number, so the setting falls back to its default and 255 goes out
                // unchanged, unlike the test above with 7.
                w.Do(() => w.Get<NumericUpDown[]>("numAI")[0].Value = 255);    // sent as it is
                w.WaitFor(() => w.Find("AO1 ---: 255") != null, "AO1 at 255");
            }
        }

        [Fact]
        public void ATranslationWithAKeyRepeatedInAnotherCaseStillTranslates()
        {
            // The translator type is found in the assembly that holds the window's NVMDebugger
            // type.
            Type t = Window.Type("NVMDebugger").Assembly.GetType("LandeTec.TFormTranslator");
            object tr = Activator.CreateInstance(t);
            // The language text is pairs separated by tabs, one pair per line, with OPEN repeating
            // Open in another case. SetLanguage returns 1, and Close still translates.
            Assert.Equal(1, t.GetMethod("SetLanguage").Invoke(tr, new object[] { "Open\tApri\nOPEN\tApri\nClose\tChiudi\n", 1 }));
            Assert.Equal("Chiudi", t.GetMethod("TranslateText").Invoke(tr, new object[] { "Close" }));
        }
    }
}
