/*
 * Tests that the program bridges outside ports to the controller. Modbus frames go over a serial
 * pty and over telnet on port 23, 14-byte CAN frames go over a CAN-to-COM pty, and frames are
 * written to a CAN log file. Proc runs the program as a separate process with the given config,
 * while App hosts it in-process and drives its main form.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Tests.portconnector
{
    [Collection("portconnector")]
    public class BridgeTests
    {
        [Fact]
        public void SerialPortReachesTheControllerAndItsAnswersComeBack()
        {
            using (var p = new Proc())
            {
                var com = p.Pty("com");
                p.Config("<ComPort>" + Path.Combine(p.Dir, "com") + "</ComPort><com485toVcom>2</com485toVcom>");
                p.Start("-start");
                // Function 6 writes 0x1234 to register 20. The Modbus answer to a write echoes the
                // request, 6 bytes plus the 2-byte CRC.
                byte[] write = Modbus.Frame(1, 6, 0, 20, 0x12, 0x34);
                // Retried until the echo arrives, since the bridge may not be serving the pty yet.
                App.Until(() => Modbus.Exchange(com, write, 8).SequenceEqual(write));
                // Reading one register returns the id, the function, the byte count 2, the value
                // and the CRC: 7 bytes.
                Assert.Equal(Modbus.Frame(1, 3, 2, 0x12, 0x34), Modbus.Exchange(com, Modbus.Frame(1, 3, 0, 20, 0, 1), 7));
            }
        }

        [Fact]
        public void TelnetClientReachesTheControllerWhileTheBridgeRuns()
        {
            using (var app = new App())
            {
                var start = (Button)App.Get(app.Main, "btnStart");
                // The first click starts the bridge; the second click, further down, stops it.
                app.Ui(() => start.PerformClick());
                using (var s = Modbus.Telnet())
                {
                    // a telnet client opens with option negotiations (IAC WILL 24, IAC DO 1); a data byte 255 goes doubled both ways
                    Func<byte[], byte[]> iac = f => f.SelectMany(b => b == 255 ? new byte[] { 255, 255 } : new[] { b }).ToArray();
                    byte[] write = iac(Modbus.Frame(1, 6, 0, 21, 0, 255));
                    // The echo of the write is expected at 9 bytes, one more than the 8-byte frame
                    // because of the doubled 255. The negotiation bytes are not echoed.
                    Assert.Equal(write, Modbus.Exchange(s, new byte[] { 255, 251, 24, 255, 253, 1 }.Concat(write).ToArray(), 9));
                    Assert.Equal(iac(Modbus.Frame(1, 3, 2, 0, 255)), Modbus.Exchange(s, Modbus.Frame(1, 3, 0, 21, 0, 1), 8));
                }
                var counters = (Label)App.Get(app.Main, "lblCOM");
                // The counters leave out negotiation and doubling: rx 16 is the two 8-byte
                // requests, and tx 15 is the 8-byte and 7-byte answers.
                App.Until(() => app.Ui(() => counters.Text) == "COM bytes: tx 15, rx 16");
                app.Ui(() => start.PerformClick());
                // Once stopped, nothing listens on port 23.
                Assert.Throws<SocketException>(() => new TcpClient("127.0.0.1", 23));
            }
        }

        [Fact]
        public void CanToComCarriesFramesBothWays()
        {
            using (var p = new Proc())
            {
                var can = p.Pty("can");
                p.Config("<Can2ComPort>" + Path.Combine(p.Dir, "can") + "</Can2ComPort>");
                p.Start("-start");
                // the controller's heartbeat: COB-ID 0x701, standard, 1 byte
                Assert.Equal(new byte[] { 0, 0, 7, 1, 0, 1 }, Modbus.Read(can, 14, 20000).Take(6));
                // an SDO read of its serial number (object 0x102084) from node 5, and the answer
                byte[] read = { 0, 0, 0x40, 0x85, 1, 8, 0x40, 0x20, 0x10, 0x84, 0, 0, 0, 0 };
                can.Write(read, 0, 14);
                byte[] answer = null;
                // Frames are read until one starts with the answer's id bytes, so heartbeats in
                // between are skipped.
                App.Until(() => (answer = Modbus.Read(can, 14)).Take(4).SequenceEqual(new byte[] { 0, 0, 0x82, 0x81 }));
                // The answer's data bytes E9 03 hold 1001 in little-endian order.
                Assert.Equal(new byte[] { 1, 8, 0x43, 0x20, 0x10, 0x84, 0xE9, 3, 0, 0 }, answer.Skip(4));
            }
        }

        [Fact]
        public void CanToComTakesFramesThatComeInPieces()
        {
            using (var p = new Proc())
            {
                var can = p.Pty("can");
                p.Config("<Can2ComPort>" + Path.Combine(p.Dir, "can") + "</Can2ComPort>");
                p.Start("-start");
                // Waits for the first frame, a heartbeat, so the bridge is running before the
                // split write.
                Modbus.Read(can, 14, 20000);
                // two SDO reads from node 5, the second cut after its seventh byte
                byte[] read = { 0, 0, 0x40, 0x85, 1, 8, 0x40, 0x20, 0x10, 0x84, 0, 0, 0, 0 };
                // 21 bytes: one whole frame and the first 7 bytes of the second.
                can.Write(read.Concat(read.Take(7)).ToArray(), 0, 21);
                // The pause makes the pieces arrive as separate reads, so the bridge must join the
                // second frame.
                Thread.Sleep(500);
                can.Write(read, 7, 7);
                int answers = 0;
                // The counter adds one per answer frame seen, and the loop ends only after both
                // reads have been answered.
                App.Until(() => (answers += Modbus.Read(can, 14).Take(4).SequenceEqual(new byte[] { 0, 0, 0x82, 0x81 }) ? 1 : 0) == 2);
            }
        }

        [Fact]
        public void CanLogFileListsTheFrames()
        {
            using (var p = new Proc())
            {
                string file = Path.Combine(p.Dir, "can.log");
                // With CanHideHB false the heartbeats are logged, and time format 2 gives the
                // millisecond stamps the patterns expect.
                p.Config("<TimeFormat>2</TimeFormat><CanLogFile>" + file + "</CanLogFile><CanLogEnabled>true</CanLogEnabled><CanHideHB>false</CanHideHB>");
                p.Start("-start");
                string[] lines = null;
                App.Until(() => File.Exists(file) && (lines = File.ReadAllLines(file)).Length >= 2);
                Assert.Matches(@"^ +\d+ ms Rx 701 \[1\] 00  Heartbeat node 1 state 0$", lines[0]);
                Assert.Matches(@"^ +\d+ ms Rx 701 \[1\] 05  Heartbeat node 1 state 5$", lines[1]);
            }
        }
    }
}
