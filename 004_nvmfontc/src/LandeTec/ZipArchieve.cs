using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;

namespace LandeTec
{
    public class ZipArchieve
    {
        /// <summary>
        /// Compression level (0-9 where 9 = max compression)
        /// </summary>
        public int ComprLevel = 3;
        public string Password;

        public int CreateZip(string cZipFileName, string cBasePath, string[] FileList = null)
        {
            try
            {

                if (String.IsNullOrEmpty(cBasePath))
                {
                    cBasePath = "";
                }

                if (FileList == null)
                {
                    FileList = Directory.GetFiles(cBasePath, "*", SearchOption.AllDirectories);
                }

                using (FileStream fs = File.Create(cZipFileName))
                {
                    using (ZipOutputStream zipOutputStream = new ZipOutputStream(fs))
                    {
                        zipOutputStream.SetLevel(ComprLevel); // 0 - store only to 9 - means best compression
                        zipOutputStream.Password = Password;
                        int folderOffset = cBasePath.Length + (cBasePath.Length == 0 || cBasePath.EndsWith("\\") || cBasePath.EndsWith("/") ? 0 : 1);

                        foreach (string file in FileList)
                        {
                            FileInfo fi = new FileInfo(file);

                            string entryName = file.Substring(folderOffset); // Makes the name in zip based on the folder
                            entryName = ZipEntry.CleanName(entryName);        // Removes drive from name and fixes slash direction

                            ZipEntry newEntry = new ZipEntry(entryName);
                            newEntry.DateTime = fi.LastWriteTime;           // Note the zip format stores 2 second granularity
                            newEntry.Size = fi.Length;

                            zipOutputStream.PutNextEntry(newEntry);

                            // Zip the file in buffered chunks
                            // the "using" will close the stream even if an exception occurs
                            byte[] buffer = new byte[4096];
                            using (FileStream streamReader = File.OpenRead(file))
                            {
                                StreamUtils.Copy(streamReader, zipOutputStream, buffer);
                            }
                            zipOutputStream.CloseEntry();
                        }
                        zipOutputStream.IsStreamOwner = true;    // Makes the Close also Close the underlying stream
                        zipOutputStream.Close();
                    }
                }
            }
            catch
            {
                return -1;
            }

            return 1;
        }


        public int ExtractZip(string cZipFileName, string cOutputPath)
        {
            try
            {
                using (FileStream fs = File.OpenRead(cZipFileName))
                {
                    if (ExtractZip(fs, cOutputPath) < 0)
                        return -1;
                }
            }
            catch
            {
                return -1;

            }
            return 1;
        }

        public int ExtractZip(Stream zip, string cOutputPath)
        {
            int ret;
            ZipFile zf = null;
            try
            {
                zf = new ICSharpCode.SharpZipLib.Zip.ZipFile(zip);
                if (!String.IsNullOrEmpty(Password))
                {
                    zf.Password = Password;     // AES encrypted entries are handled automatically
                }
                foreach (ZipEntry zipEntry in zf)
                {
                    if (!zipEntry.IsFile)  // Ignore directories
                    {
                        continue;
                    }
                    String entryFileName = zipEntry.Name;

                    byte[] buffer = new byte[4096];     // 4K is optimum
                    Stream zipStream = zf.GetInputStream(zipEntry);

                    String fullZipToPath = Path.Combine(cOutputPath ?? "", entryFileName);
                    string baseFullPath = Path.GetFullPath(String.IsNullOrEmpty(cOutputPath) ? "." : cOutputPath);
                    if (!baseFullPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    {
                        baseFullPath += Path.DirectorySeparatorChar;
                    }
                    fullZipToPath = Path.GetFullPath(fullZipToPath);
                    if (!fullZipToPath.StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        zipStream.Close();
                        continue;   // Entry would end up outside the output folder
                    }
                    string directoryName = Path.GetDirectoryName(fullZipToPath);
                    if (directoryName.Length > 0)
                        Directory.CreateDirectory(directoryName);

                    // Unzip file in buffered chunks. This is just as fast as unpacking to a buffer the full size
                    // of the file, but does not waste memory.
                    // The "using" will close the stream even if an exception occurs.
                    using (zipStream)
                    using (FileStream streamWriter = File.Create(fullZipToPath))
                    {
                        StreamUtils.Copy(zipStream, streamWriter, buffer);
                    }
                    File.SetLastWriteTime(fullZipToPath, zipEntry.DateTime);
                }
                ret = 1;
            }
            catch
            {
                ret = -1;
            }
            finally
            {
                if (zf != null)
                {
                    zf.IsStreamOwner = true; // Makes close also shut the underlying stream
                    // Ensure we release resources
                    zf.Close();
                }
            }
            return ret;
        }

        public int ExtractZipFile(string cZipFileName, string cFileName, out byte[] Content)
        {
            Content = null;
            try
            {
                ZipEntry DummyItem;
                using (FileStream fs = File.OpenRead(cZipFileName))
                {
                    if (ExtractZipFile(fs, cFileName, out DummyItem, out Content) < 0)
                        return -1;
                }
            }
            catch
            {
                return -1;
            }
            return 1;
        }

        public int ExtractZipFile(Stream zip, string cFileName, out ZipEntry DirItem, out byte[] Content)
        {
            DirItem = null;
            Content = null;
            int ret;
            ZipFile zf = null;
            try
            {
                zf = new ZipFile(zip);
                if (!String.IsNullOrEmpty(Password))
                {
                    zf.Password = Password;     // AES encrypted entries are handled automatically
                }
                foreach (ZipEntry zipEntry in zf)
                {
                    if (!zipEntry.IsFile || zipEntry.Name != cFileName)  // Ignore directories
                    {
                        continue;
                    }
                    Content = new byte[zipEntry.Size];

                    Stream zipStream = zf.GetInputStream(zipEntry);
                    StreamUtils.ReadFully(zipStream, Content);
                    zipStream.Close();
                    DirItem = zipEntry;
                    break;
                }
                ret = 1;
            }
            catch
            {
                ret = -1;
            }
            finally
            {
                if (zf != null)
                {
                    zf.IsStreamOwner = true; // Makes close also shut the underlying stream
                    // Ensure we release resources
                    zf.Close();
                }
            }
            return ret;
        }
    }
}
