/*
 * Tests the image mode of nvmfontc. Save draws a black bitmap with one white pixel and writes it
 * as PNG or BMP. The first test compiles an image list from XML into a big-endian resource file,
 * then checks the header, the packed pixel bytes and the closing checksum. It also checks that the
 * #define block in an existing C source is rewritten. The second test checks that id 255 is
 * rejected with exit code 1.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests.nvmfontc
{
    public class ImageTests
    {
        /// <summary>
        /// Clears a w-by-h bitmap to black and sets only pixel (x, y) white, so each test image
        /// holds exactly one set bit. The Graphics object is disposed before SetPixel and Save
        /// touch the bitmap.
        /// </summary>
        static void Save(string path, int w, int h, int x, int y, ImageFormat format)
        {
            using (var bmp = new Bitmap(w, h))
            {
                using (var g = Graphics.FromImage(bmp))
                    g.Clear(Color.Black);
                bmp.SetPixel(x, y, Color.White);
                bmp.Save(path, format);
            }
        }

        [Fact]
        public void ImagesCompileWithDefines()
        {
            string dir = Run.NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "img"));
            Directory.CreateDirectory(Path.Combine(dir, "out"));
            Save(Path.Combine(dir, "img", "alarm.png"), 10, 12, 9, 11, ImageFormat.Png);
            Save(Path.Combine(dir, "img", "box.bmp"), 8, 8, 3, 5, ImageFormat.Bmp);
            Nvm.Write(dir, "img.xml", "<resources><image_list><image id=\"0\" src=\"alarm.png\"/>"
                + "<image id=\"2\" src=\"box.bmp\" name=\"imgBOX\" negative=\"1\"/></image_list></resources>");
            // The block between the BEGIN and END markers holds a stale define, imgOLD; the final
            // assertion expects it gone, with the text outside the markers kept.
            Nvm.Write(dir, "out/AGF_resources.c", "int x;\n// [BEGIN images]\n#define imgOLD 9\n// [END images]\n");
            Nvm.Ok("-image -d -p img/ -c img.xml -o out/graph.bin", dir);

            // 3 items (id 1 empty); an image is W, H, then W * ((H + 7) / 8) bytes, a bit set for a white pixel
            byte[] b = Nvm.Checked(dir, "out/graph.bin");
            // The 12-byte header is the type word 4, the count 3 and three offsets (6 + 2 * 3 =
            // 12). Empty id 1 has the same offset, 34, as id 2, so it takes no bytes.
            Assert.Equal(new byte[] { 0, 0, 0, 4, 0, 3, 0, 12, 0, 34, 0, 34 }, b.Take(12));
            byte[] alarm = new byte[22];
            // 10 by 12 gives (12 + 7) / 8 = 2 bands of 10 bytes each. Pixel (9, 11) lies in band
            // 1, column 9, bit 11 - 8 = 3, so it is byte 2 + 10 + 9.
            alarm[0] = 10; alarm[1] = 12; alarm[2 + 10 + 9] = 1 << 3;
            Assert.Equal(alarm, b.Skip(12).Take(22));
            // negative="1" inverts the bits: every pixel is set except the white one at (3, 5), so
            // column 3 is 0xFF without bit 5, which is 0xDF.
            Assert.Equal(new byte[] { 8, 8, 0xFF, 0xFF, 0xFF, 0xDF, 0xFF, 0xFF, 0xFF, 0xFF }, b.Skip(34).Take(10));
            // The 44 data bytes are followed by the 2-byte checksum word.
            Assert.Equal(44 + 2, b.Length);

            string defines = File.ReadAllText(Path.Combine(dir, "out/AGF_resources.c"));
            // The define for alarm.png takes its name from the file name, while box.bmp uses its
            // name attribute. Each name is padded to 30 columns before the id.
            Assert.Equal("int x;\n// [BEGIN images]\n" + "#define imgALARM".PadRight(30) + "    0\n"
                + "#define imgBOX".PadRight(30) + "    2\n// [END images]\n", defines);
        }

        [Fact]
        public void ImageId255IsRejected()
        {
            string dir = Run.NewDir();
            Save(Path.Combine(dir, "a.png"), 2, 2, 0, 0, ImageFormat.Png);
            Nvm.Write(dir, "img.xml", "<resources><image_list><image id=\"255\" src=\"a.png\"/></image_list></resources>");
            var r = Run.Exe("nvmfontc.exe", "-image -c img.xml -o graph.bin", dir);
            Assert.Equal(1, r.ExitCode);
            // The error is reported as file:line: error: text.
            Assert.Contains("img.xml:1: error: Invalid or missing image id", r.Out);
        }
    }
}
