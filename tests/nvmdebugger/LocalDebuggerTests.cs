using System;
using System.IO;
using Xunit;

namespace Tests.nvmdebugger
{
    public class LocalDebuggerTests
    {
        static int Count(string text, string s) { return text.Split(new[] { s }, StringSplitOptions.None).Length - 1; }

        [Fact]
        public void ALocalDebuggerCopyTakesOverWithTheSameArguments()
        {
            string dir = Gdb.App(Run.NewDir()), copy = Run.NewDir();
            foreach (string f in Directory.GetFiles(Run.Bin))
                File.Copy(f, Path.Combine(copy, Path.GetFileName(f)));
            File.WriteAllText(Path.Combine(dir, "Simulation_1.dat"), "[Simulator]\nUseLocalDbg=../" + Path.GetFileName(copy) + "\n");
            using (var g = new Gdb("-startedbysim app.pk", dir))
            {
                Assert.Contains("done.", g.Text);            // the copy loaded app.pk
                Assert.Contains("Breakpoint 1 at 0x0068:", g.Do("break main.c:4"));
                Assert.Equal(0, g.Exit());                   // the copy ends, then this one
                // the copy finds itself as the local debugger and runs: one hand-over, one debugger
                Assert.Equal(1, Count(g.Text, "Using local debugger: " + Path.Combine(copy, "nvmdebugger.exe")));
                Assert.Equal(1, Count(g.Text, "mcxdbg v"));
            }
        }
    }
}
