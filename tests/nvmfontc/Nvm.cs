using System.IO;
using System.Linq;
using Xunit;

namespace Tests.nvmfontc
{
    /// <summary>Runs nvmfontc.exe and reads back the big-endian files it writes.</summary>
    static class Nvm
    {
        public static Run Ok(string args, string dir)
        {
            var r = Run.Exe("nvmfontc.exe", args, dir);
            Assert.True(r.ExitCode == 0, r.Text);
            return r;
        }

        public static void Write(string dir, string name, string text)
        {
            File.WriteAllText(Path.Combine(dir, name), text);
        }

        public static int Word(byte[] b, int i)
        {
            return (b[i] << 8) | b[i + 1];
        }

        /// <summary>The file's bytes, after checking the 16-bit checksum that ends it (all words add up to 0).</summary>
        public static byte[] Checked(string dir, string name)
        {
            byte[] b = File.ReadAllBytes(Path.Combine(dir, name));
            int sum = 0;
            for (int i = 0; i < b.Length; i += 2)
                sum += Word(b, i);
            Assert.Equal(0, sum & 0xFFFF);
            return b;
        }

        /// <summary>len bytes of item i of a resource file (00 00 00 type, count, then 16-bit offsets).</summary>
        public static byte[] Item(byte[] b, int i, int len)
        {
            return b.Skip(Word(b, 6 + 2 * i)).Take(len).ToArray();
        }
    }
}
