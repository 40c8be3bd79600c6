/*
 * Builds a package with nvmfontc -pk from synthetic VM images, stub resource files and a text XML,
 * then checks the result. It checks the compiled text, the descriptor and the reported sizes; the
 * -info run against device limits, including its .sym and log updates; unpacking; and failure when
 * npackage.exe is not beside the tool. MakePackage is the shared setup. Only the MAIN RAM varies,
 * and the run comes back through the out parameter.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests.nvmfontc
{
    public class PackageTests
    {
        /// <summary>A VM image: '!', RAM at bytes 30-33 and E2P at 34-37 (big-endian), len bytes in all.</summary>
        static void Vm(string dir, string name, int ram, int e2p, int len)
        {
            // Bytes 1 to 29 stay zero, so only the marker and the two header words differ between
            // images.
            byte[] b = new byte[len];
            b[0] = (byte)'!';
            for (int i = 0; i < 4; i++)
            {
                // Shifting by 24, 16, 8 and 0 stores the value big-endian; 1000 gives 00 00 03 E8.
                b[30 + i] = (byte)(ram >> (24 - 8 * i));
                b[34 + i] = (byte)(e2p >> (24 - 8 * i));
            }
            // Filler bytes are the index truncated to a byte, so in the 1500-byte image they wrap
            // every 256 bytes.
            for (int i = 38; i < len; i++)
                b[i] = (byte)i;
            File.WriteAllBytes(Path.Combine(dir, name), b);
        }

        /// <summary>Builds app.pk with nvmfontc -pk in a new folder and returns the folder and the run.</summary>
        static string MakePackage(int mainRam, out Run r)
        {
            string dir = Run.NewDir();
            Vm(dir, "main.o", mainRam, 64, 100);
            Vm(dir, "useri.o", 2000, 32, 1500);
            Vm(dir, "task2.o", 300, 16, 60);
            // Bare resource headers: graph.bin has type 4 and font.bin type 2, each with a count
            // of 0.
            File.WriteAllBytes(Path.Combine(dir, "graph.bin"), new byte[] { 0, 0, 0, 4, 0, 0 });
            File.WriteAllBytes(Path.Combine(dir, "font.bin"), new byte[] { 0, 0, 0, 2, 0, 0, 0, 0 });
            File.WriteAllBytes(Path.Combine(dir, "font_WE.bin"), new byte[] { 0, 0, 0, 2, 0, 0 });
            // The chars file the text entry is compiled against, so C, A and B encode as 0x22,
            // 0x20 and 0x21.
            Nvm.Write(dir, "font_WE.def", "ABC");
            Nvm.Write(dir, "text_EN.xml", "<resources><string_table><string id=\"0\">CAB</string></string_table></resources>");
            Nvm.Write(dir, "pkg.xml", "<resources><package>\n<app file_name=\"main.o\"/>\n<ui file_name=\"useri.o\"/>\n"
                + "<grp file_name=\"graph.bin\"/>\n<font file_name=\"font.bin\"/>\n"
                + "<file file_id=\"22\" file_name=\"task2.o\"/>\n<text lang=\"1\" src=\"text_EN.xml\" font=\"font_WE.bin\"/>\n"
                + "</package></resources>");
            r = Nvm.Ok("-pk -c pkg.xml -o app.pk", dir);
            return dir;
        }

        [Fact]
        public void PackageCompilesTextAndDescriptorAndReportsSizes()
        {
            Run r;
            string dir = MakePackage(1000, out r);

            // the text entry is compiled against font_WE.def; the text and its font get the ids 10 and 11
            Assert.Equal(new byte[] { 0, 0, 0, 3, 0, 1, 0, 8, 3, 0x22, 0x20, 0x21 }, Nvm.Checked(dir, "text_EN.bin").Take(12));
            // descriptor entries: mpx, tbl_id, 0, file_id, 0, assign
            byte[] desc = Nvm.Checked(dir, "desc.bin");
            // The word at byte 4 is the entry count, and the five 6-byte entries starting at byte
            // 16 fill the 30 bytes checked next.
            Assert.Equal(5, Nvm.Word(desc, 4));
            Assert.Equal(new byte[] { 0, 7, 0, 0x21, 0, 9, 0, 6, 0, 0x06, 0, 0, 0, 1, 0, 0x01, 0, 0,
                1, 4, 0, 0x10, 0, 0, 1, 1, 0, 0x11, 0, 0 }, desc.Skip(16).Take(30));
            // The 8 files are desc.bin, the three VM images, graph.bin, font.bin, the compiled
            // text and font_WE.bin.
            Assert.Contains("app.pk: 8 files, 1966 bytes", r.Out);
            Assert.Contains("app.pk:0: note: UI:   e2p=32, ram=2000, rom=6144", r.Out);
            // The MAIN figures sum the three VM headers: e2p 64 + 32 + 16 = 112 and ram 1000 +
            // 2000 + 300 = 3300. rom0 is the 100-byte length of main.o.
            Assert.Contains("app.pk:0: note: MAIN: e2p=112, ram=3300, rom=1734, upload=1966, rom0=100", r.Out);
        }

        [Fact]
        public void PackageInfoChecksDevicesAndUpdatesSymAndLog()
        {
            Run r;
            string dir = MakePackage(20000, out r);
            // A .sym file with a stale RamSize and an empty log, both of which the -info run is
            // expected to update.
            Nvm.Write(dir, "app.pk.sym", "<bininfo>\n    <RamSize>0</RamSize>\n</bininfo>\n");
            Nvm.Write(dir, "debug.log", "");

            // nvm08 has 16384 bytes of RAM: too few for the MAIN tasks; the UI fits mmigrs01
            r = Run.Exe("nvmfontc.exe", "-pk -info -march=nvm08 -march=mmigrs01 -c app.pk", dir);
            Assert.Equal(1, r.ExitCode);
            // 20000 + 2000 + 300 = 22300 bytes of RAM is the total that fails on nvm08.
            Assert.Contains("app.pk:0: note: MAIN: e2p=112, ram=22300,", r.Out);
            Assert.Contains("app.pk:0: error: Can't run on nvm08", r.Out);
            // No error or note names mmigrs01, since the UI fits it.
            Assert.DoesNotContain("mmigrs01", r.Out);
            string sym = File.ReadAllText(Path.Combine(dir, "app.pk.sym"));
            Assert.Contains("<bininfo>\n    <RamSize>22300</RamSize>\n    <PersistentSize>112</PersistentSize>\n", sym);
            Assert.Contains("    <UI_RomSize>6144</UI_RomSize>\n</bininfo>", sym);
            Assert.Contains("app.pk:0: note: UI:   e2p=32, ram=2000, rom=6144", File.ReadAllText(Path.Combine(dir, "debug.log")));
        }

        [Fact]
        public void UnpackWritesEachFileAndListsTheDescriptor()
        {
            Run r;
            string dir = MakePackage(1000, out r);
            r = Nvm.Ok("-unpk app.pk", dir);
            // Each unpacked file is named u_ followed by its low id byte, and VM files also show
            // the RAM and E2P from their headers.
            Assert.Contains("File 0x001F5002: type=VM  saved as u_02.bin, 100 bytes, RAM:1000, E2P:64", r.Out);
            // Each string gives the file id in hex, a space and the source file, so the id is
            // f.Remove(2) and the name f.Substring(3).
            foreach (string f in new[] { "fe desc.bin", "02 main.o", "21 useri.o", "06 graph.bin", "01 font.bin", "22 task2.o",
                "10 text_EN.bin", "11 font_WE.bin" })
                Assert.Equal(File.ReadAllBytes(Path.Combine(dir, f.Substring(3))), File.ReadAllBytes(Path.Combine(dir, "u_" + f.Remove(2) + ".bin")));

            r = Nvm.Ok("-unpk -info app.pk", dir);
            // 14 bytes is the 8-byte header, the length byte, 3 codes and the 2-byte checksum.
            Assert.Contains("File 0x005FFF10: type=TXT, 14 bytes", r.Out);
            Assert.Contains("MPX1:   00, 11, 00, 00, 10, 00, 06, 21, ", r.Out);
            Assert.Contains("3:  tbl_id=4  assign=0 mpx=1  file_id=0x10", r.Out);
            // A file that is not a package gives this message.
            Assert.Contains("Invalid PK file.", Run.Exe("nvmfontc.exe", "-unpk pkg.xml", dir).Out);
        }

        [Fact]
        public void PackageWithoutNpackageFails()
        {
            // nvmfontc alone in a folder of its own, without npackage.exe beside it
            string dir = Run.NewDir(), tool = Path.Combine(dir, "tool");
            Directory.CreateDirectory(tool);
            // Only the DLLs and nvmfontc.exe are copied, so npackage.exe is absent from the tool
            // folder.
            foreach (string f in Directory.GetFiles(Run.Bin, "*.dll").Concat(new[] { Path.Combine(Run.Bin, "nvmfontc.exe") }))
                File.Copy(f, Path.Combine(tool, Path.GetFileName(f)));
            Vm(dir, "main.o", 1000, 64, 100);
            Nvm.Write(dir, "pkg.xml", "<resources><package><app file_name=\"main.o\"/></package></resources>");

            var r = Run.Exe(Path.Combine(tool, "nvmfontc.exe"), "-pk -c pkg.xml -o app.pk", dir);
            Assert.Equal(1, r.ExitCode);
            Assert.Contains("ERROR: can't find npackage.exe", r.Out);
            // The failed run leaves no partial package behind.
            Assert.False(File.Exists(Path.Combine(dir, "app.pk")));
        }
    }
}
