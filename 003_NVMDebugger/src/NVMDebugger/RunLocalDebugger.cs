using System;
using System.Linq;
using System.Xml.Serialization;
using System.Diagnostics;

using System.Windows.Forms;

using WebServer;


namespace NVMDebugger
{
    class RunLocalDebugger
    {
        private static Process p;

        public static int RunLocal(string LocalExe, string[] args)
        {
            p = new Process();
            p.StartInfo.FileName = LocalExe;
            p.StartInfo.Arguments = String.Join(" ",  args);
            p.StartInfo.UseShellExecute = false;
            p.StartInfo.RedirectStandardInput = false;
            p.StartInfo.RedirectStandardOutput = false;
            p.StartInfo.WorkingDirectory = Environment.CurrentDirectory;

            try
            {
                p.Start();
                p.WaitForExit();
                return p.ExitCode;
            }
            catch(Exception)
            {
                p = null;
            }
            return -1;
        }

    }
}
