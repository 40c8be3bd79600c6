/*
 * Compiles a two-entry descriptor XML with nvmfontc -desc, checks the leading bytes and the
 * checksum of the binary, then lists the file back with -info.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Tests.nvmfontc
{
    public class DescriptorTests
    {
        [Fact]
        public void DescCompilesEntriesAndInfoListsThem()
        {
            string dir = Run.NewDir();
            File.WriteAllText(Path.Combine(dir, "desc.xml"),
                "<resources><descriptor_file><file tbl_id=\"1\" mpx=\"3\" file_id=\"0A\"/><file tbl_id=\"7\" file_id=\"21\"/></descriptor_file></resources>");
            var r = Run.Exe("nvmfontc.exe", "-desc -c desc.xml -o desc.bin", dir);
            Assert.Equal(0, r.ExitCode);
            byte[] b = File.ReadAllBytes(Path.Combine(dir, "desc.bin"));
            // file_id is read as hex, so 0A becomes 10 and 21 becomes 0x21; the second entry has
            // no mpx and gets 0.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0, 2, 0, 10, 0, 16, 3, 1, 0, 0x0A, 0, 0, 0, 7, 0, 0x21, 0, 9 }, b.Take(22));
            int sum = 0;
            // The big-endian 16-bit words must sum to a multiple of 0x10000, so the file carries a
            // word that balances the sum.
            for (int i = 0; i < b.Length; i += 2)
                sum += (b[i] << 8) | b[i + 1];
            Assert.Equal(0, sum & 0xFFFF);

            r = Run.Exe("nvmfontc.exe", "-desc -info desc.bin", dir);
            Assert.Contains("tbl_id=7", r.Out);
        }
    }
}
