/*
 * Stand-in for MyKClass and MyKClass_base of the maker's MyKLibrary.dll (can't be had): the "MyK"
 * USB interface device (CAN and RS485). None is attached here: Initialize finds one simulated
 * device, which opens and closes, keeps the CAN and COM settings it is given and answers its
 * version, bios id and node id. Frames written to it have no bus behind them, so it receives none.
 * Its internal disk is empty; UpdateBios takes its bios file from the mmimyk.cfg of the folder given.
 * CANopenMng is the device's CANopen manager; it talks through the driver handed to its SetDriver.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace MyKLibrary
{
    public class MyKClass_base : TCommDriver
    {
        // bit rate of each speed code (CiA 305 bit timing table); code 9 is automatic
        static readonly int[] Speeds = { 1000000, 800000, 500000, 250000, 125000, 100000, 50000, 20000, 10000, 0 };

        public static int CanSpeedCode2Speed(byte SpeedCode)
        {
            return SpeedCode < Speeds.Length ? Speeds[SpeedCode] : 0;
        }

        /// <summary>
        /// Bit/s to speed code; an unknown rate gives 9 (automatic).
        /// </summary>
        public static byte CanSpeed2SpeedCode(int Speed)
        {
            int i = Array.IndexOf(Speeds, Speed);
            return (byte)(i < 0 ? 9 : i);
        }
    }

    public class MyKClass : MyKClass_base
    {
        public class DirEntryInfo
        {
            public string Name;
            public long Size;
        }

        const string SimulatedSerial = "00000001";
        const int MyKBiosIDValue = 13;

        public TCANopenMng CANopenMng = new TCANopenMng();
        public event DllEventHandlerCOMframeReceived newReceivedCOMframe;
        public int RxBufferSize = 4096;
        public int MyKVersion { get { return IsOpen() ? version : 0; } }
        public int MyKBiosID { get { return IsOpen() ? MyKBiosIDValue : 0; } }
        public float ProgressPercent;
        public string ProgressDescr = "";

        bool open, acq;
        int version = 412;
        byte nodeid = 127, speed = 6;
        int baudrate = 19200, comsettings;
        List<DirEntryInfo> Disk = new List<DirEntryInfo>();

        public void Initialize(out string[] list, out string[] descr)
        {
            list = new string[] { SimulatedSerial };
            descr = new string[] { "MyK (simulated)" };
        }

        public bool OpenConnection(string ID)
        {
            open = ID == SimulatedSerial;
            return open;
        }

        public void CloseConnection()
        {
            acq = false;
            open = false;
        }

        public bool IsOpen()
        {
            return open;
        }

        public override bool IsCommunicationOpen()
        {
            return open && acq;
        }

        public void StartAcq()
        {
            acq = open;
        }

        public void StartAcqMode(int Mode)
        {
            acq = open;
        }

        public void StopAcq()
        {
            acq = false;
        }

        public int GetMyKNodeID()
        {
            return open ? nodeid : -1;
        }

        public void GetCANSettings(ref byte NodeID, ref byte Speed)
        {
            NodeID = nodeid;
            Speed = speed;
        }

        public void SetCANSettings(byte NodeID, byte Speed)
        {
            nodeid = NodeID;
            speed = Speed;
        }

        public void SetCOMSettings(int BaudRate, int Settings)
        {
            baudrate = BaudRate;
            comsettings = Settings;
        }

        /// <summary>The RS485 line of the device: no bus behind it, nothing comes back.</summary>
        public bool RS485Write(byte Len, byte[] Data)
        {
            return IsCommunicationOpen();
        }

        /// <summary>The CAN line of the device: no bus behind it, nothing comes back.</summary>
        public override bool CanWrite(UInt32 CobID, bool Extended, int Len, byte[] Data)
        {
            return IsCommunicationOpen();
        }

        /// <summary>Reads object Index/SubIndex of a node through the CANopen manager.</summary>
        public bool ReadVar(byte NodeID, int Index, byte SubIndex, ref UInt32 Value)
        {
            int v = 0;
            if (CANopenMng.ReadVar(NodeID, (Index << 8) | SubIndex, ref v) != 0)
                return false;
            Value = (UInt32)v;
            return true;
        }

        public List<DirEntryInfo> GetDir(string Path, bool Recurse)
        {
            return new List<DirEntryInfo>(Disk);
        }

        /// <summary>
        /// Flashes the device's bios: the file that Folder's mmimyk.cfg names for bios id 13
        /// ("!DOWN file BIOS CHKC 13", version from "// file x.yy"). Erases the internal disk.
        /// </summary>
        public bool UpdateBios(string Folder)
        {
            ProgressPercent = 0;
            ProgressDescr = "Reading bios file";
            string cfg = Path.Combine(Folder, "mmimyk.cfg");
            if (!open || !File.Exists(cfg))
                return false;
            string file = null;
            int ver = -1;
            foreach (string line in File.ReadAllLines(cfg))
            {
                string[] w = line.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (w.Length >= 5 && w[0] == "!DOWN" && w[2] == "BIOS" && w[3] == "CHKC" && w[4] == MyKBiosIDValue.ToString())
                    file = w[1].ToLower();
                else if (w.Length >= 3 && w[0] == "//" && file != null && w[1].ToLower() == file)
                {
                    decimal d;
                    if (decimal.TryParse(w[2], System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out d))
                        ver = (int)(d * 100);
                }
            }
            if (file == null || ver < 0 || !File.Exists(Path.Combine(Folder, file)))
                return false;
            byte[] bios = File.ReadAllBytes(Path.Combine(Folder, file));
            Disk.Clear();
            for (int done = 0; done < bios.Length; done += 1024)
            {
                ProgressPercent = (float)done / bios.Length;
                ProgressDescr = "Writing bios " + done + "/" + bios.Length;
                Thread.Sleep(1);
            }
            ProgressPercent = 1;
            ProgressDescr = "Bios updated";
            version = ver;
            return true;
        }
    }
}
