using System;
using System.Windows.Forms;

namespace NVMDebugger
{
    /// <summary>
    /// The simulator window of the controller, opened by Main unless -startedbysim or -mcxremotedbg is given.
    /// Its panel (display, I/O, keys, application log) is not built yet.
    /// </summary>
    public class TSimulateUI : Form
    {
        /// <summary>
        /// writes a line to the application log of the window
        /// </summary>
        public static void WriteAppLog(string cMsg)
        {
        }
    }
}
