using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace Tests.nvmdebugger
{
    /// <summary>The debugger's console, driven as a user does: a command, then its answer awaited.</summary>
    sealed class Gdb : IDisposable
    {
        /// <summary>The debug XML of app.pk: globals in RAM and ROM, a define, and main (rows 3-7 at 100-119).</summary>
        const string Sym = @"<debug><namespace SrcFile=""main.c"">
 <gvar name=""counter"" address=""16"" ByteSize=""2"" mem=""RAM""><type typename=""signed_short""/></gvar>
 <gvar name=""arr"" address=""32"" ByteSize=""8"" mem=""RAM""><type typename=""Array""><ArrayItem typename=""signed_short"" maxlen=""4""/></type></gvar>
 <gvar name=""version"" address=""0"" ByteSize=""2"" mem=""ROM""><type typename=""signed_short""/></gvar>
 <define name=""LIMIT"">5</define>
 <funct name=""main"" SrcFile=""main.c"" CodeAddress=""100"" CodeSize=""20"" address=""0"" ByteSize=""0""><type typename=""void""/>
  <pvar name=""n"" address=""0"" ByteSize=""2""><type typename=""signed_short""/></pvar>
  <instr CodeAddress=""100"" CodeSize=""4"" SrcRow=""3""/><instr CodeAddress=""104"" CodeSize=""4"" SrcRow=""4""/>
  <instr CodeAddress=""108"" CodeSize=""4"" SrcRow=""5""/><instr CodeAddress=""112"" CodeSize=""4"" SrcRow=""6""/>
  <instr CodeAddress=""116"" CodeSize=""4"" SrcRow=""7""/>
 </funct></namespace></debug>";

        readonly Process p;
        readonly StringBuilder text = new StringBuilder();

        /// <summary>Writes app.pk (120 bytes of code, starting 0x01 0x2C), app.pk.sym and main.c into dir.</summary>
        public static string App(string dir)
        {
            Directory.CreateDirectory(dir);
            var code = new byte[120];
            code[0] = 0x01;
            code[1] = 0x2C;
            File.WriteAllBytes(Path.Combine(dir, "app.pk"), code);
            File.WriteAllText(Path.Combine(dir, "app.pk.sym"), Sym);
            File.WriteAllText(Path.Combine(dir, "main.c"),
                "int counter;\nint arr[4];\nvoid main(int n) {\n  counter = n;\n  counter++;\n  arr[1] = LIMIT;\n  n++;\n}\n");
            return dir;
        }

        public Gdb(string args, string dir, string expect = "(gdb)")
        {
            p = Process.Start(Run.Info("nvmdebugger.exe", args, dir));
            foreach (var r in new[] { p.StandardOutput, p.StandardError })
                new Thread(() => Pump(r)) { IsBackground = true }.Start();
            WaitFor(expect, 0);
        }

        void Pump(StreamReader r)
        {
            var buf = new char[4096];
            int n;
            while ((n = r.Read(buf, 0, buf.Length)) > 0)
                lock (text)
                    text.Append(buf, 0, n);
        }

        public string Text { get { lock (text) return text.ToString(); } }

        /// <summary>Types a command; returns all that follows it once expect has appeared.</summary>
        public string Do(string command, string expect = "(gdb) ")
        {
            int start = Text.Length;
            p.StandardInput.WriteLine(command);
            p.StandardInput.Flush();
            string r = WaitFor(expect, start);
            if (expect == "(gdb) ")
                return r;
            // what comes right after expect (a stop's prompt) belongs to this command, not to the next
            for (int ms = 0, n = -1; ms < 5000 && n != Text.Length; ms += 150)
            {
                n = Text.Length;
                Thread.Sleep(150);
            }
            return Text.Substring(start);
        }

        string WaitFor(string expect, int start)
        {
            for (int ms = 0; ms < 30000; ms += 20)
            {
                string t = Text;
                if (t.IndexOf(expect, start, StringComparison.Ordinal) >= 0)
                    return t.Substring(start);
                Thread.Sleep(20);
            }
            throw new TimeoutException("no \"" + expect + "\" in: " + Text.Substring(start));
        }

        /// <summary>Waits at most ms for the program to end by itself, its input still open.</summary>
        public bool Ends(int ms) { return p.WaitForExit(ms); }

        /// <summary>Ends the input (as quit does) and returns the exit code.</summary>
        public int Exit()
        {
            p.StandardInput.Close();
            if (!p.WaitForExit(30000))
            {
                p.Kill();
                p.WaitForExit();
            }
            return p.ExitCode;
        }

        public void Dispose()
        {
            if (!p.HasExited)
                Exit();
            p.Dispose();
        }
    }
}
