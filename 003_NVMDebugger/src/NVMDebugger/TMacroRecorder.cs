/*
 * Records key presses and screenshot checkpoints as timed test steps, and saves them as an XML
 * test definition plus PNG images. Time0 holds the recording state: StartRecording sets it to now,
 * and StopRecording resets it to the default date, which IsRecording treats as stopped. Each step
 * stores its time since start in milliseconds and its delay since the previous step in seconds.
 * Save refuses to run while recording is active.
 */
using System;
using System.IO;


namespace NVMDebugger
{
    class TMacroRecorder
    {
        TTestDefinition td = new TTestDefinition();
        public string SaveFile;

        DateTime Time0;
        /// <summary>
        /// Time in ms of the previous step, used to compute each new step's StepDelay.
        /// </summary>
        long LastRT = 0;

        public void StartRecording(string cSaveFile)
        {
            SaveFile = cSaveFile;
            td.TestStepList.Clear();
            td.TestDeviceList.Clear();
            Time0 = DateTime.Now;
            LastRT = 0;
        }

        public void StopRecording()
        {
            if (!IsRecording()) return;

            Time0 = new DateTime();
        }
        public bool IsRecording()
        {
            // The default DateTime has year 1, so any year before 2000 means not recording.
            if (Time0.Year < 2000) return false;
            return true;
        }

        public void AddKeyPressed(int Keys)
        {
            if (!IsRecording()) return;

            long ct = (long)(DateTime.Now - Time0).TotalMilliseconds;

            // A release (mask 0) closes the preceding press, whose Value becomes the hold time in
            // seconds: a press at 1500 ms and a release at 2300 ms give 0.8. A preceding release
            // step has an empty ValueS and is not changed.
            if (Keys == 0 && td.TestStepList.Count > 0)
            {
                Step last = td.TestStepList[td.TestStepList.Count - 1];
                if (last.ActionType == TActionType.KeyPressed && !string.IsNullOrEmpty(last.ValueS))
                {       //finish the last key press
                    last.Value = (ct - last.Time) / 1000.0;
                }
            }

            Step s = new Step();
            s.ActionType = TActionType.KeyPressed;
            s.StepDelay = (ct - LastRT) / 1000.0;
            s.Time = ct;
            s.ValueS = GetKeysAsString(Keys);
            // A press starts with Value 100000, which the next release replaces with the hold
            // time; a release step keeps 0.
            s.Value = (Keys==0)?0: 100000;
            td.TestStepList.Add(s);

            LastRT = ct;

        }

        private string GetKeysAsString(int Keys)
        {
            string ret = "";

            // Bits 0 to 5 map to U, D, X, O, R, L in that order, so mask 5 gives "UX".
            if ((Keys & 1) != 0) ret += "U";
            if ((Keys & 2) != 0) ret += "D";
            if ((Keys & 4) != 0) ret += "X";
            if ((Keys & 8) != 0) ret += "O";
            if ((Keys & 16) != 0) ret += "R";
            if ((Keys & 32) != 0) ret += "L";

            return ret;
        }

        public bool Save()
        {
            if (IsRecording()) return false;

            //delete MatchUI_*.png
            try
            {
                // Old MatchUI images in the save folder are deleted first so numbering restarts at
                // 1 with no leftover files; errors here are ignored.
                DirectoryInfo dirInfo = new DirectoryInfo(Path.GetDirectoryName(SaveFile));
                FileInfo[] files = dirInfo.GetFiles("MatchUI_*.png");
                foreach (FileInfo file in files)
                    file.Delete();
            }
            catch (Exception ex) { }


            try
            {
                int ct = 1;
                foreach (Step s in td.TestStepList)
                {
                    if (s.ActionType == TActionType.MatchUI)
                    {
                        // Images are numbered in step order, and each file name goes into ValueS
                        // because the image itself is not serialized.
                        s.ValueS = "MatchUI_" + ct + ".png";
                        string SaveScreenFile = Path.Combine(Path.GetDirectoryName(SaveFile), s.ValueS);
                        s.MatchUI_Image.Save(SaveScreenFile, System.Drawing.Imaging.ImageFormat.Png);
                        ct++;
                    }
                }

                // True only when the XML writer returns 1; any exception, including one from
                // saving an image, gives false.
                return LandeTec.Utils.SaveXMLParams(SaveFile, td) == 1;
            }
            catch (Exception ex)
            { return false; }

        }

        public void AddUITestPoint(System.Drawing.Image img)
        {
            if (!IsRecording()) return;

            long ct = (long)(DateTime.Now - Time0).TotalMilliseconds;

            Step s = new Step();
            s.ActionType = TActionType.MatchUI;
            s.StepDelay = (ct - LastRT) / 1000.0;
            s.Time = (long)(DateTime.Now - Time0).TotalMilliseconds;
            s.MatchUI_Image = img;
            td.TestStepList.Add(s);
            LastRT = ct;
        }

        /// <summary>
        /// Puts a 10-second Delay step first and adds one virtual device named dev1; each call adds
        /// another delay step and another device.
        /// </summary>
        public void SetupNewMacro(string cPkFile, int NodeID, string DevType)
        {
            Step s0 = new Step();
            s0.ActionType = TActionType.Delay;
            s0.StepDelay = 10;
            if (td.TestStepList.Count == 0)
                td.TestStepList.Add(s0);
            else
                td.TestStepList.Insert(0, s0);

            Device d = new Device();
            d.DeviceName = "dev1";
            d.PkFileName = cPkFile;
            d.CanID = NodeID;
            d.DeviceType = DevType;
            d.VirtualDevice = true;
            td.TestDeviceList.Add(d);
        }

    }

}
