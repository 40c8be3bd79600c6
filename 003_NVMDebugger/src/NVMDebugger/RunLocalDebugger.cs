/*
 * Starts an executable with the given arguments in the current directory, waits for it to exit,
 * and returns its exit code, or -1 if it cannot be started.
 */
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
            if (p != null) p.Dispose();
            p = new Process();
            p.StartInfo.FileName = LocalExe;
            // Arguments with a space or tab are quoted, inner quotes become \", and a trailing
            // backslash is doubled so it does not escape the closing quote. Example: C:\My Dir\
            // becomes "C:\My Dir\\".
            p.StartInfo.Arguments = String.Join(" ", args.Select(a => a.IndexOf(' ') < 0 && a.IndexOf('\t') < 0 ? a : "\"" + a.Replace("\"", "\\\"") + (a.EndsWith("\\") ? "\\" : "") + "\""));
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
                p.Dispose();
                p = null;
            }
            return -1;
        }

    }
}
