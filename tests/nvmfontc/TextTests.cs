using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Tests.nvmfontc
{
    // A string is its length, then a code a character: 0x20 + its index in the chars file.
    public class TextTests
    {
        [Fact]
        public void StringTableEncodesAgainstTheCharsFileAndUpdatesIt()
        {
            string dir = Run.NewDir();
            Nvm.Write(dir, "font0.def", "ABC");
            Nvm.Write(dir, "text.xml", "<resources><string_table>\n<string id=\"0\">CAB</string>\n"
                + "<string id=\"2\">CAB</string>\n<string id=\"3\">AZ</string>\n</string_table></resources>");
            Nvm.Ok("-text -cf font0.def -updcf -c text.xml -o text.bin", dir);

            // id 1 is empty, id 2 shares id 0's string, 'Z' is added to the chars file
            Assert.Equal(new byte[] { 0, 0, 0, 3, 0, 4, 0, 14, 0, 18, 0, 14, 0, 19, 3, 0x22, 0x20, 0x21, 0, 2, 0x20, 0x23 },
                Nvm.Checked(dir, "text.bin").Take(22));
            byte[] def = File.ReadAllBytes(Path.Combine(dir, "font0.def"));
            Assert.Equal(new byte[] { 0xFF, 0xFE }, def.Take(2));
            Assert.Equal("ABCZ", Encoding.Unicode.GetString(def, 2, def.Length - 2));
        }

        [Fact]
        public void EachStringUsesItsFontsCharsFileWithoutLineBreaks()
        {
            // a string with font="0" after one with font="1"; the second string follows the first directly;
            // 'C' follows a line break in font0.def
            string dir = Run.NewDir();
            Nvm.Write(dir, "font0.def", "AB\r\nCD");
            Nvm.Write(dir, "font1.def", "XYZW");
            Nvm.Write(dir, "text.xml", "<resources><string_table chars_file=\"font0.def\">"
                + "<string id=\"0\" font=\"1\">Y</string><string id=\"1\">C</string></string_table></resources>");
            Nvm.Ok("-text -c text.xml -o text.bin", dir);

            Assert.Equal(new byte[] { 0, 0, 0, 3, 0, 2, 0, 10, 0, 12, 1, 0x21, 1, 0x22 }, Nvm.Checked(dir, "text.bin").Take(14));
        }
    }
}
