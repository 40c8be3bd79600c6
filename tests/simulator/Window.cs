using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Tests.simulator
{
    /// <summary>
    /// The simulator window of bin/nvmdebugger.exe in the test process, opened as Main opens it: the debugger
    /// with its Simulation_1.dat (here in the test's folder) and its library interface, then the window on a
    /// UI thread of its own. The controls are driven through Invoke, as the user's clicks would be.
    /// </summary>
    sealed class Window : IDisposable
    {
        static readonly Assembly Exe = Assembly.LoadFrom(Path.Combine(Run.Bin, "nvmdebugger.exe"));
        // one debugger and library interface for all: a finalized one would end the library's callbacks
        static readonly object Debugger = NewDebugger();
        public readonly Form Form;
        readonly Thread ui;

        public static Type Type(string name) { return Exe.GetType("NVMDebugger." + name); }

        static object NewDebugger()
        {
            Type t = Type("NVMDebugger");
            object d = Activator.CreateInstance(t);
            Type log = Type("AllaNexInterface").GetNestedType("DllLogWriteHandler");
            t.GetField("m_dllInterface").SetValue(d, Activator.CreateInstance(Type("AllaNexInterface"),
                1, Delegate.CreateDelegate(log, t.GetMethod("DllLogWrite")), false));
            t.GetField("nvmDebugger").SetValue(null, d);
            return d;
        }

        /// <summary>Opens the window for dir/app.pk with the settings ini (text of Simulation_1.dat) and waits until it is shown.</summary>
        public Window(string dir, string ini = "")
        {
            File.WriteAllText(Path.Combine(dir, "Simulation_1.dat"), ini);
            Type g = Type("GlobalProperties");
            g.GetField("SessionID").SetValue(null, 1);
            g.GetField("FileName").SetValue(null, "app.pk");
            g.GetField("PKDirectory").SetValue(null, dir);
            Debugger.GetType().GetField("ini").SetValue(Debugger,
                Activator.CreateInstance(Exe.GetType("LandeTec.TIniFile"), Path.Combine(dir, "Simulation_1.dat")));
            Form = (Form)Activator.CreateInstance(Type("TSimulateUI"));
            var shown = new ManualResetEvent(false);
            Form.Shown += (s, e) => shown.Set();
            ui = new Thread(() => Application.Run(Form)) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            if (!shown.WaitOne(30000))
                throw new TimeoutException("the simulator window did not open");
        }

        public T Get<T>(string field)
        {
            return (T)Form.GetType().GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);
        }

        /// <summary>The control of the window that shows text.</summary>
        public Control Find(string text, Control c = null)
        {
            foreach (Control child in (c ?? Form).Controls)
            {
                if (child.Text == text)
                    return child;
                Control found = Find(text, child);
                if (found != null)
                    return found;
            }
            return null;
        }

        public void Do(Action a) { Form.Invoke(a); }

        public T Do<T>(Func<T> f) { return (T)Form.Invoke(f); }

        /// <summary>Presses (down) or releases the mouse button on the control, as the user does on a key.</summary>
        public void Mouse(string text, bool down)
        {
            Do(() =>
            {
                Control c = Find(text);
                typeof(Control).GetMethod(down ? "OnMouseDown" : "OnMouseUp", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(c, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0) });
            });
        }

        /// <summary>Waits at most 20 s for the window to show what cond asks (checked on its UI thread).</summary>
        public void WaitFor(Func<bool> cond, string what)
        {
            for (int ms = 0; ms < 20000; ms += 50)
            {
                if (Do(cond))
                    return;
                Thread.Sleep(50);
            }
            throw new TimeoutException("the window never showed " + what);
        }

        public void Dispose()
        {
            if (!Form.IsDisposed)
                Do(() => Form.Close());
            ui.Join(10000);
        }
    }
}
