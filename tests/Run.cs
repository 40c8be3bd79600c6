/*
 * Starts the programs built into bin/ under mono with all three standard streams redirected. A
 * caller can take the ProcessStartInfo and drive the process itself, or have it run to its end
 * with its exit code, output and error captured. The solution root is found once, when the class
 * is first used. Each test gets a fresh temporary folder as its working directory.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Tests
{
    /// <summary>Runs the built programs of bin/ under Mono, as a user does, in a folder of its own.</summary>
    public sealed class Run
    {
        public static readonly string Root = FindRoot();
        public static readonly string Bin = Path.Combine(Root, "bin");

        public int ExitCode;
        public string Out = "", Err = "";

        public string Text { get { return Out + Err; } }

        /// <summary>
        /// Walks up from the test assembly's folder until it reaches one that holds NvmTools.sln,
        /// and Bin is built from that root.
        /// </summary>
        static string FindRoot()
        {
            var d = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (d != null && !File.Exists(Path.Combine(d.FullName, "NvmTools.sln")))
                d = d.Parent;
            return d.FullName;
        }

        /// <summary>A new empty working folder.</summary>
        public static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "nvmtest_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static ProcessStartInfo Info(string exe, string args, string dir)
        {
            // The program path is quoted so a bin folder with spaces stays one argument; args is
            // appended as given, so callers quote their own values, as the font tests do with the
            // font name.
            var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(Bin, exe) + "\" " + args)
            {
                WorkingDirectory = dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            // MONO_IOMAP=all lets Mono map Windows-style paths, such as backslashes and differing
            // letter case, to files that exist.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            return psi;
        }

        /// <summary>Runs exe (a file of bin/) with args in dir, feeds it input and waits at most timeoutMs.</summary>
        public static Run Exe(string exe, string args, string dir, string input = null, int timeoutMs = 60000)
        {
            using (var p = Process.Start(Info(exe, args, dir)))
            {
                // Both pipes are drained in the background before any input is written, so a child
                // that fills one pipe cannot block while this method waits for it.
                var outTask = p.StandardOutput.ReadToEndAsync();
                var errTask = p.StandardError.ReadToEndAsync();
                if (input != null)
                    p.StandardInput.Write(input);
                p.StandardInput.Close();
                // On timeout the process is killed and the output read so far goes into the
                // exception message.
                if (!p.WaitForExit(timeoutMs))
                {
                    p.Kill();
                    throw new TimeoutException(exe + " " + args + " did not end: " + outTask.Result + errTask.Result);
                }
                return new Run { ExitCode = p.ExitCode, Out = outTask.Result, Err = errTask.Result };
            }
        }
    }
}
