/*
 * Mirrors the emulator's I/O through one status structure that is read and written via the dll
 * interface. Init must run before ReadO or WriteI, since it sets dll. ReadO copies time, I/O
 * types, values, buzzer, LEDs, keyboard LEDs, brightness and display pixels from that structure
 * into the base class fields, which leaves ReadDisplay nothing to do. WriteI puts the inputs into
 * the same structure and sends it back. Connect and Disconnect only call ReadI_FromFile and
 * WriteI_ToFile.
 */
using System;

namespace NVMDebugger
{
	class TEmulationIO2 : TEmulationIO
	{
		/// <summary>
		/// Shared by ReadO and WriteI: WriteI changes only the DI and AI fields before sending, so
		/// the other fields still hold whatever the last ReadO stored.
		/// </summary>
		TMCXStatus CALTATRAStatus2 = new TMCXStatus();

		private void ReadStatus()
		{
			dll.InvokeReadAppStatusInfo( ref CALTATRAStatus2 );
		}
		public override void Init()
		{
			dll = NVMDebugger.nvmDebugger.m_dllInterface;
		}
		public override bool Connect( string cSessionName, bool bForceConnection)
		{
			ReadI_FromFile();
			return true;
		}
		public override void Disconnect()
		{
			WriteI_ToFile();
		}

		public void ReadDisplay_old()
		{
			// The buffer spans every row and column of DisplayData, but only the first DisplayH
			// rows and DisplayW columns are copied. The row stride is the full array width.
			byte[] DDPtr = new byte[(DisplayData.GetUpperBound(0)+1)*(DisplayData.GetUpperBound(1)+1)];
			AllaNexInterface.ReadDisplayData(DDPtr, DDPtr.Length);
			for(int r = 0; r < DisplayH; r++){
				for(int c = 0; c < DisplayW; c++){
					DisplayData[r,c] = (DDPtr[r*(DisplayData.GetUpperBound(1)+1)+c] != 0);
				}
			}
		}
		public void ReadO_old()
		{
			uint ms; ushort us;
			AllaNexInterface.ReadRunningTime(out ms, out us);
			// For example, ms=2 and us=5 give TimerSec = 2005.
			TimerSec = ms*1000u + us;

			for(int i = 1; i < AIType.Length; i++){
				byte IO_type; int sub1, sub2;
				AllaNexInterface.ReadIOTypeConfig(IO_TYPE.AI_TYPE, i, out IO_type, out sub1, out sub2);
				AIType[i] = IO_type;
				// A type counts as valid when no allowed list is set or the list contains
				// ";type;". With list ";1;3;", type 3 passes and type 2 is flagged. The delimiters
				// keep type 1 from matching 12.
				if( AllowedAIType[i] != null && AllowedAIType[i].IndexOf(";"+AIType[i]+";") < 0 )
					AITypeInvalid[i] = true;
				else
					AITypeInvalid[i] = false;
			}
			for(int i = 1; i < AOType.Length; i++){
				byte IO_type; int sub1, sub2;
				AllaNexInterface.ReadIOTypeConfig(IO_TYPE.AO_TYPE, i, out IO_type, out sub1, out sub2);
				AOType[i] = IO_type;
				if( AllowedAOType[i] != null && AllowedAOType[i].IndexOf(";"+AOType[i]+";") < 0 )
					AOTypeInvalid[i] = true;
				else
					AOTypeInvalid[i] = false;
			}
			// AI and DI are read back only in passive mode. Otherwise they keep their local
			// values.
			if( PassiveModeIN){
				for(int i = 1; i < AI.Length; i++)
					dll.InvokeReadIO( IO_TYPE.AI_TYPE, i, out AI[i]);
				for(int i = 1; i < DI.Length; i++)
					dll.InvokeReadIO( IO_TYPE.DI_TYPE, i, out DI[i]);
			}
			for(int i = 1; i < AO.Length; i++) 
				dll.InvokeReadIO( IO_TYPE.AO_TYPE, i, out AO[i]);
			for(int i = 1; i < DO.Length; i++)
				dll.InvokeReadIO( IO_TYPE.DO_TYPE, i, out DO[i]);
		}

		public override void ReadO()
		{
			ReadStatus();

			TimerSec = CALTATRAStatus2.CurrTime*1000u + CALTATRAStatus2.CurrTime_ms;
			// The local arrays start at index 1, so element i maps to struct element i-1.
			for(int i = 1; i < AIType.Length; i++)
			{
				AIType[i] = CALTATRAStatus2.AIType[i-1];
				if( AllowedAIType[i] != null && AllowedAIType[i].IndexOf(";"+AIType[i]+";") < 0 )
					AITypeInvalid[i] = true;
				else
					AITypeInvalid[i] = false;
			}
			for(int i = 1; i < AOType.Length; i++)
			{
				AOType[i] = CALTATRAStatus2.AOType[i-1];
				if( AllowedAOType[i] != null && AllowedAOType[i].IndexOf(";"+AOType[i]+";") < 0 )
					AOTypeInvalid[i] = true;
				else
					AOTypeInvalid[i] = false;
			}
			if( PassiveModeIN)
			{
				for(int i = 1; i < AI.Length; i++) 
					AI[i] = CALTATRAStatus2.AIStatus[i-1];
				for(int i = 1; i < DI.Length; i++)
					DI[i] = CALTATRAStatus2.DIStatus[i-1];
			}
			for(int i = 1; i < AO.Length; i++) 
				AO[i] = CALTATRAStatus2.AOStatus[i-1];
			for(int i = 1; i < DO.Length; i++)
				DO[i] = CALTATRAStatus2.DOStatus[i-1];

			Buzzer = CALTATRAStatus2.Buzzer != 0;
			for (int i = 0; i < Led.Length; i++)
				Led[i] = CALTATRAStatus2.OnboardLed[i] != 0 ? true : false;

			kbdLeds = CALTATRAStatus2.kbdLeds;
			Brightness = CALTATRAStatus2.Brightness;

			// For example, a stride of 128 with H=8 and W=100 needs 7*128+100=996 bytes. A shorter
			// buffer leaves DisplayData unchanged.
			if (CALTATRAStatus2.DisplayData.Length >= (DisplayH - 1) * (DisplayData.GetUpperBound(1) + 1) + DisplayW){//check that the display buffer holds Display Height rows of Row-length, the last one at least Display Width
				for (int r = 0; r < DisplayH; r++)
				{
					for (int c = 0; c < DisplayW; c++)
					{
						DisplayData[r, c] = CALTATRAStatus2.DisplayData[r * (DisplayData.GetUpperBound(1) + 1) + c] != 0;
					}
				}
			}
		}
		public override void ReadDisplay()
		{
			//Display is already read in ReadO
		}
		public override int WriteI()
		{
			for(int i = 1; i < DI.Length; i++)
				CALTATRAStatus2.DIStatus[i-1] = (byte)DI[i];
			for(int i = 1; i < AI.Length; i++) 
				CALTATRAStatus2.AIStatus[i-1] = GetScaledAI(i);

			dll.InvokeWriteInputs(ref CALTATRAStatus2);
			return 1;
		}
		public override void Pressed(byte k, bool pressed)
		{
			// Key presses bypass the status structure and go straight through AllaNexInterface.
			AllaNexInterface.WriteKeyboard( k, (byte)(pressed ? 1 : 0) );
		}
	}
}
