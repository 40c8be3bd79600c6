/*
 * Checks the -start option: run as a process it answers Modbus over telnet, and run in process it
 * warns of devices.ini yet shows Running.
 */
using System.Windows.Forms;
using Xunit;

namespace Tests.portconnector
{
    [Collection("portconnector")]
    public class StartTests
    {
        [Fact]
        public void StartReadsDevicesIniOpensTheWindowAndStartsTheBridge()
        {
            using (var p = new Proc())
            {
                p.Start("-start");
                // A Modbus read of one register: the 7-byte reply is address 1, function 3, byte
                // count 2, value 0 and a 2-byte CRC.
                using (var s = Modbus.Telnet())
                    Assert.Equal(Modbus.Frame(1, 3, 2, 0, 0), Modbus.Exchange(s, Modbus.Frame(1, 3, 0x13, 0x89, 0, 1), 7));
            }
        }

        [Fact]
        public void MissingDevicesIniIsWarned()
        {
            using (var app = new App("-start"))
            {
                Assert.Equal("Warning: missing devices.ini", app.Warning);
                Assert.Equal("Running", app.Ui(() => ((Label)App.Get(app.Main, "lblStatus")).Text));
            }
        }
    }
}
