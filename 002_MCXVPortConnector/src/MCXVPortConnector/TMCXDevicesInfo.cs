/*
 * Loads device descriptions from an INI file into a list of TDeviceInfo records, then answers
 * lookups and I/O-type checks against that list. LoadDevicesIni reads every section, keeps those
 * with a nonzero BiosIdx, and fills in counts, memory sizes and per-pin type lists, with defaults
 * for missing keys. BiosFilePath must be set before loading, because each device's latest BIOS
 * version is read from mmimyk.cfg under that path during the load. Static helpers map a BiosIdx to
 * a BIOS file name, scan a file for a "BIOS" marker and parse versions from the cfg file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LandeTec;

namespace MCXVPortConnector
{
    public class  TMCXDevicesInfo    
    {
        /// <summary>
        /// Folder prefix that is joined to file names by plain string concatenation, so it needs a
        /// trailing directory separator; it is read while LoadDevicesIni runs.
        /// </summary>
        public string BiosFilePath;
        /// <summary>
        /// Holds the path given to the most recent LoadDevicesIni call.
        /// </summary>
        public string DevicesIniFile;

        /// <summary>
        /// One device model built from one INI section; Name is the section name upper-cased.
        /// </summary>
        public class TDeviceInfo {
            public string Name;
            public int BiosIdx;
            public string Descr;
            public int LatestBiosVer;
            public int NumAI;
            public int NumAO;
            public int NumDI;
            public int NumDO;
            /// <summary>
            /// Filled from the "upload" key when present, otherwise from "rom".
            /// </summary>
            public int PkFileMaxLength;
            public int E2Prom;
            public int AvailableRAM;

            /// <summary>
            /// Holds one entry per pin, with index 0 for pin 1; each entry is a semicolon-separated
            /// list of numeric type IDs.
            /// </summary>
            public List<string> AIAvailableTypeList = new List<string>();
            public List<string> AOAvailableTypeList = new List<string>();
            public List<string> DIAvailableTypeList = new List<string>();
            public List<string> DOAvailableTypeList = new List<string>();
            
            /// <summary>
            /// Falls back to Name when Descr is null or empty.
            /// </summary>
            public string FriendlyDescription { get { return Descr == null || Descr.Length == 0 ? Name : Descr; } }
            public string BiosFileName { get { return GetBiosFileName(this); } }

            public override string ToString() {
                return FriendlyDescription;
            }

            /// <summary>
            /// Pins are 1-based. For example, pin 3 of DO with the default "10;12" and BiosTypeID
            /// 12 splits into "10" and "12", and the second piece matches, so the result is true.
            /// </summary>
            public bool IsIOTypeSupported(IOCategoryEnum IOCategory, int IOPin, int BiosTypeID)  {
                List<string> AvailableTypeList=null;
                string AvailableTypes;
                switch (IOCategory) {
                    case IOCategoryEnum.AI:
                        AvailableTypeList = AIAvailableTypeList;
                        break;
                    case IOCategoryEnum.AO:
                        AvailableTypeList = AOAvailableTypeList;
                        break;
                    case IOCategoryEnum.DI:
                         AvailableTypeList = DIAvailableTypeList;
                        break;
                     case IOCategoryEnum.DO:
                         AvailableTypeList = DOAvailableTypeList;
                    break;
                }

                // A category outside the four cases leaves the list null. A pin outside 1..Count
                // returns false before the type-0 check, so even a don't-care type fails for a pin
                // that does not exist.
                if (IOPin < 1 || AvailableTypeList == null || IOPin > AvailableTypeList.Count) {
                    return false;
                }
                if (BiosTypeID == 0) { // 0 don't cares
                    return true;
                }

                AvailableTypes = AvailableTypeList[IOPin - 1];

                // Each piece goes through Convert.ToInt32, so a non-numeric or empty piece, such
                // as one left by a trailing semicolon, throws FormatException instead of being
                // skipped.
                foreach (string S  in AvailableTypes.Split(';')) {
                    if (Convert.ToInt32(S) == BiosTypeID) {
                        return true;
                    }
                }

                return false;


            
            }
        }

        public List<TDeviceInfo> DevicesList = new List<TDeviceInfo>();

        /// <summary>
        /// Clears DevicesList first, so a second load replaces the earlier devices instead of
        /// appending to them; sections whose BiosIdx is missing or 0 are skipped, and the method
        /// returns true whenever it finishes.
        /// </summary>
        public bool LoadDevicesIni(string cFilePath) {
			TIniFile devIni=new TIniFile();
			devIni.OpenFile(cFilePath);
            DevicesIniFile = cFilePath; 

			string[] sections=devIni.GetSections(); 
		
            DevicesList.Clear();
            TDeviceInfo Dev;
            foreach (string sDev in sections) {
                Dev=new TDeviceInfo();
                Dev.BiosIdx = devIni.GetINIInt(sDev, "BiosIdx", 0);
                if (Dev.BiosIdx != 0) {
                    
                    // Stored upper-cased; GetDeviceInfoByName compares both sides in lower case,
                    // so lookups ignore case.
                    Dev.Name=sDev.ToUpper();
                    Dev.Descr = devIni.GetINIString(sDev, "Descr", Dev.Name);
                    // Uses the BiosFilePath set at this moment; yields -1 when the cfg file, a
                    // matching entry or the BIOS file is missing.
                    Dev.LatestBiosVer = GetLatestBiosVerByBiosID(this.BiosFilePath, Dev.BiosIdx);
                
                    // A missing count defaults to 32, so 32 type entries are then built for that
                    // category.
                    Dev.NumAI=devIni.GetINIInt(sDev, "NumAI", 32);
                    Dev.NumAO=devIni.GetINIInt(sDev, "NumAO", 32);
                    Dev.NumDI=devIni.GetINIInt(sDev, "NumDI", 32);
                    Dev.NumDO=devIni.GetINIInt(sDev, "NumDO", 32);
                    Dev.PkFileMaxLength = devIni.GetINIInt(sDev, "rom");
                    // Reading "upload" with the "rom" value as its default lets "upload" override
                    // "rom" when both keys exist.
                    Dev.PkFileMaxLength = devIni.GetINIInt(sDev, "upload", Dev.PkFileMaxLength);

                    Dev.E2Prom = devIni.GetINIInt(sDev, "e2p");
                    Dev.AvailableRAM = devIni.GetINIInt(sDev, "ram");
                    Dev.AIAvailableTypeList.Clear();
                    // Key names are 1-based: i = 0 reads "AI1Type", i = 1 reads "AI2Type".
                    for (int i = 0; i < Dev.NumAI; i++) {
                        string AvailableTypes = devIni.GetINIString(sDev, "AI" + (i + 1).ToString() + "Type", "1;2;3;6;7;8;9;10");
                        Dev.AIAvailableTypeList.Add(AvailableTypes);
                    }

                    Dev.AOAvailableTypeList.Clear();
                    for (int i = 0; i < Dev.NumAO; i++) {
                        string AvailableTypes = devIni.GetINIString(sDev, "AO" + (i + 1).ToString() + "Type", "1;2;3;6;7;8;9;10");
                        Dev.AOAvailableTypeList.Add(AvailableTypes);
                    }

                    Dev.DIAvailableTypeList.Clear();
                    for (int i = 0; i < Dev.NumDI; i++) {
                        // Digital inputs default to type 10 only, and digital outputs default to
                        // types 10 and 12.
                        string AvailableTypes = devIni.GetINIString(sDev, "DI" + (i + 1).ToString() + "Type", "10");
                        Dev.DIAvailableTypeList.Add(AvailableTypes);
                    }

                    Dev.DOAvailableTypeList.Clear();
                    for (int i = 0; i < Dev.NumDO; i++) {
                        string AvailableTypes = devIni.GetINIString(sDev, "DO" + (i + 1).ToString() + "Type", "10;12");
                        Dev.DOAvailableTypeList.Add(AvailableTypes);
                    }

                    
					DevicesList.Add(Dev);
                }
			}	
			return true;
		}

        /// <summary>
        /// List.Find returns the first match or null, so callers must handle an unknown name.
        /// </summary>
        public TDeviceInfo GetDeviceInfoByName(string cDevice) {
            cDevice= cDevice.ToLower();
            TDeviceInfo Dev= DevicesList.Find(x => x.Name.ToLower() == cDevice);
            return Dev;
        }

        /// <summary>
        /// Returns the first device with that BiosIdx, or null when none has it.
        /// </summary>
        public TDeviceInfo GetDeviceInfoByBiosID(int BiosID) {
            TDeviceInfo Dev = DevicesList.Find(x => x.BiosIdx == BiosID);
            return Dev;
        }

        /// <summary>
        /// Several pairs of IDs map to the same file. Any unlisted ID falls back to the device
        /// name, and the result is lower-cased, so BiosIdx 99 with Name "ABC" gives "abc.bin".
        /// </summary>
        private static string GetBiosFileName(TDeviceInfo dev) {
            string BiosFileName;

            switch (dev.BiosIdx) {
                case 11:
                    BiosFileName = "cstfr1b.bin";
                    break;
                case 2000010:
                    BiosFileName = "cstfr1c.bin";
                    break;
                case 2000110:
                    BiosFileName = "caltatra06c.bin";
                    break;
                case 2000100:
                    BiosFileName = "caltatra06d.bin";
                    break;
                case 2000090:
                case 5:
                    BiosFileName = "caltatra08.bin";
                    break;
                case 2000070:
                case 6:
                    BiosFileName = "caltatra15.bin";
                    break;
                case 2000080:
                case 7:
                    BiosFileName = "caltatra20.bin";
                    break;
                case 2000240:
                case 15:
                    BiosFileName = "exc06d.bin";
                    break;
                case 2000200:
                case 10:
                    BiosFileName = "caltatra06c25.bin";
                    break;
                case 2000210:
                case 16:
                    BiosFileName = "caltatra06d25.bin";
                    break;
                case 4:
                    BiosFileName = "mmigrs.bin";
                    break;
                case 20:
                    BiosFileName = "mmigrsdg.bin";
                    break;
                case 21:
                    BiosFileName = "lcx06c.bin";
                    break;
                case 26:
                    BiosFileName = "lcx06d.bin";
                    break;
                case 22:
                    BiosFileName = "cstpmc.bin";
                    break;
                case 17:
                    BiosFileName = "mcxpc0.bin";
                    break;
                case 19:
                    BiosFileName = "caltatra061v.bin";
                    break;
                case 25:
                    BiosFileName = "caltatra152v.bin";
                    break;
                case 29:
                    BiosFileName = "caltatra08n.bin";
                    break;
                case 30:
                    BiosFileName = "caltatra06d30.bin";
                    break;
                case 31:
                    BiosFileName = "eke347.bin";
                    break;
                case 32:
                    BiosFileName = "caltatra15n.bin";
                    break;
                case 34:
                    BiosFileName = "caltatra08m2.bin";
                    break;
                default:
                    BiosFileName = dev.Name + ".bin";
                    break;
            }

            return BiosFileName.ToLower();
        }

        /// <summary>
        /// Returns true only when the file exists and the ASCII bytes "BIOS" begin before the last
        /// 20 bytes; the bound keeps i + 3 in range and makes any file of 20 bytes or fewer fail.
        /// </summary>
        public static bool IsValidCALTATRABiosFile(string cBiosFile) {
            if (!File.Exists(cBiosFile)) {
                return false;
            }
            byte[] Buff = File.ReadAllBytes(cBiosFile);
            // find the BIOS
            for (int i = 0; i < Buff.Length - 20; i++) {
                if (Buff[i] == 'B' && Buff[i + 1] == 'I' && Buff[i + 2] == 'O' && Buff[i + 3] == 'S') {
                    return true;
                }
            }

            return false;
        }
        
        public static int GetLatestBiosVerByBiosID(string BiosFilePath, int BiosID) {

            if (!File.Exists(BiosFilePath + "mmimyk.cfg")) {
                return -1;
            }

            string[] lines = File.ReadAllLines(BiosFilePath + "mmimyk.cfg");
            string MMIFile=null;
            string sBiosID = BiosID.ToString();
            foreach (string line in lines) {
                if (line.StartsWith("!DOWN ")) {
                    // RemoveEmptyEntries keeps word positions stable when words are separated by
                    // more than one space; words[0] is "!DOWN".
                    string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length>= 5 && words[2] == "BIOS" && words[3] == "CHKC") {
                        if (words[4] == sBiosID) {
                            MMIFile = words[1].ToLower();
                            break;
                        }
                    }
                }
            }
            // BiosID 13 falls back to mmimyk.bin when no "!DOWN" line names a file for it.
            if (String.IsNullOrEmpty( MMIFile) && BiosID == 13) {
                MMIFile = "mmimyk.bin";
            }

            if (string.IsNullOrEmpty(MMIFile)) {
                return -1;
            }

            int BiosVer = -1;
            foreach (string line in lines) {
                if (line.StartsWith("// ")) {
                    string[] words = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length >= 3 && words[1].ToLower()== MMIFile ) {
                        // A version token shorter than 4 characters, or one with non-numeric last
                        // two characters, gives -1 and stops the search.
                        if (words[2].Length < 4 || !int.TryParse(words[2].Substring(words[2].Length - 2, 2), out BiosVer)) {
                            BiosVer = -1;
                            break;
                        }
                        int Ver=0;
                        // The character between the major and minor parts is skipped whatever it
                        // is, and a non-numeric major part gives -1.
                        if (int.TryParse( words[2].Substring(0,words[2].Length - 3), out Ver)) {
                            BiosVer = Ver * 100 + BiosVer;
                        }
                        else {
                            BiosVer = -1;
                        }

                        break;
                    }
                }
            }

            // Even after a version has been parsed, a BIOS file that is not in the folder gives
            // -1.
            if (!File.Exists(BiosFilePath + MMIFile)) {
                return -1;
            }

            // The result is still -1 when no "// " line names the file.
            return BiosVer;

        }


    }
}
