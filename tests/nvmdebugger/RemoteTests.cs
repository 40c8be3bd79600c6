/*
 * Covers the remote mode started with -mcxremotedbg, where the same breakpoint, run, step and
 * memory commands used in the simulator tests are checked. It also loads two symbol files shaped
 * differently from the one Gdb.App writes. In one, the defines hold expressions. The other has a
 * function without SrcFile, an array without length and a class built on another.
 */
using System.IO;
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
            string sym = Path.Combine(dir, "app.pk.sym");
            // The new defines go before LIMIT; in the file STR reads "a\\" + "\x41\xZZ".
            File.WriteAllText(sym, File.ReadAllText(sym).Replace("<define ",
                "<define name=\"NOT\">~5</define><define name=\"CAT\">\"ab\" + 7</define><define name=\"BIG\">0x100000000</define>"
                + "<define name=\"STR\">\"a\\\\\" + \"\\x41\\xZZ\"</define><define "));
            using (var g = new Gdb("-startedbysim app.pk", dir))
            {
                // ~5 is -6 in two's complement, a string plus a number concatenates to ab7, and
                // 0x100000000 is 2^32 = 4294967296, beyond 32 bits.
                Assert.Contains("-6", g.Do("output NOT"));
                Assert.Contains("ab7", g.Do("output CAT"));
                Assert.Contains("4294967296", g.Do("output BIG"));
                // \\ gives one backslash, \x41 gives A, and \xZZ, with no hex digits, keeps xZZ
                // without its backslash.
                Assert.Contains("a\\AxZZ", g.Do("output STR"));
            }
        }

        [Fact]
        public void ASymWithAFunctionWithoutSrcFileAnOpenArrayAndADerivedClassLoads()
        {
            string dir = Gdb.App(Run.NewDir());
            // maxlen is empty for arr, and Derived reaches x through an ivar named super of type
            // Base.
            File.WriteAllText(Path.Combine(dir, "app.pk.sym"), @"<debug><namespace SrcFile=""main.c"">
 <class name=""Base"" SrcFile=""main.c"" ByteSize=""2""><ivar name=""x"" address=""0"" ByteSize=""2""><type typename=""signed_short""/></ivar></class>
 <class name=""Derived"" SrcFile=""main.c"" ByteSize=""4""><ivar name=""y"" address=""2"" ByteSize=""2""><type typename=""signed_short""/></ivar>
  <ivar name=""super"" address=""0"" ByteSize=""2""><type typename=""Base""/></ivar></class>
 <gvar name=""obj"" address=""16"" ByteSize=""4"" mem=""RAM""><type typename=""Derived""/></gvar>
 <gvar name=""arr"" address=""32"" ByteSize=""8"" mem=""RAM""><type typename=""Array""><ArrayItem typename=""signed_short"" maxlen=""""/></type></gvar>
 <funct name=""main"" CodeAddress=""100"" CodeSize=""20"" address=""0"" ByteSize=""0""><type typename=""void""/>
  <instr CodeAddress=""100"" CodeSize=""4"" SrcRow=""3""/><instr CodeAddress=""104"" CodeSize=""4"" SrcRow=""4""/>
 </funct></namespace></debug>");
            using (var g = new Gdb("-startedbysim app.pk", dir))
            {
                Assert.Contains("main.c, line 4.", g.Do("break main.c:4"));    // the file of the namespace
                g.Do("set variable obj.x=7");
                g.Do("set variable obj.y=9");
                Assert.Contains("{y = 9, x = 7}", g.Do("print obj"));         // its own fields and those of its base
            }
        }
    }
}
