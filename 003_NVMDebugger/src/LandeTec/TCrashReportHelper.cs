using System;
using System.Threading;
using System.Diagnostics;
using System.Security;
using System.IO;
using System.Windows.Forms;
using System.Reflection;

namespace LandeTec
{
    public class TCrashReportHelper
    {
        /// <summary>
        /// Set this to True to automatically open email application and prefill email with crash report.
        /// </summary>
        public static bool OpenEMailApp = false;
        public static string DestEMail = "support@vendor.example";

        public delegate int TMain(string[] args);

        public static void SetupGlobalExceptionHandler()
        {
            Application.ThreadException += GlobalExceptionHandler;
        }

        #pragma warning disable CS1591, CS1573

        public static void HandleException(Exception ex)
        {
            GlobalExceptionHandler(null, new ThreadExceptionEventArgs(ex));
        }

        public static void GlobalExceptionHandler(object sender, ThreadExceptionEventArgs e)
        {
            string CrashReportPath = TProgramInfo.GetUserDataPath() + System.IO.Path.DirectorySeparatorChar;
            Exception ex = e.Exception;

            // Use culture info for English since variuos currency symbols may end up on disk without preserving exact value
            System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US", false);

            string CrashReportFilename = CrashReportPath + @"crash_report.log";

            // Create string to write to the log.
            string CrashReportText = "";
            CrashReportText += "Crash report created on " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " by ";
            var version = Assembly.GetExecutingAssembly().GetName().Version;
            var changeTimestamp = new FileInfo(Assembly.GetExecutingAssembly().Location).LastWriteTime;
            CrashReportText += Application.ProductName + " v. " + TProgramInfo.GetProgramVersionString(true, false) + " (" + TProgramInfo.GetBuildDate().ToString("yyyy-MM-dd HH:mm:ss") + ")\r\n";
            CrashReportText += "Application path: " + Application.StartupPath + "\r\n";
            CrashReportText += ex.ToString();

            Directory.CreateDirectory(CrashReportPath);

            // Write the string to the log file, replacing any earlier report.
            File.WriteAllText(CrashReportFilename, CrashReportText);

            // Finally, show a message.
            MessageBox.Show("A crash report have been generated into " + CrashReportFilename + "\n\nPlease send this file to " + DestEMail+".", "Application crash!", MessageBoxButtons.OK, MessageBoxIcon.Hand);

            // Open root directory for crash report
            Process.Start(CrashReportPath);

            if (OpenEMailApp)
            {
                try
                {
                    Process.Start("mailto:" + DestEMail + "?subject=Crash%20report&body=" + Uri.EscapeDataString(CrashReportText.Replace("\r\n", "|")));
                }
                catch
                { }
            }

            // Terminate program
            Application.Exit();
        }

        public static int CrashProtectedCall(TMain MainFn, string[] args)
        {
            SetupGlobalExceptionHandler();

            try
            {
                return MainFn(args);
            }
            catch (Exception ex)
            {
                TCrashReportHelper.HandleException(ex);
                return Environment.ExitCode;
            }
        }
    }
}
