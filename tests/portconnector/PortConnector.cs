using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests.portconnector
{
    /// <summary>The port connector's tests share its ports (telnet 23) and its statics: one at a time.</summary>
    [CollectionDefinition("portconnector", DisableParallelization = true)]
    public class PortConnectorCollection { }

    /// <summary>
    /// The port connector run in the test process: its Program.Main on a UI thread of its own, the forms
    /// driven through Invoke. Its settings are kept in a folder of the test run. Application.StartupPath is the test host's, where no devices.ini is: each
    /// start shows the program's warning, which is kept in Warning and closed.
    /// </summary>
    sealed class App : IDisposable
    {
        static readonly Assembly Exe = Load();
        // every bridge stays referenced: a finalized MCXVCOMAccess would stop the running one
        static readonly List<object> Bridges = new List<object>();
        public readonly Form Main;
        public readonly string Warning;
        readonly Thread ui;

        static Assembly Load()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Run.NewDir());
            AppDomain.CurrentDomain.AssemblyResolve += (s, e) =>
            {
                string f = Path.Combine(Run.Bin, new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(f) ? Assembly.LoadFrom(f) : null;
            };
            return Assembly.LoadFrom(Path.Combine(Run.Bin, "MCXVPortConnector.exe"));
        }

        public static Type Type(string name) { return Exe.GetType("MCXVPortConnector." + name); }

        public static object Get(object o, string name)
        {
            Type t = o as Type ?? o.GetType();
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            for (; t != null; t = t.BaseType)
            {
                FieldInfo f = t.GetField(name, all);
                if (f != null)
                    return f.GetValue(o is Type ? null : o);
            }
            throw new MissingFieldException(name);
        }

        public static object Call(object o, string name, params object[] args)
        {
            Type t = o as Type ?? o.GetType();
            return t.GetMethod(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(o is Type ? null : o, args);
        }

        public App(params string[] args) : this(false, args) { }

        /// <summary>Starts the program with args, with the settings of the last run or (keepSettings false) none.</summary>
        public App(bool keepSettings, params string[] args)
        {
            if (!keepSettings)
                File.Delete(Path.Combine(Environment.GetEnvironmentVariable("XDG_CONFIG_HOME"), Application.ProductName, "MCXVPortConnector.cfg"));
            MethodInfo main = Type("Program").GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static);
            ui = new Thread(() => main.Invoke(null, new object[] { args })) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Form box = WaitForm("MessageBoxForm");
            Warning = (string)Get(box, "msgbox_text");
            box.Invoke(new Action(box.Close));
            Main = WaitForm("frmMain");
            Bridges.Add(Get(Type("Program"), "caltatra"));
        }

        public static Form WaitForm(string typeName)
        {
            Form f = null;
            // loaded and shown (Mono's Form raises Shown after Load)
            Until(() => (f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.GetType().Name == typeName && (bool)Get(x, "shown_raised"))) != null);
            return f;
        }

        public static void Until(Func<bool> done, int timeoutMs = 15000)
        {
            var sw = Stopwatch.StartNew();
            while (!done())
            {
                if (sw.ElapsedMilliseconds > timeoutMs)
                    throw new TimeoutException();
                Thread.Sleep(50);
            }
        }

        public T Ui<T>(Func<T> f) { return (T)Main.Invoke(f); }
        public void Ui(Action a) { Main.Invoke(a); }

        public T Control<T>(Form f, string name) where T : Control { return (T)f.Controls.Find(name, true)[0]; }

        /// <summary>Clicks menu item name of the main window (without waiting: it may open a dialog).</summary>
        public void Menu(string name) { Main.BeginInvoke(new Action(((ToolStripItem)Get(Main, name)).PerformClick)); }

        /// <summary>Clicks item name of form f (wait false: without waiting, it may open a dialog).</summary>
        public static void Click(Form f, string name, bool wait = true)
        {
            Action a = ((ToolStripItem)Get(f, name)).PerformClick;
            if (wait) f.Invoke(a); else f.BeginInvoke(a);
        }

        /// <summary>Opens the tool of menu item name: its form once shown.</summary>
        public Form Tool(string name, string type) { Menu(name); return WaitForm(type); }

        public void StartBridge() { Ui(() => ((Button)Get(Main, "btnStart")).PerformClick()); }

        /// <summary>The device catalogue as Main reads it beside the exe with MONO_IOMAP: bin/devices.ini, and the bios folder bios.</summary>
        public void Catalogue(string bios)
        {
            object di = Get(Type("Program"), "DeviceInfo");
            Ui(() =>
            {
                Type("Program").GetField("BiosFilePath").SetValue(null, bios + "/");
                di.GetType().GetField("BiosFilePath").SetValue(di, bios + "/");
                Call(di, "LoadDevicesIni", Path.Combine(Run.Bin, "devices.ini"));
            });
        }

        /// <summary>Object address of a node, read through the program's CANopen manager (an abort code comes negated).</summary>
        public static int Read(int node, int address)
        {
            object mng = Get(Type("Program"), "CANopenMng");
            var args = new object[] { node, address, 0 };
            int res = (int)mng.GetType().GetMethod("ReadVar").Invoke(mng, args);
            return res == 0 ? (int)args[2] : -res;
        }

        public static void Write(int node, int address, int value)
        {
            object mng = Get(Type("Program"), "CANopenMng");
            mng.GetType().GetMethod("WriteVar", new[] { typeof(int), typeof(int), typeof(long) }).Invoke(mng, new object[] { node, address, (long)value });
        }

        /// <summary>Waits for a message box, answers it and returns its text.</summary>
        public static string Box(DialogResult answer = DialogResult.OK)
        {
            Form box = WaitForm("MessageBoxForm");
            string text = (string)Get(box, "msgbox_text");
            box.Invoke(new Action(() => box.DialogResult = answer));
            Until(() => !Application.OpenForms.Cast<Form>().Contains(box));
            return text;
        }

        /// <summary>The texts of the columns of a row of a list (red ones marked).</summary>
        public static string Row(ListView l, int i)
        {
            return (string)l.Invoke(new Func<string>(() => i >= l.Items.Count ? null : string.Join("|", l.Items[i].SubItems.Cast<ListViewItem.ListViewSubItem>()
                .Select(s => s.Text + (s.ForeColor == System.Drawing.Color.Red ? "(red)" : "")))));
        }

        public void Dispose()
        {
            Ui(() =>
            {
                foreach (Form f in Application.OpenForms.Cast<Form>().Reverse().ToList())
                    f.Close();   // the tools too: the process goes on after the main window
            });
            ui.Join(20000);
        }
    }

    /// <summary>The port connector started as a user does, from bin/, with a home of its own.</summary>
    sealed class Proc : IDisposable
    {
        public readonly string Dir = Run.NewDir();
        readonly List<Process> procs = new List<Process>();

        /// <summary>Settings of the main window: elements of its TConfig (the rest keeps its defaults).</summary>
        public void Config(string elements)
        {
            string d = Path.Combine(Dir, ".config", "MCXVPortConnector");
            Directory.CreateDirectory(d);
            File.WriteAllText(Path.Combine(d, "MCXVPortConnector.cfg"), "<TConfig>" + elements + "</TConfig>");
        }

        /// <summary>A pseudo-terminal pair: the program opens Dir/name, the test the stream returned.</summary>
        public FileStream Pty(string name)
        {
            string a = Path.Combine(Dir, name), b = a + ".peer";
            procs.Add(Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + a + " pty,raw,echo=0,link=" + b) { UseShellExecute = false }));
            App.Until(() => File.Exists(a) && File.Exists(b));
            return new FileStream(b, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
        }

        public void Start(string args)
        {
            ProcessStartInfo psi = Run.Info("MCXVPortConnector.exe", args, Dir);
            psi.EnvironmentVariables["HOME"] = Dir;
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Dir, ".config");
            psi.EnvironmentVariables["LD_PRELOAD"] = Path.Combine(Run.Bin, "libserialpty.so");
            procs.Add(Process.Start(psi));
        }

        public void Dispose()
        {
            foreach (Process p in procs)
            {
                if (!p.HasExited)
                    p.Kill();
                p.WaitForExit(5000);
            }
        }
    }

    static class Modbus
    {
        /// <summary>The frame of bytes b with its CRC.</summary>
        public static byte[] Frame(params int[] b)
        {
            var f = b.Select(x => (byte)x).ToList();
            ushort crc = 0xFFFF;
            foreach (byte x in f)
            {
                crc ^= x;
                for (int j = 0; j < 8; j++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            f.Add((byte)crc);
            f.Add((byte)(crc >> 8));
            return f.ToArray();
        }

        /// <summary>Writes request to s and reads n bytes back (what came within the timeout).</summary>
        public static byte[] Exchange(Stream s, byte[] request, int n)
        {
            s.Write(request, 0, request.Length);
            s.Flush();
            return Read(s, n);
        }

        public static byte[] Read(Stream s, int n, int timeoutMs = 3000)
        {
            var got = new List<byte>();
            var buf = new byte[n];
            var sw = Stopwatch.StartNew();
            while (got.Count < n && sw.ElapsedMilliseconds < timeoutMs)
            {
                var t = s.ReadAsync(buf, 0, n - got.Count);
                if (!t.Wait(timeoutMs))
                    break;
                got.AddRange(buf.Take(t.Result));
            }
            return got.ToArray();
        }

        /// <summary>A telnet connection to the port connector, once it listens.</summary>
        public static NetworkStream Telnet()
        {
            TcpClient c = null;
            App.Until(() =>
            {
                try { c = new TcpClient("127.0.0.1", 23); return true; }
                catch (SocketException) { return false; }
            });
            return c.GetStream();
        }
    }
}
