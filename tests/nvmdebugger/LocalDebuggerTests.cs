/*
 * Checks the hand-over to a local debugger named in Simulation_1.dat and more of the MI interface:
 * breakpoint numbering, the breakpoint limit, and the values of expressions and variable objects.
 * Some of these use structures that the tests add to the symbol file by text replacement. Each
 * test builds its app with Gdb.App and talks to the debugger through Gdb.
 */
using System;
using System.IO;
using Xunit;

namespace Tests.nvmdebugger
{
    public class LocalDebuggerTests
    {
        /// <summary>
        /// Counts the non-overlapping occurrences of s: splitting "a-b-c" at "-" gives 3 pieces, so
        /// the count is 2.
        /// </summary>
        static int Count(string text, string s) { return text.Split(new[] { s }, StringSplitOptions.None).Length - 1; }

        [Fact]
        public void ALocalDebuggerCopyTakesOverWithTheSameArguments()
        {
            string dir = Gdb.App(Run.NewDir()), copy = Run.NewDir();
            foreach (string f in Directory.GetFiles(Run.Bin))
                File.Copy(f, Path.Combine(copy, Path.GetFileName(f)));
            // Both folders sit side by side in the temp folder, so ../ plus the copy's folder
            // name, seen from the app's folder, names the copy of bin/.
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

        [Fact]
        public void MIBreakpointNumbersAreTheOnesShown()
        {
            using (var g = new Gdb("-startedbysim -i mi2 app.pk", Gdb.App(Run.NewDir())))
            {
                g.Do("1-break-insert main.c:4", "1^");
                Assert.Contains("number=\"2\"", g.Do("2-break-insert main.c:5", "2^"));
                g.Do("3-break-insert main.c:6", "3^");
                Assert.Contains("4^done", g.Do("4-break-disable 2", "4^"));
                g.Do("5-exec-run", "*stopped");
                Assert.Contains("line=\"4\"", g.Do("6-stack-list-frames", "6^"));
                g.Do("7-exec-continue", "*stopped");
                Assert.Contains("line=\"6\"", g.Do("8-stack-list-frames", "8^"));
            }
        }

        [Fact]
        public void MIBreakpointThatCannotBeSetGivesAnError()
        {
            string dir = Gdb.App(Run.NewDir()), sym = Path.Combine(dir, "app.pk.sym"), rows = "";
            for (int line = 8; line < 20; line++)
                rows += "<instr CodeAddress=\"" + (88 + 4 * line) + "\" CodeSize=\"4\" SrcRow=\"" + line + "\"/>";
            File.WriteAllText(sym, File.ReadAllText(sym).Replace("</funct>", rows + "</funct>"));
            using (var g = new Gdb("-startedbysim -i mi2 app.pk", dir))
            {
                for (int line = 3; line < 19; line++)
                    g.Do(line + "-break-insert main.c:" + line, line + "^");
                // the debugger holds 16 breakpoints; the 17th is refused
                Assert.Contains("19^error,msg=\"Cannot set break point because no more are allowed.",
                    g.Do("19-break-insert main.c:19", "(gdb)"));
                Assert.Contains("20^done", g.Do("20-break-insert -t main", "(gdb)"));     // ignored, as a client's start sends it
                g.Do("21-exec-run", "*stopped");
                // a temporary breakpoint is set without a number or a line to show
                Assert.Contains("22^done", g.Do("22-break-insert -t " + Path.Combine(dir, "main.c") + ":6", "(gdb)"));
            }
        }

        [Fact]
        public void MIExpressionsAndVariableObjectsGetTheirValues()
        {
            string dir = Gdb.App(Run.NewDir()), sym = Path.Combine(dir, "app.pk.sym");
            // Adds a class Node whose next field is itself a Node, an empty class Empty with a
            // global none of that type, and a parameter p of type Node to main.
            File.WriteAllText(sym, File.ReadAllText(sym)
                .Replace("<gvar name=\"counter\"", "<class name=\"Node\" SrcFile=\"main.c\" ByteSize=\"4\">"
                    + "<ivar name=\"a\" address=\"0\" ByteSize=\"2\"><type typename=\"signed_short\"/></ivar>"
                    + "<ivar name=\"next\" address=\"2\" ByteSize=\"4\"><type typename=\"Node\"/></ivar></class>"
                    + "<class name=\"Empty\" SrcFile=\"main.c\" ByteSize=\"2\"></class>"
                    + "<gvar name=\"none\" address=\"60\" ByteSize=\"2\" mem=\"RAM\"><type typename=\"Empty\"/></gvar>"
                    + "<gvar name=\"counter\"")
                .Replace("</pvar>", "</pvar><pvar name=\"p\" address=\"2\" ByteSize=\"4\"><type typename=\"Node\"/></pvar>"));
            using (var g = new Gdb("-startedbysim -i mi2 app.pk", dir))
            {
                g.Do("1-break-insert main.c:4", "1^");
                g.Do("2-exec-run", "*stopped");
                g.Do("3-stack-list-frames", "3^");
                Assert.Contains("name=\"var1\"", g.Do("4-var-create - * arr", "4^"));
                // $_exitcode has no value while the program has not ended, so it evaluates to
                // void.
                Assert.Contains("5^done,value=\"void\"", g.Do("5-data-evaluate-expression $_exitcode", "5^"));
                Assert.Contains("6^done,value=\"{0, 0, 0, 0}\"", g.Do("6-var-evaluate-expression var1", "6^"));
                Assert.Contains("\"},child={name=\"var1.[1]\"", g.Do("7-var-list-children var1", "7^"));
                Assert.Contains("8^done,value=\"300\"", g.Do("8-data-evaluate-expression \"version\"", "8^"));
                Assert.Contains("9^done,value=", g.Do("9-data-evaluate-expression (counter)", "9^"));
                Assert.Contains("10^done,value=\"{}\"", g.Do("10-data-evaluate-expression none", "10^"));
                // Nested next fields end in {...} instead of expanding without end.
                Assert.Contains("next = {...}}}}}\"", g.Do("11-data-evaluate-expression p", "11^"));
                // Argument values are MI tuples embedded as strings, so their quotes are escaped.
                Assert.Contains("{name=\"p\",value=\"{name=\\\"a\\\",value=\\\"0\\\"}",
                    g.Do("12-stack-list-arguments 1", "12^"));
                g.Do("13-var-create pv * p", "13^");
                Assert.Contains("14^done,value=\"0\"", g.Do("14-var-evaluate-expression pv.next.a", "14^"));
                Assert.Contains("15^done,value=\"0\"", g.Do("15-var-evaluate-expression var1.[1]", "15^"));
                // The error names the expression behind pv, which is p, with the unknown field,
                // not the name of the variable object.
                Assert.Contains("No symbol \\\"p.zz\\\" in current context", g.Do("16-var-evaluate-expression pv.zz", "16^"));
            }
        }
    }
}
