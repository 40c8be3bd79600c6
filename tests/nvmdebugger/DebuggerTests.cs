using System.IO;
using Xunit;

namespace Tests.nvmdebugger
{
    public class DebuggerTests
    {
        /// <summary>
        /// Two Ctrl-Z characters, the prefix the debugger puts before each annotation line for
        /// front ends.
        /// </summary>
        const string A = "\x1a\x1a";

        [Fact]
        public void LoadsTheAppGivenByTheFileCommandAndReportsAMissingSym()
        {
            string dir = Gdb.App(Run.NewDir());
            // lone.pk has no .sym file beside it, so loading it reports the missing symbol file,
            // and the next file command must still switch to app.pk.
            File.WriteAllBytes(Path.Combine(dir, "lone.pk"), new byte[4]);
            using (var g = new Gdb("-startedbysim", dir))    // no file: the start used to abort
            {
                Assert.Contains("No such file or Directory : lone.pk.sym", g.Do("file lone.pk"));
                string o = g.Do("file app.pk");
                Assert.Contains("Reading symbols from file app.pk.sym...", o);
                Assert.Contains("done.", o);
                Assert.Contains("Breakpoint 1 at 0x0068:", g.Do("break main.c:4"));
            }
        }

        [Fact]
        public void BreakpointsAreSetListedDisabledClearedAndDeleted()
        {
            using (var g = new Gdb("-startedbysim app.pk", Gdb.App(Run.NewDir())))
            {
                g.Do("break main.c:4");
                Assert.Contains("Breakpoint 2 at 0x006C:", g.Do("break main.c:5"));
                g.Do("break main.c:6");
                string o = g.Do("info breakpoints 2");
                Assert.Contains("2\tEnable\t0x006C", o);
                Assert.DoesNotContain("main.c:4", o);
                g.Do("disable break 1");
                Assert.Contains("1\tDisable\t0x0068\t in main at main.c:4", g.Do("info breakpoints"));
                g.Do("enable break 1");
                g.Do("clear 6");
                g.Do("delete 1");
                o = g.Do("info breakpoints");
                Assert.Contains("main.c:5", o);
                Assert.DoesNotContain("main.c:4", o);
                Assert.DoesNotContain("main.c:6", o);

                g.Do("tbreak main.c:7");
                g.Do("run", "main.c:5:0:beg:0x006C");      // the breakpoint on the way stops it first
                g.Do("tbreak main.c:7");
                g.Do("continue", "main.c:7:0:beg:0x0074");
                Assert.Contains("Breakpoint 4 at 0x0074:", g.Do("break 7"));
                // Searches the output of the whole session, so a .NET null-reference message
                // printed by any earlier command fails the test.
                Assert.DoesNotContain("Object reference", g.Text);
            }
        }

        [Fact]
        public void RunStopsAtEachLocationAndShowsTheDisplays()
        {
            string dir = Run.NewDir();
            // The app lives in proj below the working folder, and the debugger is given the
            // relative path proj/app.pk.
            Gdb.App(Path.Combine(dir, "proj"));
            using (var g = new Gdb("-startedbysim " + Path.Combine("proj", "app.pk"), dir))
            {
                g.Do("break main.c:4");
                g.Do("break main.c:6");
                Assert.Contains("Starting program: " + Path.Combine("proj", "app.pk"), g.Do("run", "main.c:4:0:beg:0x0068"));
                Assert.Contains("5\t  counter++;", g.Do("list 5"));    // the source beside the app
                g.Do("display counter");
                Assert.Contains("counter", g.Do("next", "main.c:5:0:beg:0x006C"));
                g.Do("continue", "main.c:6:0:beg:0x0070");
                g.Do("step", "main.c:7:0:beg:0x0074");
                g.Do("until main.c:5", "main.c:5:0:beg:0x006C");
                g.Do("show version");
                Assert.DoesNotContain("Object reference", g.Text);
            }
        }

        [Fact]
        public void ReadsValuesFromTheSimulatorMemory()
        {
            using (var g = new Gdb("-startedbysim app.pk", Gdb.App(Run.NewDir())))
            {
                g.Do("break main.c:4");
                g.Do("run", "main.c:4:0:beg");
                // version lies at ROM address 0, which the test expects to be read from the first
                // two bytes of app.pk, 0x01 0x2C, as big-endian 0x012C = 300; /t prints it as four
                // groups of four bits.
                Assert.Contains("300", g.Do("print version"));
                Assert.Contains("0x012C", g.Do("p/x version"));
                Assert.Contains("0000 0001 0010 1100", g.Do("output /t version"));
                Assert.Contains("5", g.Do("output LIMIT"));
                Assert.Contains("type = Array", g.Do("whatis arr"));
                Assert.Contains("{[0] = 0, [1] = 0, [2] = 0, [3] = 0}", g.Do("p arr"));
                Assert.Contains("#0 0x68 in main (n = 0) at main.c:4", g.Do("bt"));
                Assert.Contains("PC\t0x00000068\t104", g.Do("info registers"));
                Assert.Contains("PC\t0x0068\t104", g.Do("info registers $pc"));
            }
        }

        [Fact]
        public void SetVariableWritesTheMemoryThatIsReadBack()
        {
            using (var g = new Gdb("-startedbysim app.pk", Gdb.App(Run.NewDir())))
            {
                g.Do("break main.c:4");
                g.Do("run", "main.c:4:0:beg");
                g.Do("set variable counter=258");
                Assert.Contains("258", g.Do("print counter"));
                // x takes 10 as 0x10 = 16, counter's address, and 258 = 0x0102 shows as 102.
                Assert.Contains("102", g.Do("x/1xh 10"));
                g.Do("set arr[1]=9");
                Assert.Contains("9", g.Do("p arr[1]"));
                g.Do("set variable n=3");
                Assert.Contains("main (n = 3)", g.Do("bt"));
            }
        }

        [Fact]
        public void ExamineShowsTheMemoryInEachFormat()
        {
            using (var g = new Gdb("-startedbysim app.pk", Gdb.App(Run.NewDir())))
            {
                g.Do("break main.c:4");
                g.Do("run", "main.c:4:0:beg");
                g.Do("set variable counter=258");
                // 258 is stored high byte first, 0x01 then 0x02, printed as two 8-bit binary
                // groups.
                Assert.Contains("0000000100000010", g.Do("x/2tb 10"));
                Assert.Contains("102", g.Do("x/xh 10"));
                g.Do("set variable counter=-1");
                // -1 fills counter's two bytes with 0xFFFF; the 4-byte word at 16 also takes the
                // two zero bytes after it, giving 0xFFFF0000 = 4294901760.
                Assert.Contains("4294901760", g.Do("x/1uw 10"));
            }
        }

        [Fact]
        public void SettingsFolderListHelpLoggingAndQuit()
        {
            string dir = Run.NewDir();
            Gdb.App(Path.Combine(dir, "proj", "app"));
            // Started without an app, so cd and file must find it from the working folder; the log
            // is later checked in this start folder, not in proj/app where cd led.
            using (var g = new Gdb("-startedbysim", dir))
            {
                Assert.Contains("Working directory " + dir, g.Do("pwd"));
                Assert.Contains("Working Directory proj", g.Do("cd proj"));
                Assert.Contains("Working Directory " + Path.Combine("proj", "app"), g.Do("cd app"));
                Assert.Contains("done.", g.Do("file app.pk"));
                Assert.Contains("log enabled", g.Do("set logging on"));
                g.Do("break main.c:4");
                g.Do("run", "main.c:4:0:beg");
                Assert.Contains("5\t  counter++;", g.Do("list 5"));
                Assert.Contains("List of commands:", g.Do("help"));
                // After the prompt changes, every later Do must wait for (nvm) instead of the
                // default (gdb) prompt.
                g.Do("set prompt (nvm)", "(nvm)");
                Assert.Contains("mcxdbg v1.00", g.Do("show version", "(nvm)"));
                Assert.Contains(A + "pre-prompt", g.Do("set annotate 2", "(nvm)"));
                // At annotation level 2 quit's answer ends with the post-prompt annotation; Exit
                // then closes the input and expects exit code 0.
                g.Do("quit", A + "post-prompt");
                Assert.Equal(0, g.Exit());
            }
            // Read after the using block has disposed the debugger, so the log is complete.
            Assert.Contains("Command is : list 5", File.ReadAllText(Path.Combine(dir, "nvmdebugger.log")));
        }

        [Fact]
        public void FrontEndsGetAnnotationsAndMIRecords()
        {
            string dir = Gdb.App(Run.NewDir());
            using (var g = new Gdb("-startedbysim -fullname app.pk", dir))
            {
                g.Do("break main.c:4");
                // With -fullname a stop is reported as the annotation prefix, the absolute source
                // path, the line, column 0, beg and the PC.
                Assert.Contains(A + Path.Combine(dir, "main.c") + ":4:0:beg:0x0068", g.Do("run", "beg:0x0068"));
            }
            using (var g = new Gdb("-startedbysim -annotate=2 app.pk", dir))
            {
                g.Do("break main.c:4");
                Assert.Contains(A + "source " + Path.Combine(dir, "main.c") + ":4:0:beg", g.Do("run", A + "stopped"));
            }
            using (var g = new Gdb("-startedbysim -i mi2 app.pk", dir))
            {
                // In MI mode each command carries a numeric token that is echoed before ^done or
                // ^error, so the token is what Do waits for.
                Assert.Contains("1^done,bkpt={number=\"1\",addr=\"0x0068\"", g.Do("1-break-insert main.c:4", "1^"));
                g.Do("2-exec-run", "*stopped");
                Assert.Contains("frame={level=\"0\",func=\"main\"", g.Do("3-stack-list-frames", "3^"));
                Assert.Contains("4^done,value=\"300\"", g.Do("4-data-evaluate-expression version", "4^"));
                Assert.Contains("numchild=\"4\"", g.Do("5-var-create - * arr", "5^"));
                g.Do("6-exec-next", "6^");
                Assert.Contains("main.c\",line=\"5\"", g.Do("7-stack-list-frames", "7^"));
                // finish from main runs the program to its end, which is reported as an
                // exited-normally stop.
                g.Do("8-exec-finish", "*stopped,reason=\"exited-normally\"");
            }
        }

        [Fact]
        public void AnnotatedFramesGiveTheirPCAndSetAnnotate0EndsTheAnnotations()
        {
            using (var g = new Gdb("-startedbysim -annotate=2 app.pk", Gdb.App(Run.NewDir())))
            {
                g.Do("break main.c:4");
                g.Do("run", A + "stopped");
                // At level 2 each backtrace frame is preceded by a frame-begin annotation with its
                // level and PC.
                Assert.Contains(A + "frame-begin 0 0x68\n", g.Do("bt"));
                g.Do("set annotate 0");
                Assert.DoesNotContain(A, g.Do("bt"));
            }
        }

        [Fact]
        public void CdTakesAFolderWithSpacesInItsName()
        {
            string dir = Run.NewDir();
            Gdb.App(Path.Combine(dir, "my proj"));
            using (var g = new Gdb("-startedbysim", dir))
            {
                // The whole rest of the command line is the folder name, spaces included.
                Assert.Contains("Working Directory my proj\n", g.Do("cd my proj"));
                Assert.Contains("done.", g.Do("file app.pk"));
            }
        }

        [Fact]
        public void NextAfterTheProgramEndedIsRefused()
        {
            using (var g = new Gdb("-startedbysim app.pk", Gdb.App(Run.NewDir())))
            {
                g.Do("run");
                // run with no breakpoints runs main to its end, so next has no program left to
                // step.
                Assert.Contains("Invalid command while application is running.", g.Do("next", "Invalid"));
            }
        }
    }
}
