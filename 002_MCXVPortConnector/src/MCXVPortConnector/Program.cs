/*
 * Entry point. It refuses to run beside another copy of itself, then creates the driver, device
 * info and main form, applies command-line switches, loads the device list and runs the form.
 * Static fields hold these objects, and the driver's CANopen manager, so other code can reach
 * them.
 */
using System;
using System.Windows.Forms;
using System.Diagnostics;
using System.IO;
using System.Security.Permissions;
using System.Security.Principal;

namespace MCXVPortConnector
{
    static class Program
    {
        public static MCXVCOMAccess caltatra;
        public static bool EnableSpecialOptions = false;
        public static MyKLibrary.TCANopenMng CANopenMng;
        public static frmMain MainForm;
        public static TMCXDevicesInfo DeviceInfo;
        public static string BiosFilePath;
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            if (ApplicationAlreadyRunning())
            {
                MessageBox.Show("Application already running", System.Reflection.Assembly.GetEntryAssembly().GetName().Name);
                Application.Exit();
                return;
            }
            caltatra = new MCXVCOMAccess();
            DeviceInfo = new TMCXDevicesInfo();
            CANopenMng = caltatra.MyK.CANopenMng;
            MainForm = new frmMain();

            // Switches must match exactly, including case, and unknown arguments are ignored.
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "-debug_logger")
                {
                    frmMain.DebugLogger = true;
                }
                else if (args[i] == "-start")
                {
                    MainForm.Start = true;
                }
                else if (args[i] == "-enablesp")
                {
                    EnableSpecialOptions = true;
                }
            }
            // Bios files come from a folder under the user data path, while devices.ini is read
            // from the program folder. A missing devices.ini only triggers a warning.
            BiosFilePath = LandeTec.TProgramInfo.GetUserDataPath() + "\\bios\\";
            DeviceInfo.BiosFilePath = BiosFilePath;
            DeviceInfo.LoadDevicesIni(Application.StartupPath + "\\devices.ini");
            if (!File.Exists(DeviceInfo.DevicesIniFile))
                MessageBox.Show("Warning: missing devices.ini", Application.ProductName, MessageBoxButtons.OK, MessageBoxIcon.Warning);

            Application.Run(MainForm);
        }
        /// <summary>
        /// Compares the main module names of all processes. Processes whose module can't be read
        /// are skipped, and the count includes this process, so a result above 1 means another copy
        /// is running.
        /// </summary>
        public static bool ApplicationAlreadyRunning()
        {
            Process current = Process.GetCurrentProcess();
            string currentModuleName = current.MainModule.ModuleName;
            int count = 0;
            foreach (Process process in Process.GetProcesses())
            {
                try
                {
                    if (String.Compare(process.MainModule.ModuleName, currentModuleName) == 0)
                        count++;
                }
                catch (Exception)
                {
                }
            }
            if (count > 1)
                return true;
            return false;
        }
    }
}
