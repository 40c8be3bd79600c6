/*
 * Connects the debugger to an emulated controller through a named shared-memory block, or through
 * an AllaNexInterface instance when UseDll is set, and mirrors its I/O, display, buzzer, LEDs and
 * keys into public fields. Connect claims the session by setting a flag bit and loads saved
 * digital and analog inputs from IOFile. Disconnect writes those inputs back and releases the
 * claim. Between those two calls, ReadO and ReadDisplay pull outputs and screen state, and WriteI
 * and Pressed push inputs, each holding the block's lock while it works. GetScaledAI can convert
 * analog inputs into simulated sensor values, and GetDisplayImage renders the display as a bitmap.
 */
using LandeTec;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using static NVMDebugger.Interpolate;

namespace NVMDebugger
{
    public class TEmulationIO
    {
        /// <summary>
        /// When true, ReadO also copies DI and AI back from shared memory, so inputs set on the
        /// emulator side overwrite the local values.
        /// </summary>
        public bool PassiveModeIN
        {
            get { return GlobalProperties.PassiveModeIN; }
        }
        /// <summary>
        /// The finalizer runs Disconnect, so an object collected without an explicit Disconnect
        /// still saves its inputs to IOFile and clears the connection flag.
        /// </summary>
        ~TEmulationIO()
        {
            Disconnect();
        }
        public Int32 SessionID = 1;
        public Int32 LastComSize = 0;
        /// <summary>
        /// Filled by ReadO and WriteI from two shared-memory fields: the 32-bit value at offset 1
        /// times 1000, plus the 16-bit value at offset 5. For example, 12 and 345 give 12345.
        /// </summary>
        public Int64 TimerSec = 0;
        public Boolean Changed = false;
        /// <summary>
        /// Text file holding the saved input line; it is read on Connect and rewritten in place on
        /// Disconnect.
        /// </summary>
        public string IOFile;
        // IO
        public Int32[] DI = new Int32[33];
        public Int32[] DO = new Int32[33];
        public Int32[] AI = new Int32[33];
        /// <summary>
        /// Per-channel conversion mode used by GetScaledAI: 0 passes the raw value, 1 scales
        /// linearly between AIScaleMin and AIScaleMax, 2 applies a 0.385 slope, 3 to 6 use NTC
        /// curves, and 7 does a table lookup.
        /// </summary>
        public Int32[] AIScaledInput = new Int32[33];
        public double[] AIScaleMin = new double[33];
        public double[] AIScaleMax = new double[33];
        public double[] AIScaleP3 = new double[33];
        public Int32[] AO = new Int32[33];
        public Int32[] AIType = new Int32[33];
        public Int32[] AOType = new Int32[33];
        /// <summary>
        /// Set by ReadO when the type code read for a channel is not in that channel's allowed list
        /// from ReadDeviceConfig.
        /// </summary>
        public bool[] AITypeInvalid  = new bool[33];
        public bool[] AOTypeInvalid = new bool[33];
        /// <summary>
        /// Channel counts set by ReadDeviceConfig; channels above numAI or numAO get no
        /// allowed-type list and are never flagged invalid.
        /// </summary>
        public int numDI = 32;
        public int numDO = 32;
        public int numAI = 32;
        public int numAO = 32;
        public int MaxThreads = 5;
        public string Keyboard = "UDXORL";
        public int Brightness = 100;
        public int NodeID = 0;
        // Options
        public Boolean SimulatePhysicalIO = false;
        public Boolean BacklightAlwaysOn = false;
        /// <summary>
        /// Created by Init on both paths; RunApp needs it, and GetBiosVer falls back to a static
        /// call without it.
        /// </summary>
        protected AllaNexInterface dll;
        // Display
        public int DisplayW = 128;
        public int DisplayH = 64;
        /// <summary>
        /// Indexed [row, column]. The second dimension's length of 256 is also the row stride
        /// ReadDisplay uses in shared memory, even though only DisplayW columns are filled.
        /// </summary>
        public bool[,] DisplayData = new bool[128, 256];
        public Boolean Buzzer = false;
        public Boolean[] Led = new Boolean[3];
        // Keyboard
        protected string[] AllowedAIType = new string[33];
        protected string[] AllowedAOType = new string[33];
        protected string[] AllowedDIType = new string[33];
        protected string[] AllowedDOType = new string[33];
        public Int64 kbdLeds = 0;
        /// <summary>
        /// Bitmask of currently held keys: bit k is set while key k is pressed.
        /// </summary>
        protected Int32 kbdStatus = 0;
        /// <summary>
        /// Shared-memory block holding the emulator state. Init sets it to null when UseDll is
        /// true, and Disconnect then skips the flag and Free steps.
        /// </summary>
        private TSharedMemory CALTATRAStatus = new TSharedMemory();
        public Boolean UseDll = false;
        internal TMacroRecorder MacroRec = new TMacroRecorder();
        /// <summary>
        /// Must run before RunApp can work. With UseDll, the interface is built for SessionID and
        /// reset at once; otherwise it is built with session 0 and the shared-memory path stays in
        /// use.
        /// </summary>
        public virtual void Init()
        {
            if (UseDll)
            {
                CALTATRAStatus = null;
                dll = new AllaNexInterface(SessionID,null,false);
                dll.InvokeReset();
            }
            else dll = new AllaNexInterface(0, null, true);
        }
        public virtual Boolean Connect(string cSessionName, Boolean bForceConnection)
        {
            if (UseDll)
            {
            }
            else
            {
                // Strips backslashes, colons and spaces and upper-cases the result so a path-like
                // name maps to a single block name. For example, C:\My Sim becomes CMYSIM.
                cSessionName = cSessionName.Replace("\\", "").Replace(":", "").Replace(" ", "").ToUpper();
                // The block is 51200 bytes. Every offset the read and write methods use falls
                // inside it; the highest is the 16-bit node ID at 33609.
                CALTATRAStatus.CreateSharedMemory(cSessionName, 51200);
                CALTATRAStatus.LockRW();
                // Bit 0x02 of byte 0 marks the session as claimed. Without force, the call frees
                // the block and fails rather than sharing it.
                if (!bForceConnection)
                    if ((CALTATRAStatus.ReadUInt8(0) & 0x02) != 0)
                    {
                        CALTATRAStatus.Free();
                        return false;
                    }
                // Sets the claim bit while keeping the other bits of byte 0; Disconnect clears
                // only this bit.
                CALTATRAStatus.WriteUInt8(0, (byte)(CALTATRAStatus.ReadUInt8(0) | 0x02));
                CALTATRAStatus.UnLock();
            }
            // Loads saved DI and AI values on both paths, so inputs survive between sessions.
            ReadI_FromFile();
            return true;
        }
        public virtual void Disconnect()
        {
            // With UseDll the interface is shut down, and since the block is null the method
            // returns right after saving inputs. Otherwise nothing is saved unless the block is
            // connected.
            if (UseDll)
            {
                if (dll != null) dll.InvokeDone();
            }
            else 
            {
                if (!CALTATRAStatus.isConnected()) return;
            }
            WriteI_ToFile();
            if (CALTATRAStatus == null) return;
            CALTATRAStatus.LockRW();
            // Clears only the claim bit set by Connect, so a later Connect without force can
            // succeed.
            CALTATRAStatus.WriteUInt8(0, (byte)(CALTATRAStatus.ReadUInt8(0) & ~0x02));
            CALTATRAStatus.UnLock();
            CALTATRAStatus.Free();
        }
        public Int32 GetBiosVer()
        {
            // Without an interface instance, the static query is used instead.
            if (dll == null) return AllaNexInterface.GetBiosVer();
            else return dll.InvokeGetBiosVer();
        }
        public Boolean RunApp(string cPkFile)
        {
            // Fails without side effects when the package file is missing or Init has not created
            // the interface; otherwise it loads, resets and runs, in that order.
            if (!File.Exists(cPkFile)) return false;
            if (dll == null) return false;
            dll.InvokeLoadBin(cPkFile);
            dll.InvokeReset();
            dll.InvokeRun(RunMode.NVM_RUNB, 0, 0);
            return true;
        }
        // From simulation to emulation
        public void ReadI_FromFile()
        {
            // Reads only the first line starting with "IO ". It skips the time field up to the
            // first |, then takes each 0 or 1 as the next DI channel (ignoring spaces), then
            // parses space-separated AI numbers up to the next |. Any exception, including a
            // missing file, is swallowed, and channels parsed before it keep their new values.
            try
            {
                using (var sr = new StreamReader(IOFile))
                {
                    var line = "";
                    while ((line = sr.ReadLine()) != null)
                    {
                        if (line.StartsWith("IO "))
                        {
                            line = line.Remove(0, 3);
                            while (!line.StartsWith("|"))
                                line = line.Remove(0, 1);
                            line = line.Remove(0, 1);
                            var loop = 1;
                            while (!line.StartsWith("|"))
                            {
                                if (line.Substring(0, 1) == "0") DI[loop++] = 0;
                                else if (line.Substring(0, 1) == "1") DI[loop++] = 1;
                                line = line.Remove(0, 1);
                            }
                            line = line.Remove(0, 1);
                            loop = 1;
                            while (!line.StartsWith("|"))
                            {
                                line = line.Trim();
                                int n = line.IndexOf(" ");
                                // int.Parse accepts the sign written by WriteI_ToFile, so
                                // "+0000000042" gives 42. In a line written by that method the
                                // last number is followed by " |", so a space is found before the
                                // closing bar.
                                AI[loop++] = int.Parse(line.Substring(0, n));
                                line = line.Remove(0, n);
                                line = line.Trim();
                            }
                            line = line.Remove(0, 1);
                            break;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Reads outputs and channel types from fixed offsets: AI types from byte 327 and AO types
        /// from byte 359 (one byte each), DO bytes from 39, and AO as 32-bit values from 199 in
        /// 4-byte steps. The lock is held for the whole pass.
        /// </summary>
        public virtual void ReadO()
        {
            Int32 a;
            if (!CALTATRAStatus.isConnected()) return;
            CALTATRAStatus.LockRW();
            TimerSec = CALTATRAStatus.ReadUInt32(1) * 1000u + CALTATRAStatus.ReadUInt16(5);
            NodeID = CALTATRAStatus.ReadInt16(33609);
            a = 327;
            for (var i = 1; i < AIType.Length; i++)
            {
                AIType[i] = CALTATRAStatus.ReadInt8(a++);
                // For example, AI type 4 is absent from the default AI list, so that channel is
                // flagged. A null list, as for channels above numAI, never flags.
                if ((AllowedAIType[i] != null) && (AllowedAIType[i].IndexOf(";" + AIType[i] + ";") < 0)) AITypeInvalid[i] = true; else AITypeInvalid[i] = false;
            }
            a = 359;
            for (var i = 1; i < AOType.Length; i++)
            {
                AOType[i] = CALTATRAStatus.ReadInt8(a++);
                if ((AllowedAOType[i] != null) && (AllowedAOType[i].IndexOf(";" + AOType[i] + ";") < 0)) AOTypeInvalid[i] = true; else AOTypeInvalid[i] = false;
            }
            a = 39;
            for (var i = 1; i < DO.Length; i++) DO[i] = CALTATRAStatus.ReadInt8(a++);
            if (PassiveModeIN)
            {
                // In passive mode, inputs are read back from the same offsets WriteI writes: AI
                // from 71 in 4-byte steps and DI bytes from 7.
                a = 71;
                for (var i = 1; i < AI.Length; i++, a += 4) AI[i] = CALTATRAStatus.ReadInt32(a);
                a = 7;
                for (var i = 1; i < DI.Length; i++) DI[i] = CALTATRAStatus.ReadInt8(a++);
            }
            a = 199;
            for (var i = 1; i < AO.Length; i++, a += 4) AO[i] = CALTATRAStatus.ReadInt32(a);
            CALTATRAStatus.UnLock();
        }
        /// <summary>
        /// Pushes DI bytes to offset 7 and AI values to offset 71 in 4-byte steps. Each AI passes
        /// through GetScaledAI, so the block receives converted values while the AI array keeps the
        /// raw ones. Returns -1 when not connected, otherwise 1.
        /// </summary>
        public virtual Int32 WriteI()
        {
            if (!CALTATRAStatus.isConnected()) return -1;
            CALTATRAStatus.LockRW();
            TimerSec = CALTATRAStatus.ReadUInt32(1) * 1000u + CALTATRAStatus.ReadUInt16(5);
            Int32 a = 7;
            for (var i = 1; i < DI.Length; i++) CALTATRAStatus.WriteInt8(a++, DI[i]);
            a = 71;
            for (var i = 1; i < AI.Length; i++, a += 4)
            {
                Int32 AIv;
                AIv = GetScaledAI(i);
                CALTATRAStatus.WriteInt32(a, AIv);
            }
            CALTATRAStatus.UnLock();
            return 1;
        }
        /// <summary>
        /// Casts each char to a byte, keeping only its low 8 bits, so '|' becomes 0x7C.
        /// WriteI_ToFile uses it for its ASCII template text.
        /// </summary>
        public Byte[] String2ByteArray(string s)
        {
            var bytes = new byte[s.Length];
            for (var LoopCounter = 0; LoopCounter < s.Length; ++LoopCounter) bytes[LoopCounter] = (byte)s[LoopCounter];
            return (bytes);
        }
        /// <summary>
        /// Saves DI and AI into the IO line of IOFile by overwriting characters in place, leaving
        /// the time, DO and AO fields untouched. Returns 1 on success and -1 if any exception
        /// occurs.
        /// </summary>
        public Int32 WriteI_ToFile()
        {
            try
            {
                using (var fs = new FileStream(IOFile, FileMode.OpenOrCreate))
                {
                    Byte[] smallbuffer;
                    // A file under 1748 bytes is treated as lacking the template. The template is
                    // then written from position 0 over any existing bytes: a blank line, the
                    // column header, a zeroed IO line and another blank line.
                    if (fs.Length < 1748)
                    {      // IO header & line with separator
                        smallbuffer = String2ByteArray("\n");
                        fs.Write(smallbuffer, 0, smallbuffer.Length);
                        smallbuffer = String2ByteArray("-- ------TIME- | --DI----------------------------------- | ------AI1-- ------AI2-- ------AI3-- ------AI4-- ------AI5-- ------AI6-- ------AI7-- ------AI8-- ------AI9-- ------AI10- ------AI11- ------AI12- ------AI13- ------AI14- ------AI15- ------AI16- ------AI17- ------AI18- ------AI19- ------AI20- ------AI21- ------AI22- ------AI23- ------AI24- ------AI25- ------AI26- ------AI27- ------AI28- ------AI29- ------AI30- ------AI31- ------AI32- | --DO----------------------------------- | ------AO1-- ------AO2-- ------AO3-- ------AO4-- ------AO5-- ------AO6-- ------AO7-- ------AO8-- ------AO9-- ------AO10- ------AO11- ------AO12- ------AO13- ------AO14- ------AO15- ------AO16- ------AO17- ------AO18- ------AO19- ------AO20- ------AO21- ------AO22- ------AO23- ------AO24- ------AO25- ------AO26- ------AO27- ------AO28- ------AO29- ------AO30- ------AO31- ------AO32- |\n"
                               );
                        fs.Write(smallbuffer, 0, smallbuffer.Length);
                        smallbuffer = String2ByteArray("IO       00000 | 0000 0000 0000 0000 0000 0000 0000 0000 | +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 | 0000 0000 0000 0000 0000 0000 0000 0000 | +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 +0000000000 |\n"
                            );
                        fs.Write(smallbuffer, 0, smallbuffer.Length);
                        smallbuffer = String2ByteArray("\n");
                        fs.Write(smallbuffer, 0, smallbuffer.Length);
                    }
                    // Search for string "\nIO "
                    Byte[] cComSearch = new byte[50];
                    // Scans one byte offset at a time for the four bytes newline, I, O, space.
                    // Requiring the newline means only "IO " at the start of a line matches.
                    int p = 0;
                    while (true)
                    {
                        fs.Seek(p++, SeekOrigin.Begin);
                        if (fs.Read(cComSearch, 0, 4) < 4) break; // eof
                        if ((cComSearch[0] == 0x0a) && (cComSearch[1] == 0x49) && (cComSearch[2] == 0x4F) && (cComSearch[3] == 0x20))
                        {
                            // DI
                            // Position the file pointer right after "|": '\nIO       00000 | 0000'
                            while (cComSearch[0] != 0xff)
                            {
                                // ReadByte returns -1 at end of file, which the byte cast turns
                                // into 0xff, so the 0xff tests in these loops stop at end of file.
                                cComSearch[0] = (Byte)fs.ReadByte();
                                if (cComSearch[0] == 0x7C) break;
                            }
                            int loop = 1;
                            while (cComSearch[0] != 0xff)
                            {
                                cComSearch[0] = (Byte)fs.ReadByte();
                                if (cComSearch[0] == 0x7C) break;
                                // Each non-space character before the next | is one DI digit. The
                                // stream steps back onto it and overwrites it with 1 or 0, so the
                                // line keeps its length; the template holds 32 digits in groups of
                                // four.
                                if (cComSearch[0] != 0x20)
                                {
                                    fs.Seek(-1, SeekOrigin.Current);
                                    if (DI[loop++] != 0) fs.WriteByte((Byte)'1'); else fs.WriteByte((Byte)'0');
                                }
                            }
                            // AI
                            // Position the file pointer right after "|".
                            loop = 1;
                            while (cComSearch[0] != 0xff)
                            {
                                cComSearch[0] = (Byte)fs.ReadByte();
                                // Skips the single space before each value. After the DI loop, the
                                // position is just past the |, so the first byte read is that
                                // space.
                                if (cComSearch[0] == 0x20) cComSearch[0] = (Byte)fs.ReadByte();
                                if (cComSearch[0] == 0x7C) break;
                                fs.Seek(-1, SeekOrigin.Current);
                                // The format always writes a sign and ten digits, so 42 gives
                                // "+0000000042" and -7 gives "-0000000007". This fills the
                                // 11-character template slots exactly, so no neighbouring text is
                                // overwritten.
                                String s_AI = AI[loop++].ToString("+0000000000;-0000000000");
                                for (var i = 0; i < s_AI.Length; i++)
                                {
                                    fs.WriteByte((Byte)s_AI[i]);
                                }
                            }
                            // Only the first IO line is updated.
                            break;
                        }
                    }
                    fs.Close();
                }
            }
            catch (Exception)
            {
                return -1;
            }
            return 1;
        }
        public void WriteCom(string s)
        {
        }
        /// <summary>
        /// Pixel bytes start at offset 811 with a row stride of 256, the second dimension of
        /// DisplayData. For example, row 2, column 5 is read from 811 + 512 + 5 = 1328. Any nonzero
        /// byte is a lit pixel.
        /// </summary>
        public virtual void ReadDisplay()
        {
            if (!CALTATRAStatus.isConnected()) return;
            CALTATRAStatus.LockRW();
            Int32 i = 811;
            for (var vDisplayH = 0; vDisplayH < DisplayH; vDisplayH++)
                for (var vDisplayW = 0; vDisplayW < DisplayW; vDisplayW++)
                    DisplayData[vDisplayH, vDisplayW] = !(CALTATRAStatus.ReadUInt8(i + (vDisplayH * (DisplayData.GetUpperBound(1) + 1)) + vDisplayW) == 0);
            // The buzzer is byte 810 and the three LEDs are bytes 807 to 809; each is on when
            // nonzero.
            if (CALTATRAStatus.ReadUInt8(810) != 0) Buzzer = true; else Buzzer = false;
            for (int v = 0; v < Led.Length; v++) Led[v] = CALTATRAStatus.ReadInt8(807 + v) == 0 ? false : true;
            kbdLeds = CALTATRAStatus.ReadInt32(33583);
            Brightness = CALTATRAStatus.ReadInt8(33608);
            CALTATRAStatus.UnLock();
        }
        public Int32 ActiveKey
        {
            get { return kbdStatus; }
        }
        /// <summary>
        /// Updates the key bitmask and touches shared memory only when the mask actually changed,
        /// so repeated press events for an already held key do nothing.
        /// </summary>
        public virtual void Pressed(Byte k, Boolean pressed)
        {
            Int32 s = kbdStatus;
            if (pressed) kbdStatus |= (1 << k);
            else kbdStatus &= ~(1 << k);
            if (s != kbdStatus)
            {
                if (!CALTATRAStatus.isConnected()) return;
                CALTATRAStatus.LockRW();
                // The current mask sits at 33579, a one-byte index at 33587, and a five-slot ring
                // of 32-bit masks from 33588. The new mask goes into the slot the index names,
                // then the index advances and wraps from 4 to 0. For example, index 4 writes at
                // 33588 + 16 = 33604.
                Int32 a = 33579;
                Int32 i = CALTATRAStatus.ReadInt8(a + 8);
                CALTATRAStatus.WriteInt32(a + 9 + 4 * i, kbdStatus);
                i++; if (i >= 5) i = 0;
                CALTATRAStatus.WriteInt8(a + 8, i);
                CALTATRAStatus.WriteInt32(a, kbdStatus);
                CALTATRAStatus.UnLock();

                // Only changes that reached a connected block are recorded, because the
                // not-connected case returned earlier; kbdStatus itself is updated in both cases.
                MacroRec.AddKeyPressed(ActiveKey);
            }
        }
        /// <summary>
        /// With a device section, channel counts default to 32, and each channel up to its count
        /// gets an allowed-type list from keys such as AI3Type, wrapped in semicolons; channels
        /// above the count get null. An empty device name applies the same defaults without the
        /// INI. For example, numAI=8 leaves AI channels 9 to 32 unchecked by ReadO.
        /// </summary>
        public void ReadDeviceConfig(TIniFile devices, string device)
        {
            int i;
            if (device != "")
            {
                numDI = devices.GetINIInt(device, "numDI", DI.Length - 1);
                numDO = devices.GetINIInt(device, "numDO", DO.Length - 1);
                numAI = devices.GetINIInt(device, "numAI", AI.Length - 1);
                numAO = devices.GetINIInt(device, "numAO", AO.Length - 1);
                i = 1;
                while (i < AllowedAIType.Length)
                {
                    if (i > numAI) AllowedAIType[i] = null;
                    else AllowedAIType[i] = ";" + devices.GetINIString(device, "AI" + i + "Type", "0;1;2;3;6;7;8;9;10;12;13;14;15;16;17;18;19") + ";";
                    if (i > numAO) AllowedAOType[i] = null;
                    else AllowedAOType[i] = ";" + devices.GetINIString(device, "AO" + i + "Type", "0;4;5;8;11") + ";";
                    i++;
                }
                // Keeps the current MaxThreads value when the key is missing.
                MaxThreads = devices.GetINIInt(device, "MaxThreads", MaxThreads);
            }
            else
            {
                numDI = DI.Length - 1;
                numDO = DO.Length - 1;
                numAI = AI.Length - 1;
                numAO = AO.Length - 1;
                i = 1;
                while (i < AllowedAIType.Length)
                {
                    if (i > numAI) AllowedAIType[i] = null;
                    else AllowedAIType[i] = ";0;1;2;3;6;7;8;9;10;12;13;14;15;16;17;18;19;";
                    if (i > numAO) AllowedAOType[i] = null;
                    else AllowedAOType[i] = ";0;4;5;8;11;";
                    i++;
                }
            }
        }
        /// <summary>
        /// Maps type codes to labels. Codes 1 and 12 depend on whether the channel is an input, and
        /// unknown codes come back as their decimal text, so 25 gives "25".
        /// </summary>
        public static String GetIOTypeText(IO_TYPE Typ, Int32 IOType)
        {
            switch (IOType)
            {
                case 0: return "---";
                case 1: return Typ == IO_TYPE.AI_TYPE ? "NTC" : "EXV";
                case 2: return "0-5 V";
                case 3: return "4-20 mA";
                case 4: return "PPM";
                case 5: return "PWM";
                case 6: return "PT1000";
                case 7: return "0-1 V";
                case 8: return "0-10 V";
                case 9: return "0-20 mA";
                case 10: return "DIG";
                case 11: return "FREQ";
                case 12: return (Typ == IO_TYPE.AI_TYPE || Typ == IO_TYPE.DI_TYPE) ? "CNT" : "SSR";
                case 13: return "RES";
                case 14: return "0-5Vnop";
                case 15: return "PTC";
                case 16: return "SHP";
                case 17: return "SHT";
                case 18: return "PT1000m";
                case 19: return "RATIOM";
                default: return "" + IOType;
            }
        }
        // AI methods
        protected Int32 GetScaledAI(Int32 i)
        {
            // Returns AI[i] unchanged unless SimulatePhysicalIO is on and the channel's mode is
            // nonzero; modes above 7 or below 0 also fall through unchanged. The result is rounded
            // with Math.Round, which rounds halves to even.
            Double d1 = AI[i];
            if (SimulatePhysicalIO && (AIScaledInput[i] != 0))
            {
                if (AIScaledInput[i] == 1)
                {
                    // Mode 1 first maps the raw value to a fraction of the AIScaleMin to
                    // AIScaleMax range, then to the span for the channel type. For example, with
                    // min 0, max 1000 and AI 250, type 3 gives 0.25 * 16000 + 4000 = 8000 and type
                    // 2 gives 1250.
                    d1 = (d1 - AIScaleMin[i]) / (AIScaleMax[i] - AIScaleMin[i]);
                    // convert to phisical unit
                    if (AIType[i] == 2) d1 *= 5000;  // mV
                    else if (AIType[i] == 3) d1 = d1 * 16000.0 + 4000; // uA
                    else if (AIType[i] == 9) d1 *= 20000; // uA
                    else if (AIType[i] == 7) d1 *= 1000; // mV
                    else if (AIType[i] == 8) d1 *= 10000;  // mV
                    else if (AIType[i] == 13) d1 *= 1000;
                    else if (AIType[i] == 14) d1 *= 5000;  // mV
                    else d1 *= 1000;
                }
                else if (AIScaledInput[i] == 2)
                {
                    // Mode 2 is a straight line with slope 0.385 through 1000 at zero, so AI 200
                    // gives 1077. For type 18 the raw value is first divided by 100 and the result
                    // multiplied by 1000, so 2000 gives 1007700.
                    if (AIType[i] == 18) d1 = (d1 / 100.0 * 0.385 + 1000) * 1000;
                    else d1 = d1 * 0.385 + 1000;
                }
                else
                { //Curve Type
                    double a, b, c;
                    // Modes 3 to 6 divide the raw value by 10, so 250 becomes 25.0, and pass it to
                    // CalcNTC with that mode's coefficient set.
                    if (AIScaledInput[i] == 3)
                    { // 10K3B
                        a = 0.001033484427;
                        b = 0.0002384649295;
                        c = 1.589481696E-7;
                        d1 = CalcNTC(d1 / 10.0, a, b, c);
                    }
                    else if (AIScaledInput[i] == 4)
                    { // SHPI
                        a = 0.0006504931517;
                        b = 0.0002287024459;
                        c = 7.157170179E-8;
                        d1 = CalcNTC(d1 / 10.0, a, b, c);
                    }
                    else if (AIScaledInput[i] == 5)
                    { // ZWL
                        a = 0.000801954204964345;
                        b = 0.000211601072044177;
                        c = 7.59594885749E-8;
                        d1 = CalcNTC(d1 / 10.0, a, b, c);
                    }
                    else if (AIScaledInput[i] == 6)
                    { // SHT
                        a = 0.00151977326621187;
                        b = 0.0002218143105507;
                        c = 3.49990176515994E-7;
                        d1 = CalcNTC(d1 / 10.0, a, b, c);
                    }
                    else if (AIScaledInput[i] == 7)
                    { // Pt1000. Norma 60751-1 
                        // Table of (X, Y) pairs with X ascending from -60 to 250: in steps of 2 up
                        // to -30, 1 up to 100, 2 up to 200 and 10 beyond. Y is 1000.0 at X = 0.
                        TPoints[] fPoints = new TPoints[]{
                               new TPoints(-60, 751.8), new TPoints(-58, 759.5), new TPoints(-56, 767.3), new TPoints(-54, 775.1), new TPoints(-52, 783.0), new TPoints(-50, 790.9), new TPoints(-48, 798.8), new TPoints(-46, 806.8), new TPoints(-44, 814.7), new TPoints(-42, 822.8),
                               new TPoints(-40, 830.8), new TPoints(-38, 838.9), new TPoints(-36, 847.1), new TPoints(-34, 855.2), new TPoints(-32, 863.4), new TPoints(-30, 871.7), new TPoints(-29, 875.8), new TPoints(-28, 880.0), new TPoints(-27, 884.1), new TPoints(-26, 888.3),
                               new TPoints(-25, 892.5), new TPoints(-24, 896.7), new TPoints(-23, 900.8), new TPoints(-22, 905.0), new TPoints(-21, 909.3), new TPoints(-20, 913.5), new TPoints(-19, 917.7), new TPoints(-18, 922.0), new TPoints(-17, 926.2), new TPoints(-16, 930.5),
                               new TPoints(-15, 934.7), new TPoints(-14, 939.0), new TPoints(-13, 943.3), new TPoints(-12, 947.6), new TPoints(-11, 951.9), new TPoints(-10, 956.2), new TPoints( -9, 960.6), new TPoints( -8, 964.9), new TPoints( -7, 969.3), new TPoints( -6, 973.6),
                               new TPoints( -5, 978.0), new TPoints( -4, 982.4), new TPoints( -3, 986.8), new TPoints( -2, 991.2), new TPoints( -1, 995.6), new TPoints(  0,1000.0), new TPoints(  1,1004.4), new TPoints(  2,1008.9), new TPoints(  3,1013.3), new TPoints(  4,1017.8),
                               new TPoints(  5,1022.3), new TPoints(  6,1026.7), new TPoints(  7,1031.2), new TPoints(  8,1035.7), new TPoints(  9,1040.3), new TPoints( 10,1044.8), new TPoints( 11,1049.3), new TPoints( 12,1053.9), new TPoints( 13,1058.4), new TPoints( 14,1063.0),
                               new TPoints( 15,1067.6), new TPoints( 16,1072.2), new TPoints( 17,1076.8), new TPoints( 18,1081.4), new TPoints( 19,1086.0), new TPoints( 20,1090.7), new TPoints( 21,1095.3), new TPoints( 22,1100.0), new TPoints( 23,1104.6), new TPoints( 24,1109.3),
                               new TPoints( 25,1114.0), new TPoints( 26,1118.7), new TPoints( 27,1123.4), new TPoints( 28,1128.1), new TPoints( 29,1132.9), new TPoints( 30,1137.6), new TPoints( 31,1142.4), new TPoints( 32,1147.1), new TPoints( 33,1151.9), new TPoints( 34,1156.7),
                               new TPoints( 35,1161.5), new TPoints( 36,1166.3), new TPoints( 37,1171.2), new TPoints( 38,1176.0), new TPoints( 39,1180.9), new TPoints( 40,1185.7), new TPoints( 41,1190.6), new TPoints( 42,1195.5), new TPoints( 43,1200.4), new TPoints( 44,1205.3),
                               new TPoints( 45,1210.2), new TPoints( 46,1215.1), new TPoints( 47,1220.1), new TPoints( 48,1225.0), new TPoints( 49,1230.0), new TPoints( 50,1235.0), new TPoints( 51,1240.0), new TPoints( 52,1245.0), new TPoints( 53,1250.0), new TPoints( 54,1255.0),
                               new TPoints( 55,1260.1), new TPoints( 56,1265.1), new TPoints( 57,1270.2), new TPoints( 58,1275.3), new TPoints( 59,1280.3), new TPoints( 60,1285.4), new TPoints( 61,1290.6), new TPoints( 62,1295.7), new TPoints( 63,1300.8), new TPoints( 64,1306.0),
                               new TPoints( 65,1311.1), new TPoints( 66,1316.3), new TPoints( 67,1321.5), new TPoints( 68,1326.7), new TPoints( 69,1331.9), new TPoints( 70,1337.1), new TPoints( 71,1342.4), new TPoints( 72,1347.6), new TPoints( 73,1352.9), new TPoints( 74,1358.2),
                               new TPoints( 75,1363.5), new TPoints( 76,1368.8), new TPoints( 77,1374.1), new TPoints( 78,1379.4), new TPoints( 79,1384.8), new TPoints( 80,1390.1), new TPoints( 81,1395.5), new TPoints( 82,1400.9), new TPoints( 83,1406.3), new TPoints( 84,1411.7),
                               new TPoints( 85,1417.1), new TPoints( 86,1422.5), new TPoints( 87,1428.0), new TPoints( 88,1433.4), new TPoints( 89,1438.9), new TPoints( 90,1444.4), new TPoints( 91,1449.9), new TPoints( 92,1455.4), new TPoints( 93,1460.9), new TPoints( 94,1466.5),
                               new TPoints( 95,1472.0), new TPoints( 96,1477.6), new TPoints( 97,1483.2), new TPoints( 98,1488.8), new TPoints( 99,1494.4), new TPoints(100,1500.0), new TPoints(102,1511.3), new TPoints(104,1522.6), new TPoints(106,1534.0), new TPoints(108,1545.5),
                               new TPoints(110,1557.0), new TPoints(112,1568.5), new TPoints(114,1580.2), new TPoints(116,1591.8), new TPoints(118,1603.6), new TPoints(120,1615.4), new TPoints(122,1627.2), new TPoints(124,1639.1), new TPoints(126,1651.1), new TPoints(128,1663.1),
                               new TPoints(130,1675.2), new TPoints(132,1687.3), new TPoints(134,1699.5), new TPoints(136,1711.8), new TPoints(138,1724.1), new TPoints(140,1736.5), new TPoints(142,1748.9), new TPoints(144,1761.4), new TPoints(146,1774.0), new TPoints(148,1786.6),
                               new TPoints(150,1799.3), new TPoints(152,1812.0), new TPoints(154,1824.8), new TPoints(156,1837.7), new TPoints(158,1850.6), new TPoints(160,1863.6), new TPoints(162,1876.7), new TPoints(164,1889.8), new TPoints(166,1902.9), new TPoints(168,1916.2),
                               new TPoints(170,1929.5), new TPoints(172,1942.9), new TPoints(174,1956.3), new TPoints(176,1969.8), new TPoints(178,1983.4), new TPoints(180,1997.0), new TPoints(182,2010.7), new TPoints(184,2024.5), new TPoints(186,2038.3), new TPoints(188,2052.2),
                               new TPoints(190,2066.1), new TPoints(192,2080.2), new TPoints(194,2094.3), new TPoints(196,2108.4), new TPoints(198,2122.7), new TPoints(200,2137.0), new TPoints(210,2209.5), new TPoints(220,2283.7), new TPoints(230,2359.8), new TPoints(240,2437.6),
                               new TPoints(250,2517.3)
                        };
                        // The raw value is divided by 10 before the lookup, as in modes 3 to 6, so
                        // 250 looks up X = 25.
                        d1 = GetY(fPoints, d1/10);
                    }
                }
            }
            return (Int32)Math.Round(d1);
        }
        /// <summary>
        /// Missing keys default to mode 0, minimum 0 and maximum 1000; SimulatePhysicalIO comes
        /// from the Simulator section.
        /// </summary>
        public void ReadScaledAISettings(TIniFile ini)
        {
            SimulatePhysicalIO = ini.GetINIBool("Simulator", "SimulatePhysicalIO", false);
            for (int i = 1; i < AIScaledInput.Length; i++)
            {
                AIScaledInput[i] = ini.GetINIInt("IOSettings", "AIScaledInput" + i, 0);
                AIScaleMin[i] = ini.GetINIDouble("IOSettings", "AIScaleMin" + i, 0);
                AIScaleMax[i] = ini.GetINIDouble("IOSettings", "AIScaleMax" + i, 1000);
            }
        }
        /// <summary>
        /// Writes the same three keys for channels 1 to 32 that ReadScaledAISettings reads, so
        /// writing and then reading gives back the same mode and range.
        /// </summary>
        public void WriteScaledAISettings(TIniFile ini)
        {
            for (int i = 1; i < AIScaledInput.Length; i++)
            {
                ini.SetINIInt("IOSettings", "AIScaledInput" + i, AIScaledInput[i]);
                ini.SetINIDouble("IOSettings", "AIScaleMin" + i, AIScaleMin[i]);
                ini.SetINIDouble("IOSettings", "AIScaleMax" + i, AIScaleMax[i]);
            }
        }
        /// <summary>
        /// Inverts the Steinhart-Hart relation 1/T = a + b·ln R + c·(ln R)^3 to get R. With T in
        /// kelvin and x = ln R, the cubic c·x^3 + b·x + (a − 1/T) = 0 is solved by Cardano's
        /// formula. For positive b and c, as in every set GetScaledAI passes, T1 is at least |C|/2,
        /// so both cube-root arguments are non-negative.
        /// </summary>
        public static Double CalcNTC(Double DegC, Double a, Double b, Double c)
        {
            Double T, T1, C;
            T = DegC + 273.15;
            C = (a - 1.0 / T) / c;
            T1 = Math.Sqrt(Math.Pow(b / (3.0 * c), 3.0) + Math.Pow(C, 2.0) / 4.0);
            return Math.Exp(Math.Pow(T1 - C / 2.0, 0.3333333333333333) - Math.Pow(T1 + C / 2.0, 0.3333333333333333));
        }
        /// <summary>
        /// Paints each display pixel as an XYScale-sized square, white when lit and blue when not;
        /// the default scale 2 turns 128 by 64 into 256 by 128. When brightness applies, the
        /// darkened copy is returned and the first bitmap is disposed, so the caller owns only the
        /// returned image.
        /// </summary>
        public Image GetDisplayImage(int XYScale = 2, bool ApplyBrightness = true)
        {
            Image im = new Bitmap(DisplayW * XYScale, DisplayH * XYScale);
            Image src = im;
            Graphics g = Graphics.FromImage(im);
            for (var vDisplayH = 0; vDisplayH < DisplayH; vDisplayH++)
                for (var vDisplayW = 0; vDisplayW < DisplayW; vDisplayW++)
                {
                    Brush b = Brushes.White;
                    if (!DisplayData[vDisplayH, vDisplayW]) b = Brushes.Blue;
                    g.FillRectangle(b,vDisplayW * XYScale, vDisplayH * XYScale,XYScale,XYScale);
                }
            // BacklightAlwaysOn keeps the full-brightness image whatever Brightness value was read
            // from the emulator.
            if (ApplyBrightness && !BacklightAlwaysOn)
                im = AdjustBrightness((Bitmap)im, Brightness);
            g.DrawImage(im, 0, 0, im.Size.Width, im.Size.Height);
            g.Dispose();
            if (!ReferenceEquals(src, im)) src.Dispose();
            return im;
        }
        /// <summary>
        /// Builds a color matrix whose last row subtracts (100 − Value)/100 from red, green and
        /// blue on a 0 to 1 scale. For example, Value 60 subtracts 0.4, so white becomes 60% grey
        /// and blue (0,0,1) becomes (0,0,0.6). Value 100 leaves colours unchanged, and values above
        /// 100 add instead. The input bitmap is not disposed here.
        /// </summary>
        public static Bitmap AdjustBrightness(Bitmap Image, int Value) // 0 = black 100 = normal > 100 = White
        {
            Bitmap inputBitmap = Image;

            float nChangePercent = (100-Value)/100.0f;
            Bitmap bm = new Bitmap(inputBitmap.Width, inputBitmap.Height);
            Graphics g = Graphics.FromImage(bm);

            float[][] colorMatrixElements = {
                    new float[] {1,  0,  0,  0, 0},
                    new float[] {0,  1,  0,  0, 0},
                    new float[] {0,  0,  1,  0, 0},
                    new float[] {0,  0,  0,  1,  0},
                    new float[] {-nChangePercent, -nChangePercent, -nChangePercent, 1, 1},
            };

            ColorMatrix cm = new ColorMatrix(colorMatrixElements);
            ImageAttributes ia = new ImageAttributes();
            ia.SetColorMatrix(cm);

            g.DrawImage(inputBitmap, new Rectangle(0, 0, inputBitmap.Width, inputBitmap.Height), 0, 0, inputBitmap.Width, inputBitmap.Height, GraphicsUnit.Pixel, ia);
            ia.Dispose();
            g.Dispose();
            return bm;
        }
 
    }
}
