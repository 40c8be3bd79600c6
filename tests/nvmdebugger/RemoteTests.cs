using Xunit;

namespace Tests.nvmdebugger
{
    public class RemoteTests
    {
        [Fact]
        public void RemoteModeDebugsTheControllerThroughItsVirtualCan()
        {
            using (var g = new Gdb("-mcxremotedbg app.pk", Gdb.App(Run.NewDir())))
            {
                Assert.Contains("Remote debugging mode", g.Text);
                Assert.Contains("Breakpoint 1 at 0x0068:", g.Do("break main.c:4"));
                g.Do("run", "main.c:4:0:beg:0x0068");       // the stop comes with the next status poll
                Assert.Contains("300", g.Do("print version"));
                g.Do("set variable counter=258");
                Assert.Contains("258", g.Do("print counter"));
                Assert.Contains("102", g.Do("x/1xh 10"));
                g.Do("next", "main.c:5:0:beg:0x006C");
                g.Do("step", "main.c:6:0:beg:0x0070");
                g.Do("run", "main.c:4:0:beg:0x0068");       // the controller is reset: it starts again
            }
        }

        [Fact]
        public void DefinesAreEvaluatedAsExpressions()
        {
            string dir = Gdb.App(Run.NewDir());
            string sym = System.IO.Path.Combine(dir, "app.pk.sym");
            System.IO.File.WriteAllText(sym, System.IO.File.ReadAllText(sym).Replace("<define ",
                "<define name=\"NOT\">~5</define><define name=\"CAT\">\"ab\" + 7</define><define name=\"BIG\">0x100000000</define>"
                + "<define name=\"STR\">\"a\\\\\" + \"\\x41\\xZZ\"</define><define "));
            using (var g = new Gdb("-startedbysim app.pk", dir))
            {
                Assert.Contains("-6", g.Do("output NOT"));
                Assert.Contains("ab7", g.Do("output CAT"));
                Assert.Contains("4294967296", g.Do("output BIG"));
                Assert.Contains("a\\AxZZ", g.Do("output STR"));
            }
        }
    }
}
