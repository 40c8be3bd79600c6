/*
 * Compiles fonts with nvmfontc -font from font lists, from the command line and from older font
 * files, then checks the output. The output is a big-endian header with the font count and each
 * font's offset, followed by the fonts and then two trailing bytes. Glyphs come from TrueType
 * fonts or from BMP images.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests.nvmfontc
{
    // A font: W, H, first and last char, then W * ((H + 7) / 8) bytes a glyph (a byte is 8 rows of a column).
    // Glyph pixels from libgdiplus differ from Windows: the tests check layouts and robust pixel facts.
    public class FontTests
    {
        const string Mono = "\"DejaVu Sans Mono\"";

        [Fact]
        public void FontListCompilesEachFont()
        {
            string dir = Run.NewDir();
            Nvm.Write(dir, "a.def", "A ");
            Nvm.Write(dir, "fonts.xml", "<resources><font_list>"
                + "<font chars_file=\"a.def\" name=\"DejaVu Sans Mono\" size=\"6\" width=\"6\" height=\"8\"/>"
                + "<font chars_file=\"a.def\" name=\"DejaVu Sans Mono\" size=\"9\" width=\"8\" height=\"12\"/>"
                + "</font_list></resources>");
            Nvm.Ok("-font -c fonts.xml -o font.bin", dir);

            byte[] b = Nvm.Checked(dir, "font.bin");
            // Font count 2 at offsets 10 and 26; font 0 is 4 header bytes plus 2 glyphs of 6
            // columns by 1 band = 16, font 1 is 4 + 2 × 8 × 2 = 36, and 2 bytes end the file.
            Assert.Equal(new byte[] { 0, 0, 0, 2, 0, 2, 0, 10, 0, 26 }, b.Take(10));
            Assert.Equal(26 + 36 + 2, b.Length);
            byte[] f0 = Nvm.Item(b, 0, 16), f1 = Nvm.Item(b, 1, 36);
            // The header holds width, height, first and last code, and the two characters of a.def
            // are numbered from 32.
            Assert.Equal(new byte[] { 6, 8, 32, 33 }, f0.Take(4));
            Assert.Equal(new byte[] { 8, 12, 32, 33 }, f1.Take(4));
            Assert.Contains(f0.Skip(4).Take(6), x => x != 0);      // 'A' has ink, ' ' is blank
            Assert.All(f0.Skip(10), x => Assert.Equal(0, x));
            Assert.Contains(f1.Skip(4).Take(16), x => x != 0);
            Assert.All(f1.Skip(20), x => Assert.Equal(0, x));
        }

        [Fact]
        public void SingleFontFromCommandLineShiftsWithSx()
        {
            string dir = Run.NewDir();
            Nvm.Write(dir, "h.def", "H");
            Nvm.Ok("-font -f " + Mono + " -s 9 -w 8 -h 12 h.def plain.bin", dir);
            Nvm.Ok("-font -f " + Mono + " -s 9 -w 8 -h 12 -sx 1 h.def shifted.bin", dir);

            byte[] plain = Nvm.Checked(dir, "plain.bin"), shifted = Nvm.Checked(dir, "shifted.bin");
            // One font at offset 8, with width 8, height 12 and a single code, so its glyph is 8
            // columns by 2 bands = 16 bytes.
            Assert.Equal(new byte[] { 0, 0, 0, 2, 0, 1, 0, 8, 8, 12, 32, 32 }, plain.Take(12));
            Assert.Equal(12 + 16 + 2, plain.Length);
            Assert.Contains(plain.Skip(12).Take(16), x => x != 0);
            for (int x = 0; x < 7; x++)     // -sx 1: the glyph one column to the left
            {
                // Bytes 12-19 are the top band of rows 0-7 and bytes 20-27 the band below; in
                // both, column x of the shifted glyph equals column x + 1 of the plain one.
                Assert.Equal(plain[12 + x + 1], shifted[12 + x]);
                Assert.Equal(plain[20 + x + 1], shifted[20 + x]);
            }
        }

        [Fact]
        public void SeveralFontsInOneFileWithOneFromAnOldFile()
        {
            string dir = Run.NewDir();
            Nvm.Write(dir, "a.def", "A ");
            Nvm.Write(dir, "b.def", "AB");
            // old.bin holds two fonts; font 1 is 2x8 pixels, chars 'A' and 'B'
            File.WriteAllBytes(Path.Combine(dir, "old.bin"), new byte[] { 0, 0, 0, 2, 0, 2, 0, 10, 0, 15,
                1, 8, 32, 32, 0xAA, 2, 8, 65, 66, 1, 2, 3, 4 });
            // old.bin's header gives 2 fonts at offsets 10 and 15, so its font 1 is the 8 bytes 2,
            // 8, 65, 66, 1, 2, 3, 4; -n closes each font built from the options before it, and -a
            // old.bin:1 appends that font unchanged.
            Nvm.Ok("-font -c a.def -f " + Mono + " -s 6 -w 6 -h 8 -n -c b.def -f " + Mono + " -s 9 -w 8 -h 12 -n"
                + " -a old.bin:1 -o out.bin", dir);

            byte[] b = Nvm.Checked(dir, "out.bin");
            // Three fonts at 12, 28 and 64: 16 and 36 bytes as above, then the 8 copied bytes, 72
            // + 2 bytes in all.
            Assert.Equal(new byte[] { 0, 0, 0, 2, 0, 3, 0, 12, 0, 28, 0, 64 }, b.Take(12));
            Assert.Equal(new byte[] { 6, 8, 32, 33 }, Nvm.Item(b, 0, 4));
            Assert.Equal(new byte[] { 8, 12, 32, 33 }, Nvm.Item(b, 1, 4));
            Assert.Equal(new byte[] { 2, 8, 65, 66, 1, 2, 3, 4 }, Nvm.Item(b, 2, 8));
            Assert.Equal(72 + 2, b.Length);
        }

        [Fact]
        public void BestFitSizeIsInPoints()
        {
            // DejaVu Sans Mono's line spacing is 1.164 em: at 10 pt it is 15.5 pixels and fits 16, at 11 pt it does not
            string dir = Run.NewDir();
            Nvm.Write(dir, "m.def", "M_|g");
            Nvm.Ok("-font -f " + Mono + " -w 12 -h 16 m.def fit.bin", dir);
            Nvm.Ok("-font -f " + Mono + " -s 10 -w 12 -h 16 m.def s10.bin", dir);
            Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "s10.bin")), File.ReadAllBytes(Path.Combine(dir, "fit.bin")));
        }

        [Fact]
        public void BmpFontKeepsItsPixelsBesideTrueTypeFonts()
        {
            string dir = Run.NewDir();
            using (var bmp = new Bitmap(12, 8))
            {
                using (var g = Graphics.FromImage(bmp))
                    g.Clear(Color.Black);
                // Glyph A uses columns 0-5 and the space glyph columns 6-11; a white pixel in row
                // r sets bit r of its column's byte, so the two diagonals give 1, 2, 4 … 32 and
                // 128, 64 … 4.
                for (int x = 0; x < 6; x++)
                {
                    bmp.SetPixel(x, x, Color.White);      // white cells of a BMP font are ink
                    bmp.SetPixel(6 + x, 7 - x, Color.White);
                }
                bmp.Save(Path.Combine(dir, "g.bmp"), ImageFormat.Bmp);
            }
            Nvm.Write(dir, "a.def", "A ");
            const string ttf = "<font chars_file=\"a.def\" name=\"DejaVu Sans Mono\" size=\"6\" width=\"6\" height=\"8\"/>";
            const string bmpFont = "<font chars_file=\"a.def\" bmp=\"g.bmp\" width=\"6\" height=\"8\"/>";
            Nvm.Write(dir, "all.xml", "<resources><font_list>" + bmpFont + ttf + bmpFont + "</font_list></resources>");
            Nvm.Write(dir, "ttf.xml", "<resources><font_list>" + ttf + "</font_list></resources>");
            Nvm.Ok("-font -c all.xml -o all.bin", dir);
            Nvm.Ok("-font -c ttf.xml -o ttf.bin", dir);

            byte[] all = Nvm.Checked(dir, "all.bin"), ttfOnly = Nvm.Checked(dir, "ttf.bin");
            var glyphs = new byte[] { 6, 8, 32, 33, 1, 2, 4, 8, 16, 32, 128, 64, 32, 16, 8, 4 };
            Assert.Equal(glyphs, Nvm.Item(all, 0, 16));
            Assert.Equal(Nvm.Item(ttfOnly, 0, 16), Nvm.Item(all, 1, 16));     // a bmp font does not carry over
            Assert.Equal(glyphs, Nvm.Item(all, 2, 16));                       // nor does a TrueType font
        }

        [Fact]
        public void MissingInputFileIsAnError()
        {
            var r = Run.Exe("nvmfontc.exe", "-font -c nofile.xml -o font.bin", Run.NewDir());
            Assert.Equal(1, r.ExitCode);
            Assert.Contains("nofile.xml:0: error: nvmresc input file not found", r.Out);
        }
    }
}
