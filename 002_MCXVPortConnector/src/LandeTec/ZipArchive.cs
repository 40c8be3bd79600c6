/*
 * Wraps SharpZipLib to build an archive from files, unpack a whole archive into a folder, read one
 * entry into memory, or list the file entries. The public methods catch failures and return -1
 * instead of throwing, and return 1 otherwise. During whole-archive extraction, a copy callback
 * updates ProgressPos against ProgressMax and reads Cancel, so ProgressPercent, ProgressDescr and
 * Cancel can be used while it runs. ProgressMax stays at long.MaxValue until an extraction has
 * summed the entry sizes, so ProgressPercent reads 0 before that.
 */
using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using ICSharpCode.SharpZipLib.Core;
using System.Collections.Generic;


namespace LandeTec
{
    public class ZipArchive
    {
        public int ComprLevel = 3;    // compress level, 0-9
        /// <summary>
        /// Applied to the output stream when creating; on reading it is set only when non-empty,
        /// and it serves as one password for every entry.
        /// </summary>
        public string Password;
        public string ProgressDescr;
        /// <summary>
        /// Gives a fraction from 0 to 1, not a percentage: ProgressPos 250 against ProgressMax 1000
        /// gives 0.25, and values outside the range are clamped.
        /// </summary>
        public float ProgressPercent
        {
            get
            {
                // long.MaxValue marks that no total has been computed yet.
                if (ProgressMax == long.MaxValue)
                {
                    return 0;
                }
                else
                {
                    if (ProgressPos >= ProgressMax)
                        return 1;
                    else if (ProgressPos < 0)
                        return 0;
                    else
                        return (float)ProgressPos / ProgressMax;
                }
            }
        }
        /// <summary>
        /// Reset to false at the start of ExtractZip(Stream), then checked by the progress callback
        /// during each copy and again after each entry.
        /// </summary>
        public bool Cancel;

        /// <summary>
        /// Total uncompressed size of all file entries; ProgressBase sums the entries already
        /// finished, and ProgressPos adds the bytes copied so far in the current entry.
        /// </summary>
        long ProgressMax = long.MaxValue;
        long ProgressPos;
        long ProgressBase;

        /// <summary>
        /// Entry names are the file paths with the cBasePath prefix removed. With no FileList,
        /// every file under cBasePath is added, recursively. Any exception returns -1 and can leave
        /// a partly written archive.
        /// </summary>
        public int CreateZip(string cZipFileName, string cBasePath, string[] FileList = null)
        {
            try
            {
                if (string.IsNullOrEmpty(cBasePath))
                    cBasePath = "";

                if (FileList == null)
                    FileList = Directory.GetFiles(cBasePath, "*", SearchOption.AllDirectories);


                using (FileStream archive = File.Create(cZipFileName))
                {
                    using (ZipOutputStream zip = new ZipOutputStream(archive))
                    {
                        zip.SetLevel(ComprLevel);
                        zip.Password = Password;

                        // Length of the prefix to cut. For "C:\data" (7 chars) it is 8, so
                        // "C:\data\a\b.txt" becomes "a\b.txt". "C:\data\" (8 chars) also gives 8,
                        // and an empty base gives 0. Listed paths are expected to start with
                        // cBasePath.
                        int nFirstNameChar = cBasePath.Length + (cBasePath.Length == 0 || cBasePath.EndsWith("\\") ? 0 : 1);

                        foreach (string FilePath in FileList)
                        {
                            FileInfo Info = new FileInfo(FilePath);

                            string RelativeName = FilePath.Substring(nFirstNameChar);
                            // Puts the name into zip form, for example with forward slashes.
                            RelativeName = ZipEntry.CleanName(RelativeName);

                            // make info that stores data into ZipStream (with relative filename)
                            ZipEntry zipEntry = new ZipEntry(RelativeName);
                            zipEntry.DateTime = Info.LastWriteTime; // store also timestamp
                            // The size is set from the file on disk before the entry header is
                            // written.
                            zipEntry.Size = Info.Length;

                            zip.PutNextEntry(zipEntry); // write info about file


                            // data of file
                            byte[] buffer = new byte[4096];
                            using (FileStream file = File.OpenRead(FilePath))
                            {
                                StreamUtils.Copy(file, zip, buffer);
                            }
                            zip.CloseEntry();
                        }

                        // This makes Close also close the archive FileStream, which the outer
                        // using then disposes again.
                        zip.IsStreamOwner = true;
                        zip.Close();
                    }
                }
            }
            catch { return -1; }

            return 1;
        }
        /// <summary>
        /// An existing output directory is deleted recursively first, so anything already in it is
        /// lost.
        /// </summary>
        public int ExtractZip(string cZipFileName, string cOutputPath)
        {
            // unzips ZIP to some directory, the directory excluding ZIP filename
            // ZIP info at ZIP start has filenames without base path, all files must be added with output path.
            try
            {
                if (Directory.Exists(cOutputPath))
                    Directory.Delete(cOutputPath, true);

                using (FileStream file = File.OpenRead(cZipFileName))
                {
                    int i = ExtractZip(file, cOutputPath);
                    return i;
                }
            }
            catch { return -1; }
        }
        /// <summary>
        /// Makes two passes over the entries: the first sums file sizes for ProgressMax, the second
        /// writes each file.
        /// </summary>
        public int ExtractZip(Stream zip, string cOutputPath)
        {

            int i;
            ZipFile file = null;
            Cancel = false;

            try
            {
                file = new ZipFile(zip);

                // per global password for all files inside zip
                if (!string.IsNullOrEmpty(Password))
                {
                    file.Password = Password;
                }

                long TotalSize = 0;

                foreach (ZipEntry entry in file)
                    if (entry.IsFile)
                        TotalSize += entry.Size;

                ProgressMax = TotalSize;
                ProgressBase = 0;

                // Absolute output root with a trailing separator. With "out", the entry "../x.txt"
                // resolves outside "...\out\" and throws, which ends in -1. The separator also
                // keeps a sibling folder such as "outX" from passing the prefix test.
                string OutputFullPath = Path.GetFullPath(string.IsNullOrEmpty(cOutputPath) ? "." : cOutputPath);
                if (!OutputFullPath.EndsWith(Path.DirectorySeparatorChar.ToString()))
                    OutputFullPath += Path.DirectorySeparatorChar;

                i = 1;

                foreach (ZipEntry entry in file)
                {
                    if (entry.IsFile)
                    {
                        string RelativeFilePath = entry.Name;
                        byte[] buffer = new byte[4096];
                        string FileOutpPath = Path.Combine(cOutputPath ?? "", RelativeFilePath);
                        if (!Path.GetFullPath(FileOutpPath).StartsWith(OutputFullPath, StringComparison.OrdinalIgnoreCase))
                            throw new IOException("Entry '" + entry.Name + "' lies outside the output folder.");
                        string FileOutpDir = Path.GetDirectoryName(FileOutpPath);

                        // Length is 0 when the entry has no folder part and no output path was
                        // given.
                        if (FileOutpDir.Length > 0)
                            Directory.CreateDirectory(FileOutpDir);

                        ProgressDescr = "extracting " + entry.Name + "...";

                        using (Stream zipStream = file.GetInputStream(entry))
                        using (FileStream output = File.Create(FileOutpPath))
                        {
                            // progress_handler is called about every 1000 ticks (0.1 ms) of
                            // copying and can stop the copy through Cancel.
                            StreamUtils.Copy(zipStream, output, buffer, progress_handler, new TimeSpan(1000), this, "ExtractZip");
                        }

                        ProgressDescr = "done " + entry.Name + ".";
                        ProgressBase += entry.Size;

                        // Cancel is acted on only after the entry is written. Files already
                        // extracted stay on disk, and this entry gets no timestamp.
                        if (Cancel)
                        {
                            i = -1;
                            break;
                        }

                        // Runs after the output stream has been closed by the using block.
                        File.SetLastWriteTime(FileOutpPath, entry.DateTime);
                    }
                }

                ProgressDescr = "done.";


            }
            catch { i = -1; }
            finally
            {
                if (file != null)
                {
                    file.IsStreamOwner = true; // makes the Close also Close the underlying stream
                    file.Close();
                }
            }

            return i;
        }

        /// <summary>
        /// Returns 1 even when no entry matches; Content then stays null.
        /// </summary>
        public int ExtractZipFile(string cZipFileName, string cFileName, out byte[] Content)
        {
            Content = null;

            try
            {
                using (FileStream file = File.OpenRead(cZipFileName))
                {
                    ZipEntry DirItem;
                    if (ExtractZipFile(file, cFileName, out DirItem, out Content) < 0)
                        return -1;
                }
            }
            catch
            {
                return -1;
            }
            return 1;
        }
        /// <summary>
        /// Compares the entry name exactly and case-sensitively and stops at the first match. A
        /// missing entry still returns 1, so callers tell it apart by a null DirItem or Content.
        /// </summary>
        public int ExtractZipFile(Stream zip, string cFileName, out ZipEntry DirItem, out byte[] Content)
        {
            // Extracts single file from zip, result is stored in Content.
            // DirItem - returns direcrory ZipEntry for given file, otherwise mull
            // Return 1 if file entry not found.

            int i;
            ZipFile file = null;

            DirItem = null;
            Content = null;

            try
            {
                file = new ZipFile(zip);

                // pro global password for all files inside zip
                if (!string.IsNullOrEmpty(Password))
                {
                    file.Password = Password;
                }

                foreach (ZipEntry entry in file)
                {
                    if (entry.IsFile)
                    {
                        if (entry.Name == cFileName)
                        {
                            // file where file or dir matches the cFileName exactly
                            Content = new byte[entry.Size];

                            Stream zipStream = file.GetInputStream(entry);
                            StreamUtils.ReadFully(zipStream, Content);
                            zipStream.Close();
                            DirItem = entry;
                            break;
                        }
                    }
                }

                i = 1;
            }
            catch
            {
                i = -1;
            }
            finally
            {
                if (file != null)
                {
                    file.IsStreamOwner = true; // makes the Close also Close the underlying stream
                    file.Close();
                }
            }

            return i;
        }
        /// <summary>
        /// With ProgressBase 5000 and 1200 bytes processed in the current entry, ProgressPos
        /// becomes 6200.
        /// </summary>
        void progress_handler(object zip, ProgressEventArgs Args)
        {
            ProgressPos = ProgressBase + Args.Processed;
            if (Cancel)
            {
                // breaks StreamUtils.Copy immediatelly and closes the stream.
                Args.ContinueRunning = false;
            }
        }

        /// <summary>
        /// Lists file entries only and opens the archive by path. Any error makes it return null
        /// instead of a list.
        /// </summary>
        public List<ZipEntry> GetDirectory(string cZipFileName)
        {
            List<ZipEntry> DirList = new List<ZipEntry>();

            ZipFile file = null;
            try
            {
                file = new ZipFile(cZipFileName);
                foreach (ZipEntry entry in file)
                {
                    if (entry.IsFile)   // skip directories
                        DirList.Add(entry);
                }
                return DirList;

            }
            catch
            {
                DirList = null;
            }
            finally
            {
                if (file != null)
                {
                    file.IsStreamOwner = true; // makes the Close also Close the underlying stream
                    file.Close();
                }
            }

            return DirList;
        }
    }
}
