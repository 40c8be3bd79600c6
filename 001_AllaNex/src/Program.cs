using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Reflection;

namespace AllaNex {
    static class Program {
    static string AppName;

        [STAThread]
        static int Main(string[] args) {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Assembly a = Assembly.GetExecutingAssembly();
            FileInfo info = new FileInfo(a.Location);
            UIProcess.StartInfo.FileName = Path.Combine(info.DirectoryName, "nvmdebugger.exe");

            //Check number of arguments
            if (args.Length < 1) {
                return 1;
            }

            //Check and adjust command line
            if (!ProcessCommandLine(args)) {
                return 1;
            }
            
            //Make sure target app exists
            if (string.IsNullOrEmpty(AppName) || !File.Exists(AppName)) {
                return 1;
            }


            // Start Emulator
            if (!stop) {
                UIProcess.StartInfo.Arguments = "-start \"" + AppName + "\"";
            }
            else {
                UIProcess.StartInfo.Arguments = "-stop \"" + AppName + "\"";
            }

            // Arguments pass to firmware
            foreach (string arg in args) {
                UIProcess.StartInfo.Arguments += " " + QuoteArgument(arg);
            }
            UIProcess.StartInfo.WorkingDirectory = Environment.CurrentDirectory;
            UIProcess.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
            // Without a terminal the simulator gets an input of its own, open while it runs (on Windows it has its own console)
            if (Console.IsInputRedirected && Environment.OSVersion.Platform == PlatformID.Unix) {
                UIProcess.StartInfo.UseShellExecute = false;
                UIProcess.StartInfo.RedirectStandardInput = true;
            }

            try {
                UIProcess.Start();
                UIProcess.WaitForExit();
            }
            catch (Exception) {
                MessageBox.Show("Can't start simulator");
                Environment.ExitCode = 1;
                return 1;
            }

            return 0;
        }
        
        /// <summary>
        /// Adjust commandline arguments
        /// </summary>
        /// <param name="args">Argumnets</param>
        /// <returns>true on success</returns>
        static bool ProcessCommandLine(String[] args) {
            for (int i = 0; i < args.Length; i++) {
                //Switches in any case; names and arguments passed on keep theirs
                string arg = args[i].ToLower();

                if (arg == "-load" && i + 1 < args.Length) {
                    //Get next target app name   
                    AppName = args[i + 1];
                    //Remove it from args
                    args[i] = "";
                    args[i + 1] = "";
                    i++; //skip next

                }
                else if (arg == "-session") {
                    i++; //skip next
                }
                else if (!args[i].StartsWith("-")) {
                    AppName = args[i];
                    args[i] = "";
                }
                else if (arg == "-start") {
                    stop = false;
                    args[i] = "";
                }
                else if (arg == "-stop") {
                    stop = true;
                    args[i] = "";
                }
            }

            return true;
        }
        
        private static string QuoteArgument(string arg) {
            if (arg.IndexOf(' ') < 0 && arg.IndexOf('\t') < 0) {
                return arg;
            }
            string escaped = arg.Replace("\"", "\\\"");
            if (escaped.EndsWith("\\")) {
                escaped += "\\";
            }
            return "\"" + escaped + "\"";
        }

        private static Process UIProcess = new Process();
        private static bool stop = false;    
    }
}
