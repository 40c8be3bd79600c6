/*
 * Estimates how much ROM, RAM and E2P a package needs and checks those figures against a device's
 * limits. CalculateResourceUsed reads the package directory into Files, builds per-MPX file tables
 * from the descriptor entry and sizes each file. It then sums each MPX's table twice: once aligned
 * to FileBlockSize_UI for the UI maxima, and once aligned to FileBlockSize for the base maxima.
 * MpxList and UserInterfaceFile are shared state filled as side effects of those steps, so
 * CalculateResourceUsed must run before UpdateSymFile, CheckMemory or GetMPXInfo read results.
 * UpdateSymFile writes the totals into a .sym XML file, and CheckMemory compares them with entries
 * in devices.ini.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.IO;
using LandeTec;

namespace nvmfontc
{
    /// <summary>
    /// This tool calculates the resource usage of the plugin. I.e. how much rom/ram/e2p it uses
    /// This is used to check the requirements vs the device capabilities
    /// </summary>
    class TPackageResourceCounter
    {
        /// <summary>
        /// Data offsets in DecodePK are relative to the end of this header, and the directory scan
        /// begins one entry past it.
        /// </summary>
        private const int PackageHeaderLen = 24;
        private const int DirectoryEntryLen = 20;

        /// <summary>
        /// Counted value of the MaximumUsed ROM
        /// </summary>
        public int MaxROM_UI;

        /// <summary>
        /// Counted value of the Maximum used Ram
        /// </summary>
        public int MaxRAM_UI;

        /// <summary>
        /// Counted value of the Maximum used E2P
        /// </summary>
        public int MaxE2P_UI;

        /// <summary>
        /// Counted value of the Maximum used ROM
        /// </summary>
        public int MaxROM;

        /// <summary>
        /// Counted value of the Maximum used ROM0
        /// </summary>
        public int MaxROM0;

        /// <summary>
        /// Counted value of the Maximum used Ram
        /// </summary>
        public int MaxRAM;

        /// <summary>
        /// Counted value of the Maximum used E2P
        /// </summary>
        public int MaxE2P;

        /// <summary>
        /// Counted value of the Maximum used Upload Size
        /// </summary>
        public int MaxUPLOAD;

        /// <summary>
        /// One directory entry: the id as stored (lookups compare only its low byte), its raw
        /// bytes, and the sizes UpdateMemoryForAFile derives from them.
        /// </summary>
        public class TPKFile
        {
            public int id;
            public byte[] content;
            public int MaxRAM;
            public int MaxE2P;
            public int MaxROM;
        }

        /// <summary>
        /// FilesInMpx is indexed by table slot and holds file ids, with 0 meaning an empty slot;
        /// the three totals are recomputed by every UpdateMemoryForFiles call.
        /// </summary>
        public class TMPXInfo
        {
            public int mpx;
            public int[] FilesInMpx;
            public int MaxROM;
            public int MaxRAM;
            public int MaxE2P;
        }

        private List<TPKFile> Files;
        private List<TMPXInfo> MpxList;
        /// <summary>
        /// Set by UpdateMemoryForFiles when a table names a file whose low id byte is 0x07 or 0x21;
        /// it persists across MPXs, so once found it is added to every later non-254 MPX in the
        /// first pass.
        /// </summary>
        private TPKFile UserInterfaceFile;
		private TPKFile DescriptorFile;
        private string OutputFile;

        /// <summary>
        /// 1024 rounds each file's ROM up to whole 1024-byte blocks for the UI figures; 1 leaves
        /// sizes unchanged for the base figures.
        /// </summary>
        public int FileBlockSize_UI = 1024;
        public int FileBlockSize = 1;


        /// <summary>
        /// Calculates the required system resource
        /// </summary>
        /// <param name="cPkFile"></param>
        /// <returns></returns>
        public bool CalculateResourceUsed(string cPkFile)
        {
            // Used only to prefix the debug notes printed for each MPX.
            OutputFile = cPkFile;
            // Totals are zeroed before the existence check, so a missing file leaves every figure
            // at 0 and returns false.
            MaxROM_UI = 0;
            MaxRAM_UI = 0;
            MaxE2P_UI = 0;

            MaxROM = 0;
            MaxROM0 = 0;
            MaxRAM = 0;
            MaxE2P = 0;
            MaxUPLOAD = 0;

            if (!File.Exists(cPkFile))
            {
                return false;
            }
            byte[] content = File.ReadAllBytes(cPkFile);
            return CalculateResourceUsed(content);
        }

        /// <summary>
        /// Calculates the required system resource
        /// </summary>
        /// <param name="PackageDump"></param>
        /// <returns></returns>
        public bool CalculateResourceUsed(byte[] PackageDump)
        {
			UserInterfaceFile = null;
			DescriptorFile = null;
			// The whole package size is the upload figure that CheckMemory compares against the
			// device's upload limit.
			MaxUPLOAD = PackageDump.Length;

            // A dump that fails DecodePK's checks leaves Files empty, so DecodeDescriptor finds no
            // descriptor and leaves MpxList as it was.
            DecodePK(PackageDump);
            DecodeDescriptor();

            // MpxList is created only in DecodeDescriptor, so this catches a package without a
            // descriptor entry on the first run.
            if (MpxList == null)
            {
                return false;
            }

            // Sizes must be known before any MPX table is summed.
            foreach (TPKFile f in Files)
            {
                UpdateMemoryForAFile(f);
            }

            //calculate values for MMI-UI MPXLIST
            foreach (TMPXInfo mpxinfo in MpxList)
            {
                // This call also picks up UserInterfaceFile, which is why the UI add-on below has
                // to follow it.
                UpdateMemoryForFiles(mpxinfo, FileBlockSize_UI);

               if (DescriptorFile != null)
               {
                  mpxinfo.MaxROM += Align(DescriptorFile.MaxROM, FileBlockSize_UI);
               }

				//Add USERINTERFACE Files
				if ((mpxinfo.mpx != 254) && (UserInterfaceFile != null))
				{
					// MPX 254 leaves out the UI file; every other MPX counts it once on top of its
					// own files, e.g. a UI ROM of 1500 adds 2048.
					mpxinfo.MaxROM += Align(UserInterfaceFile.MaxROM, FileBlockSize_UI);
					mpxinfo.MaxRAM += UserInterfaceFile.MaxRAM;
					mpxinfo.MaxE2P += UserInterfaceFile.MaxE2P;
				}

                if (Program.DebugMode)
                {
                    Console.WriteLine(OutputFile + ":0: note: MPX" + mpxinfo.mpx + " e2p=" + mpxinfo.MaxE2P + ", ram=" + mpxinfo.MaxRAM + ", rom=" + mpxinfo.MaxROM);
                }
			}
            //find max mmi memory usage
            MaxE2P_UI = 0;
            MaxRAM_UI = 0;
            MaxROM_UI = 0;
            foreach (TMPXInfo mpxinfo in MpxList)
            {
                // MPX 254 is excluded, so each UI maximum is the largest total over all other
                // MPXs, each resource maximised independently.
                if (mpxinfo.mpx != 254)		//Skip non ui files
                {
					if (mpxinfo.MaxROM > MaxROM_UI)
                    {
                        MaxROM_UI = mpxinfo.MaxROM;
                    }
                    if (mpxinfo.MaxRAM > MaxRAM_UI)
                    {
                        MaxRAM_UI = mpxinfo.MaxRAM;
                    }
                    if (mpxinfo.MaxE2P > MaxE2P_UI)
                    {
                        MaxE2P_UI = mpxinfo.MaxE2P;
                    }
                }
            }

            //calculate values for MMI-BASE MPXLIST
            MaxROM = 0;
            MaxRAM = 0;
            MaxE2P = 0;

			foreach (TMPXInfo mpxinfo in MpxList)
            {
                // UpdateMemoryForFiles resets the totals, so every MPX reached here has its
                // first-pass values replaced.
                UpdateMemoryForFiles(mpxinfo, FileBlockSize);

                if (DescriptorFile != null)
                {
                   mpxinfo.MaxROM += Align(DescriptorFile.MaxROM, FileBlockSize);
                }
                

                //skip userinterface: will be allocated dynamically
                if (mpxinfo.mpx == 254)
                {
                    // Reaching MPX 254 replaces the maxima gathered so far with its own totals and
                    // stops the scan, so MPXs listed after it keep their first-pass totals.
                    MaxROM = mpxinfo.MaxROM;
                    MaxRAM = mpxinfo.MaxRAM;
                    MaxE2P = mpxinfo.MaxE2P;
                    break; 
                }

                if (mpxinfo.MaxROM > MaxROM)
                {
                    MaxROM = mpxinfo.MaxROM; 
                }
                if (mpxinfo.MaxRAM > MaxRAM)
                {
                    MaxRAM = mpxinfo.MaxRAM;
                }
                if (mpxinfo.MaxE2P > MaxE2P)
                {
                    MaxE2P = mpxinfo.MaxE2P;
                }
            }

            foreach (TPKFile f in Files)
            {
                // These files are added on top of the chosen totals whether or not any table names
                // them; 0x1F5002 has low byte 0x02, so the range test alone would not match it.
                if (((byte)f.id >= 0x21 && (byte)f.id <= 0x2F) || f.id == 0x1F5002)
                {
                    MaxE2P += f.MaxE2P;
                    MaxRAM += f.MaxRAM;
                    MaxROM += Align(f.MaxROM, FileBlockSize);
                }
            }

            foreach (TPKFile f in Files)
            {
                if (f.id == 0x1F5002)
                {
                    // ROM0 is that file's unaligned size; without such a file MaxROM0 stays 0.
                    MaxROM0 = f.MaxROM;
                    break;
                }
            }

            return true;
        }

        int Align(int sz, int BlockSize)
        {
            // Rounds up to the next multiple: Align(1500, 1024) = (1500 + 1023) / 1024 * 1024 =
            // 2048, Align(1024, 1024) = 1024, and BlockSize 1 returns the size unchanged.
            return ((sz + (BlockSize - 1)) / BlockSize) * BlockSize;
        }

        private void UpdateMemoryForFiles(TMPXInfo f, int BlockSize)
		{
            int sz;

            // Totals restart at 0, so each pass replaces rather than accumulates.
            f.MaxE2P = 0;
            f.MaxRAM = 0;
            f.MaxROM = 0;

            foreach (int FileId in f.FilesInMpx)
            {
                // A slot value of 0 finds a file only if some id has low byte 0; otherwise GetFile
                // returns null and the slot adds nothing.
                TPKFile file = GetFile(FileId);
                if (file != null)
                {
                    sz = file.MaxROM;
                    // BlockSize 0 leaves the size unaligned.
                    if (BlockSize != 0)
                    {
                        //align
                        sz = Align(sz, BlockSize);
                    }
					// These files are not summed here; the caller adds the last one found
					// separately, per MPX.
					if ((byte)file.id == 0x07 || (byte)file.id == 0x21)	//kGUIPlugin kGUIDynPlugin
                    {
                        UserInterfaceFile = file;
                    }
                    else
                    {
                        f.MaxE2P += file.MaxE2P;
                        f.MaxRAM += file.MaxRAM;
                        f.MaxROM += sz;
                    }
                }
            }
        }

        /// <summary>
        /// Updates the required E2P, Ram and Rom from F into f
        /// </summary>
        /// <param name="f"></param>
        private void UpdateMemoryForAFile(TPKFile f)
        {
			// Only files starting with '!' carry RAM and E2P needs, read as 4-byte big-endian
			// values at offsets 30 and 34; other files keep 0 for both.
			if (f.content[0] == '!')		//compressed
            {
                f.MaxRAM = GetInteger(f.content, 30, 4, false);
                f.MaxE2P = GetInteger(f.content, 34, 4, false); 
            }
            // ROM is the stored length, the size as packed in the package.
            f.MaxROM = f.content.Length;
        }

        /// <summary>
        /// Decodes the descriptors
        /// </summary>
        private void DecodeDescriptor()
        {
            // GetFile keeps only the low byte, so this matches the first file whose id ends in
            // 0xFE.
            DescriptorFile = GetFile(0x5FFFFE);
            if (DescriptorFile == null)
            {
                return;
            }

            int i;

            // Descriptor layout: a 2-byte big-endian count at offset 4, then 2 bytes per entry
            // that are skipped, then count entries of 6 bytes each; with count 2, entries start at
            // 10 and 16.
            int mpxCount = GetInteger(DescriptorFile.content, 4, 2, false);
            int maxmpx = 0x07;
            int max_tbl = 0;

            for (i = 0; i < mpxCount; i++)
            {
                // Here the byte at entry offset 1 goes into mpx, so maxmpx becomes the largest
                // such byte, never below 7.
                int p = 6 + 2 * mpxCount + i * 6;
                int mpx = GetInteger(DescriptorFile.content, p + 1, 1, false);
                int fileId = GetInteger(DescriptorFile.content, p, 1, false);
                if (mpx > maxmpx)
                {
                    maxmpx = mpx;
                }
                if (fileId > max_tbl)
                {
                    max_tbl = fileId;
                }
            }

            MpxList = new List<TMPXInfo>();
            //Create MPX 0 for EveryNeeded
            CreateMPXEntry(0, maxmpx+1);


            //create Mpx Info Based on Descriptor Table
            for (i = 0; i < mpxCount; i++)
            {
                int p = 6 + 2 * mpxCount + i * 6;
                int mpx = GetInteger(DescriptorFile.content, p, 1, false);
                // CreateMPXEntry ignores an MPX number already listed, so duplicates and an
                // explicit MPX 0 add nothing.
                CreateMPXEntry(mpx, maxmpx + 1);
            }

            int UserInterFaceIndex = 0;
            //Fill Mpx Info Descriptor Table
            //UI Files are first.ALL others(with index 255) will be replicaset into that table
            for( i=0; i<MpxList.Count; i++)
            {
                // MPX 0 is at index 0, so its table is complete before any other MPX copies it.
                TMPXInfo mpxinfo = MpxList[i];
                //fill with global ones
                if (i != 0) //except 0 MPX
                {
                    for (int k = 0; k < mpxinfo.FilesInMpx.Length; k++)
                    {
                        // Each other MPX starts from MPX 0's slots and then overrides only the
                        // slots its own entries name.
                        mpxinfo.FilesInMpx[k] = MpxList[0].FilesInMpx[k];
                    }
                    if (mpxinfo.mpx == 254)
                    {
                        // MPX 254 drops the slot that an MPX 0 entry marked with special value 9.
                        mpxinfo.FilesInMpx[UserInterFaceIndex] = 0;
                    }
                }
                

                //second run: fill with individual mpx entries
                for( int j=0; j<mpxCount; j++)
                {
                    int p = 6 + 2 * mpxCount + j * 6;
                    int mpx = GetInteger(DescriptorFile.content, p, 1, false);
 
                    if (mpx == mpxinfo.mpx)
                    {
                        int tbl_entry = GetInteger(DescriptorFile.content, p+1, 1, false);
                        // Entry fields: byte 0 MPX number, byte 1 slot, byte 3 file id, byte 5
                        // special; bytes 2 and 4 are not read.
                        int fileid    = GetInteger(DescriptorFile.content, p+3, 1, false);
                        int special   = GetInteger(DescriptorFile.content, p+5, 1, false);
                        //check for never
                        if( ( special == 0) || (special == 9 )) //always or Once
                        {
                            // Special 0 or 9 places the file in the slot; any other value clears
                            // the slot, which also removes a file inherited from MPX 0.
                            mpxinfo.FilesInMpx[tbl_entry] = fileid;
                        }
                        else
                        {
                            mpxinfo.FilesInMpx[tbl_entry] = 0;
                        }

						//Remind UI Index
						if ((i==0) && (special==9))
						{
							// Only MPX 0 entries set this, and it is set before MPX 254 is
							// reached; with several special-9 entries the last one wins.
							UserInterFaceIndex = tbl_entry;
						}
                    }   
                }
            }
        }

        private void CreateMPXEntry( int i, int max_tbl)
        {
            // An MPX number already present is not added twice.
            foreach(TMPXInfo mpxinfo in MpxList)
            {
                if (mpxinfo.mpx == i)
                {
                    return;
                }
            }
            
            TMPXInfo m = new TMPXInfo();
            m.mpx = i;
            m.FilesInMpx = new int[max_tbl];
            MpxList.Add(m);
        }

        public TPKFile GetFile(long id)
        {
            // Both sides are cut to their low byte, so ids 0x1F5002 and 0x02 both match 0x02; the
            // first match in directory order is returned.
            id = (byte)id;
            for (int i = 0; i < Files.Count; i++)
            {
                if ((long)((byte)Files[i].id) == id)
                {
                    return Files[i];
                }
            }

            return null;
        }

        private bool DecodePK(byte[] dump)
        {
            //always recreate 
            Files = new List<TPKFile>();

            // Anything shorter than the header plus one directory entry, or not starting with 'P',
            // yields an empty Files list and false.
            if (dump.Length < PackageHeaderLen + DirectoryEntryLen)
            {
                return false;
            }

            if (dump[0] != 'P')
            {
                return false;
            }

            // The big-endian value at offset 32 bounds the directory: entries are read while their
            // offset is below 24 plus this value.
            long toc_count = GetInteger(dump, 32, 4, true);

            // The first 20-byte entry after the header is never decoded; with toc_count 84,
            // entries at 44, 64, 84 and 104 are read.
            for (long p = PackageHeaderLen + DirectoryEntryLen; p < PackageHeaderLen + (toc_count); p += DirectoryEntryLen)
            {
                // Each entry holds id, data offset from the header end and length, all 4-byte
                // big-endian.
                long id = GetInteger(dump, p, 4, true);
                long dptr = GetInteger(dump, p + 4, 4, true);
                long cmprlen = GetInteger(dump, p + 8, 4, true);

                //check for terminating entry
                if ((id == -0x1) || id == 0)
                {
                    // An id of 0, or all one bits (which GetInteger's int result turns into -1),
                    // ends the directory early.
                    break;
                }


                TPKFile f = new TPKFile();
                f.id = (int)id;
                f.content = new byte[cmprlen];
                // Array.Copy throws if an entry's offset or length runs past the dump.
                Array.Copy(dump, PackageHeaderLen + dptr, f.content, 0, cmprlen);
                Files.Add(f);

            }

            return true;
        }

        public static int GetInteger(byte[] dump, long pos, int sz, bool signed)
        {
            // A field that would run past the array reads as 0 instead of throwing.
            if (pos + sz - 1 >= dump.Length)
            {
                return 0;
            }

            long r = 0;
            while (sz-- > 0)
            {
                // Big-endian accumulation: bytes 0x01 0x02 give 1 * 256 + 2 = 258.
                r = (r * 256) + dump[pos++];
            }

            if (signed)
            {
                //up convert for signed values
                if (sz == 1)
                {
                    r = (long)((ushort)r);
                }
                else if (sz == 2)
                {
                    r = (long)((int)r);
                }
                else if (sz == 4) //nothing to convert
                {
                    r = (long)((int)r);
                }
            }

            // The long is cut to int, so 4-byte values above 0x7FFFFFFF come back negative.
            return (int)r;
        }

        /// <summary>
        /// The parameter hides the field of the same name; the .sym file beside it is edited in
        /// place, and a missing one is skipped.
        /// </summary>
        public void UpdateSymFile(string OutputFile)
        {
            if (!File.Exists(OutputFile + ".sym"))
            {
                return;
            }

            string[] lines = File.ReadAllLines(OutputFile + ".sym");
            List<string> lst = new List<string>();
            foreach (string l in lines)
                lst.Add(l);

            AddTag(ref lst, "PersistentSize", MaxE2P);
            AddTag(ref lst, "RamSize", MaxRAM);
            AddTag(ref lst, "RomSize", MaxROM);
            AddTag(ref lst, "Rom0Size", MaxROM0);
            AddTag(ref lst, "PKSize", MaxUPLOAD);
            
            AddTag(ref lst, "UI_PersistentSize", MaxE2P_UI);
            AddTag(ref lst, "UI_RamSize", MaxRAM_UI);
            AddTag(ref lst, "UI_RomSize", MaxROM_UI);

            File.WriteAllLines(OutputFile + ".sym", lst.ToArray());
        }

        private void AddTag(ref List<string> lst, string cTag, int cValue)
        {
            string ctag = "</" + cTag + ">";
            string ctext = "    <" + cTag + ">" + cValue + ctag;

            // The first line holding the closing tag is replaced; otherwise the value goes just
            // above the first </bininfo> line, and with neither the list is unchanged. RamSize 512
            // becomes "    <RamSize>512</RamSize>".
            for (int i = 0; i < lst.Count; i++)
            {
                if (lst[i].IndexOf(ctag) >= 0)
                {
                    lst[i] = ctext;
                    return;
                }

                if (lst[i].IndexOf("</bininfo>") >= 0)
                {
                    lst.Insert(i, ctext);
                    return;
                }
            }


        }
        /// <summary>
        /// Compares the system requirements with device capabilities
        /// </summary>
        /// <param name="cDevice"></param>
        /// <returns></returns>
        public int CheckMemory(string cDevice)
        {
            TIniFile f = new TIniFile();
            string exeFolder = Application.StartupPath;
            // devices.ini is read from the executable's folder, with the lower-cased device name
            // as the section.
            string iniPath = exeFolder + @"\devices.ini";
            f.OpenFile(iniPath);
            cDevice = cDevice.ToLower();
            // An absent ram key only prints an error; the checks below still run.
            if (f.GetINIInt(cDevice, "ram", -1) == -1)
            {
                Console.WriteLine("Error: device '" + cDevice + "' not found in '" + iniPath + "'");
            }
            int ram = f.GetINIInt(cDevice, "ram", 0);
            int rom = f.GetINIInt(cDevice, "rom", 0);
            int e2p = f.GetINIInt(cDevice, "e2p", 0);
            // rom is passed as the fallback for upload.
            int upload = f.GetINIInt(cDevice, "upload", rom);

            // Names starting with mmigrs are checked against the UI maxima with no upload limit;
            // all others against the base figures and the package size.
            if (cDevice.StartsWith("mmigrs"))  //UI CHECk
            {
                if ((ram < MaxRAM_UI) || (rom < MaxROM_UI) || (e2p < MaxE2P_UI))
                {
                    return -1;
                }
            }
            else
            {
                // Any requirement above the device value fails; equal values pass.
                if ((ram < MaxRAM) || (rom < MaxROM) || (e2p < MaxE2P) || (upload < MaxUPLOAD))
                {
                    return -1;
                }
            }

            return 1;
        }

        public List<TMPXInfo> GetMPXInfo()
        {
            return MpxList;
        }

        public List<TPKFile> GetFiles()
        {
            return Files;
        }

        public int GetFileType(byte[] content)
        {
			// Results: -1 under 4 bytes, 9 for a leading '!', 10 for a 'PK' start, otherwise bytes
			// 2 and 3 as a big-endian number, e.g. 00 00 01 02 gives 258.
			if (content.Length<4)
			{
                return -1;
			}

			if ((content[0] == (byte)'!'))
            {
                return 9;
            }
            else if (content[0] == (byte)'P' && content[1] == (byte)'K')
            {
                return 10;
            }
            else
            {
                return (content[2] << 8) | content[3];
            }
        }
    }
}
