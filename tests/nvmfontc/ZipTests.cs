/*
 * Checks that nvmfontc -zip stores a folder's files relative to that folder, whether or not the
 * folder argument ends in a slash. Nested paths use '/', and file contents come back intact.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace Tests.nvmfontc
{
    public class ZipTests
    {
        [Fact]
        public void ZipHoldsTheFolderRelativeWithOrWithoutTrailingSlash()
        {
            string dir = Run.NewDir();
            Directory.CreateDirectory(Path.Combine(dir, "src", "sub"));
            Nvm.Write(dir, "src/a.txt", "alpha");
            Nvm.Write(dir, "src/sub/b.txt", "beta");
            Nvm.Ok("-zip plain.zip src", dir);
            Nvm.Ok("-zip slash.zip src/", dir);

            foreach (string zip in new[] { "plain.zip", "slash.zip" })
                using (var z = ZipFile.OpenRead(Path.Combine(dir, zip)))
                {
                    // The entries are sorted before comparing, so only the set of names is
                    // checked, not the order in which they were stored.
                    Assert.Equal(new[] { "a.txt", "sub/b.txt" }, z.Entries.Select(e => e.FullName).OrderBy(n => n));
                    using (var r = new StreamReader(z.GetEntry("sub/b.txt").Open()))
                        Assert.Equal("beta", r.ReadToEnd());
                }
        }
    }
}
