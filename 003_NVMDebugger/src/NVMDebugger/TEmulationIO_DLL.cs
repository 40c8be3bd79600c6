/*
 * Emulates the device's IO by exchanging one status structure with the emulator DLL. Init either
 * creates its own interface object or reuses the one held by the running debugger, and Disconnect
 * shuts it down only in the first case. ReadO pulls the whole status in one call and spreads it
 * over the inherited 1-based IO arrays, type-validity flags, LEDs, buzzer, brightness and display.
 * WriteI puts the inputs back into the same structure and pushes it, and key presses go to the DLL
 * and to the macro recorder as a bitmask.
 */
using System;
using System.IO;  //Path

namespace NVMDebugger
{
    public class TEmulationIO_DLL : TEmulationIO
    {
        //----------------------------------------
        TMCXStatus CALTATRAStatus2 = new TMCXStatus();

        private void ReadStatus()
        {
            dll.InvokeReadAppStatusInfo(ref CALTATRAStatus2);
        }

        //----------------------------------------
        public override void Init()
        {
            if (NVMDebugger.nvmDebugger == null)
                dll = new AllaNexInterface(1,null);    //internal dll to nvmDebugger 
            else
                dll = NVMDebugger.nvmDebugger.m_dllInterface;
        }
        public override bool Connect(string cSessionName, bool bForceConnection)
        {
            // Connect only restores the inputs that Disconnect saved through WriteI_ToFile, and it
            // always reports success.
            ReadI_FromFile();
            
            return true;
        }
        public override void Disconnect()
        {
            WriteI_ToFile();
            // An interface that belongs to the running debugger is left alone; only one this
            // instance created is shut down.
            if ((dll != null) && (NVMDebugger.nvmDebugger == null))
            {
                dll.InvokeDone();
                dll = null;
            }

        }

        //----------------------------------------
        public void ReadDisplay_old()
        {
            // One byte per pixel, row-major, with the array's column count as the row stride; any
            // nonzero byte is a lit pixel.
            byte[] display = new byte[(DisplayData.GetUpperBound(0) + 1) * (DisplayData.GetUpperBound(1) + 1)];
            AllaNexInterface.ReadDisplayData(display, display.Length);
            for (int row = 0; row < DisplayH; row++)
                for (int col = 0; col < DisplayW; col++)
                    DisplayData[row, col] = (display[row * (DisplayData.GetUpperBound(1) + 1) + col] != 0);
        }




        public void ReadO_old()
        {
            uint s;
            ushort ms;
            AllaNexInterface.ReadRunningTime(out s, out ms);
            // Seconds and milliseconds are combined into milliseconds, for example 12 s and 345 ms
            // give 12345.
            TimerSec = s*1000+ms;  //prepared to work also with ms

            for (int i = 1; i < AIType.Length; i++)
            {
                byte aitype;
                int d1, d2;
                AllaNexInterface.ReadIOTypeConfig(IO_TYPE.AI_TYPE, i, out aitype, out d1, out d2);
                AIType[i] = aitype;
                if (AllowedAIType[i] != null && AllowedAIType[i].IndexOf(";" + AIType[i] + ";") < 0)
                    AITypeInvalid[i] = true;
                else
                    AITypeInvalid[i] = false;
            }            
            for (int i = 1; i < AOType.Length; i++)
            {
                byte aotype;
                int d1, d2;
                AllaNexInterface.ReadIOTypeConfig(IO_TYPE.AO_TYPE, i, out aotype, out d1, out d2);
                AOType[i] = aotype;
                if (AllowedAOType[i] != null && AllowedAOType[i].IndexOf(";" + AOType[i] + ";") < 0)
                    AOTypeInvalid[i] = true;
                else
                    AOTypeInvalid[i] = false;
            }

            if (PassiveModeIN)
            {
                for (int i = 1; i < AI.Length; i++)
                    dll.InvokeReadIO(IO_TYPE.AI_TYPE, i, out AI[i]);
                for (int i = 1; i < DI.Length; i++)
                    dll.InvokeReadIO(IO_TYPE.DI_TYPE, i, out DI[i]);
            }

            for (int i = 1; i < AO.Length; i++)
                dll.InvokeReadIO(IO_TYPE.AO_TYPE, i, out AO[i]);
            for (int i = 1; i < DO.Length; i++)
                dll.InvokeReadIO(IO_TYPE.DO_TYPE, i, out DO[i]);
        }

        public override void ReadO()
        {
            ReadStatus();
            TimerSec = CALTATRAStatus2.CurrTime * 1000 + CALTATRAStatus2.CurrTime_ms;
            NodeID = dll.InvokeGetNodeID();

            // The structure's arrays are 0-based while the local IO arrays start at 1, so local
            // index i reads element i-1.
            for (int i = 1; i < AIType.Length; i++)
            {
                AIType[i] = CALTATRAStatus2.AIType[i - 1];
                // Allowed types are semicolon-delimited lists such as ";2;5;": type 5 is found as
                // ";5;" and stays valid, type 3 is not found and is flagged; a null entry allows
                // any type.
                if (AllowedAIType[i] != null && AllowedAIType[i].IndexOf(";" + AIType[i] + ";") < 0)
                    AITypeInvalid[i] = true;
                else
                    AITypeInvalid[i] = false;
            }
            for (int i = 1; i < AOType.Length; i++)
            {
                AOType[i] = CALTATRAStatus2.AOType[i - 1];
                if (AllowedAOType[i] != null && AllowedAOType[i].IndexOf(";" + AOType[i] + ";") < 0)
                    AOTypeInvalid[i] = true;
                else
                    AOTypeInvalid[i] = false;
            }

            // Inputs are copied back from the DLL only in passive mode; otherwise the locally set
            // inputs are kept and reach the DLL through WriteI.
            if (PassiveModeIN)
            {
                for (int i = 1; i < AI.Length; i++)
                    AI[i] = CALTATRAStatus2.AIStatus[i - 1];
                for (int i = 1; i < DI.Length; i++)
                    DI[i] = CALTATRAStatus2.DIStatus[i - 1];
            }

            for (int i = 1; i < AO.Length; i++)
                AO[i] = CALTATRAStatus2.AOStatus[i - 1];
            for (int i = 1; i < DO.Length; i++)
                DO[i] = CALTATRAStatus2.DOStatus[i - 1];

            Buzzer = CALTATRAStatus2.Buzzer != 0;
            for (int i = 0; i < Led.Length; i++)
                Led[i] = CALTATRAStatus2.OnboardLed[i] != 0;
            kbdLeds = CALTATRAStatus2.kbdLeds;
            Brightness = CALTATRAStatus2.Brightness;

            // The buffer must reach the last pixel read, (DisplayH-1)*stride+DisplayW: with 64
            // rows, stride 128 and width 128 that is 63*128+128 = 8192 bytes. A shorter buffer
            // leaves the previous display unchanged.
            if (CALTATRAStatus2.DisplayData.Length >= (DisplayH-1) * (DisplayData.GetUpperBound(1) + 1) + DisplayW)
                for (int row = 0; row < DisplayH; row++)
                    for (int col = 0; col < DisplayW; col++)
                        DisplayData[row, col] = (CALTATRAStatus2.DisplayData[row * (DisplayData.GetUpperBound(1) + 1) + col] != 0);
        }

        public override void ReadDisplay()
        {
            //already read in ReadO!
        }


        public override int WriteI()
        {
            for (int i = 1; i < DI.Length; i++)
                CALTATRAStatus2.DIStatus[i -1] = (byte)DI[i];
            for (int i = 1; i < AI.Length; i++)
                CALTATRAStatus2.AIStatus[i -1] = GetScaledAI(i);

            dll.InvokeWriteInputs(ref CALTATRAStatus2);

            return 1;
        }

        /// <summary>
        /// kbdStatus holds one bit per held key, bit k for key k, so pressing key 2 sets value 4.
        /// Events that do not change the mask are dropped, so the DLL and the recorder see each
        /// change once.
        /// </summary>
        public override void Pressed(byte k, bool pressed)
        {
            int prevstate = kbdStatus;
            if (pressed)
                kbdStatus |= 1 << k;
            else
                kbdStatus &= ~(1 << k);

            if (prevstate!=kbdStatus)
            {
               dll.InvokePressKey((KEYS)k, pressed);
               MacroRec.AddKeyPressed(kbdStatus);
            }
        }
    }
}
