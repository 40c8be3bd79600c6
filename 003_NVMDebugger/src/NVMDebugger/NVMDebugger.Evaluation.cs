/*
 * Runs the debugger's command loop and evaluates target-program expressions. Input lines come from
 * redirected stdin or a console helper, go to a CommandProcessor, and the loop ends on end of
 * input or a successful quit. GetSourceLineInfo maps a thread's program counter to a source file
 * and line, and as a side effect it replaces m_XmlHandler. The nested evaluator reads that shared
 * m_XmlHandler to resolve symbols, fields, array elements and bits, reading target memory
 * big-endian for a chosen stack frame and formatting values as GDB-style text. Static members set
 * up breakpoint and display tables and start or stop an embedded web server.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Diagnostics;
using System.Data;

namespace NVMDebugger
{
	/// <summary>
	/// Class which performs interactive debugging of a NVM application module 
	/// </summary>
	partial class NVMDebugger
	{
		/// <summary>
		/// One variable object in GDB-style result strings. The frame is stored counted from the
		/// bottom of the stack, so it can be converted back to a top-relative number as the stack
		/// grows.
		/// </summary>
		class VariableObjectElm
		{
			/// <summary>
			/// Objects built here are marked valid; the overload taking fixedValue marks them
			/// invalid and keeps the given text instead.
			/// </summary>
			public VariableObjectElm(string objectName, string name, int frameTop, int stackHeight)
			{
				varObjectName = objectName;
				varName = name;
				setFrameNumRelativeToTop(frameTop, stackHeight);
				this.valid = true;
			}//
			public VariableObjectElm(string objectName, string name, int frameTop, int stackHeight, string fixedValue)
			{
				varObjectName = objectName;
				varName = name;
				setFrameNumRelativeToTop(frameTop, stackHeight);
				this.fixedValue = fixedValue;
				this.valid = false;
			}
			public string varObjectName;
			public string varName;
			private int frameNumber;
			public VariableValueTree.VariableValueNode varValue;
			public bool valid = false;
			public string type = "Unknown";
			public int numChilds = 0;
			public string fixedValue = "";
			
			/// <summary>
			/// Example: created with stackHeight 5 and frameTop 0, frameNumber is 4; after one more
			/// frame (stackHeight 6) this returns 6 - 4 - 1 = 1.
			/// </summary>
			public int getFrameNumTop(int stackHeight){ return stackHeight - frameNumber - 1;}
			private void setFrameNumRelativeToTop(int frameRelativeToTop, int stackHeight)
			{frameNumber = stackHeight - frameRelativeToTop - 1;}
			private void setFrameNumRelativeToButtom(int frameRelativeToButtom)
			{frameNumber = frameRelativeToButtom;}

			/// <summary>
			/// Builds a result fragment such as name="var1",numchild="0",type="Unknown" when the
			/// defaults have not been changed.
			/// </summary>
			public override string ToString()
			{
				return "name=\"" + varObjectName + "\",numchild=\"" + numChilds + "\",type=\"" + type + "\"";
			}//

			/// <summary>
			/// If the argument is this object's own name, the expression is varName; otherwise it
			/// is the text returned by getEndOfVarName for the argument.
			/// </summary>
			public string getInfoExpressionString(string argument)
			{
				string infoString = "lang=\"C\",exp=\"";
				if (argument.Equals(varObjectName))
					infoString += varName;
				else
					infoString += getEndOfVarName(argument);
				infoString += "\"";
				return infoString;
			}

			/// <summary>
			/// The first string reads varValue.structValue.Length, so varValue and its structValue
			/// must be non-null even for non-struct values. For those values, numchild reports that
			/// length and the children list stays empty "[]".
			/// </summary>
			public string getVarListChildrenString(string argument)
			{
				String infoString = "numchild=\"" + varValue.structValue.Length + "\",children=[";
				if (varValue.type == VariableValueTree.VarType.Struct)
				{
					// For structs, the child count and children come from the subtree located by
					// the object name and argument, not from the top-level value.
					VariableValueTree.VariableValueNode varValueSubTree = VariableValueTree.getSubTree(varValue, varObjectName, argument);
					infoString = "numchild=\"" + varValueSubTree.structValue.Length + "\",children=[";
					if (varValueSubTree.structValue.Length > 0)
					{
						bool firstItem = true;
						foreach (VariableValueTree.VariableValueNode v in varValueSubTree.structValue)
						{
							// A comma goes before every child except the first, giving
							// children=[child={...},child={...}].
							if (!firstItem) infoString += ",";
							infoString += "child={";
							infoString += v.getOneVarListChildrenString(argument);
							infoString += "}";
							firstItem = false;
						}
					}
				}
				infoString += "]";
				return infoString;
			}
		}//

		private Dictionary<string, VariableObjectElm> varDictionary = new Dictionary<string, VariableObjectElm>();
		private int lastVarObjectNumber = 1;
		private bool error_occurred = false;
		private string error_msg = "";
		private int currentStackFramenumber = 0;
		private string currentVarname = "";

		private CommandProcessor m_CommandProcessor = new CommandProcessor();

		#region Support for commands

		private string[] InfoRegisterOptions = {"$pc", "$sp", "$fp", "$ps"};
		private string[] InfoCommandOptions = { "breakpoints", "break", "watchpoints", "registers", "threads", "signals" };

		private string[] SetCommandOptions = { "logging", "args", "confirm", "new-console", "disassembly-flavor", "annotate" };

		private string[] PrintOutputFormats = {"d", "u", "x", "t"};
		private string[] xCommandUnitSize = {"b", "h", "w", "g"};

        /// <summary>
        /// Read and process commands from the input
        /// </summary>
        private void ProcessInputCommands()
        {
			// The loop runs until QuitApp is set. An exception thrown while reading, parsing or
			// executing a line is printed, and the loop then goes on to the next prompt.
			while (!GlobalProperties.QuitApp)
            {
                try
                {
                    GlobalProperties.ShowDebuggerPrompt();

					string line;
					// With redirected input, the loop uses a blocking ReadLine. Otherwise the quit
					// flag is passed by reference to TryReadLine.
					if ( TWinformStarter.IsInputRedirected() )
						line = Console.ReadLine();
					else
						line = TWinformStarter.TryReadLine(ref GlobalProperties.QuitApp);

					// Console.ReadLine returns null at end of stream. A null line is treated as
					// closed input and shuts the application down.
					if (line == null)
					{
						GlobalProperties.WriteToSoftwareLogFile("StdIn have been closed, closing application.");
						CloseApplication();
						return;
					}

					// At annotation levels 2 and 3, a post-prompt marker is written once the line
					// has been read.
					if (GlobalProperties.AnnotationLevel == 2 || GlobalProperties.AnnotationLevel == 3)
                    {
						Console.WriteLine(GlobalProperties.AnnotationString + "post-prompt");
                    }

                    line = line.Trim();
                    // Lines that are empty after trimming are ignored and not logged.
                    if (line.Length >= 1)
                    {
                        GlobalProperties.WriteToSoftwareLogFile("Command is : " + line);
                        string command = m_CommandProcessor.ParseCommand(line);
                        bool executed = m_CommandProcessor.ExecuteCommand(command);
						// The application closes only if the parsed command is quit or q in any
						// letter case and ExecuteCommand reported success.
						if (((command.Equals("quit", StringComparison.OrdinalIgnoreCase))
								|| (command.Equals("q", StringComparison.OrdinalIgnoreCase)))
								&& executed)
                        {
                            CloseApplication();
                            return;
                        }
                    }
                }
                catch (Exception exc)
                {
                    GlobalProperties.PrintError(exc.Message);
                }
            }
        }

		/// <summary>
		/// Searches m_XmlHandlers in order and returns the base handler of the first entry whose
		/// TaskID matches. Returns null when the list is null or no entry matches.
		/// </summary>
		public XmlHandler GetXmlHandlerForThread(int iThreadID)
		{
            if (m_XmlHandlers != null)
            {
                foreach (XmlHandler handler in m_XmlHandlers)
                {
                    if (handler.TaskID == iThreadID)
						return handler.GetBaseXmlHandler();
                }
            }

			return null;
		}

		/// <summary>
		/// Get the Source Line file name, line number 
		/// The Path and regular expressions corresponding to the file names are procesed
		/// </summary>
		/// <param name="PC"></param>
		/// <returns></returns>
		public GlobalProperties.SourceLineInstructionInfo GetSourceLineInfo( int ThreadID, int PC)
		{
			// This empty default is returned unchanged when no handler exists for the thread.
			GlobalProperties.SourceLineInstructionInfo sourceLineInstructionInfo = new GlobalProperties.SourceLineInstructionInfo();

			// m_XmlHandler is overwritten here, with null if no handler matches, and the evaluator
			// later reads it through dbg.m_XmlHandler.
			m_XmlHandler = GetXmlHandlerForThread(ThreadID);
            if (m_XmlHandler == null)
				return sourceLineInstructionInfo;

			sourceLineInstructionInfo = m_XmlHandler.GetSourceLineFromPC(PC);

            if (sourceLineInstructionInfo.SrcFileName != null)
            {
                // A name without a colon is treated as relative and prefixed with SrcPath;
                // backslashes then become slashes. Example: SrcPath "D:\proj\" and "main.c" give
                // "D:/proj/main.c".
                if (sourceLineInstructionInfo.SrcFileName.IndexOf(":") < 0)
                    sourceLineInstructionInfo.SrcFileName = m_XmlHandler.SrcPath + sourceLineInstructionInfo.SrcFileName;

                sourceLineInstructionInfo.SrcFileName = sourceLineInstructionInfo.SrcFileName.Replace("\\", "/");
            }

			return sourceLineInstructionInfo;
		}

		#endregion

		#region Glue between NVM-application and NVM-Debugger

		/// <summary>
		/// Initialize the breakpoint info
		/// </summary>
		public static void InitBreakpointInfo()
		{
			// Replaces the static table with a new empty one that has typed columns, and resets
			// BreakpointCount to 0.
			m_breakpointInfo = new DataTable();
            m_breakpointInfo.Locale = System.Globalization.CultureInfo.CurrentCulture; //Make "String" culture dependet.
			m_breakpointInfo.Columns.Add("Index", Type.GetType("System.Int32"));
			m_breakpointInfo.Columns.Add("Address", Type.GetType("System.Int32"));
			m_breakpointInfo.Columns.Add("FunctionName", Type.GetType("System.String"));
			m_breakpointInfo.Columns.Add("FileName", Type.GetType("System.String"));
			m_breakpointInfo.Columns.Add("LineNo", Type.GetType("System.Int32"));
			m_breakpointInfo.Columns.Add("EnableState", Type.GetType("System.Boolean"));
			m_breakpointInfo.Columns.Add("ThreadID", Type.GetType("System.Int32"));
			BreakpointCount = 0;
		}

		/// <summary>
		/// Initialize the display variable info
		/// </summary>
		public static void InitVarDisplayInfo()
		{
			DeleteDisplayVariable(-1);
		}

		public static int VarDisplayCount
		{
			// The count is always the current length of WatchList.
			get { return WatchList.Length; }
		}

		/// <summary>
		/// Expression evaluator bound to one debugger. dbg must be set before use. AppPC selects
		/// symbol scope, StackFrame is passed to every memory read, LastItem holds the type of the
		/// last value read so formatting can pick quoting, and StructureDeept limits how deep
		/// nested output goes.
		/// </summary>
		private class TMyExprEvaluator : veldadex.TExprEval
		{
			public NVMDebugger dbg = null;
			public int AppPC = 0;
			public int StackFrame = 0;
			public NVMDebugger.PrintValueDisplayMode variableDisplayMode;
			private string LastItem = "";
			private int StructureDeept = 0;

			/// <summary>
			/// Resolves method-like names for the base evaluator in this order: bit selection, then
			/// operations on a VariableInfo (assignment, indexing, GetAddress, field access), then
			/// the float helpers, then symbol lookup. It returns true only when a result was
			/// produced.
			/// </summary>
			public override bool EvaluateUserMeth( veldadex.TToken tk,
													string cMeth,
													object[] parlst,
													out object ret )
			{
				ret = null;
				GlobalProperties.VariableInfo VarInfo, VarInfo2;
				int bitindex, ByteIndex;
				byte[] Data;
				int tmp, i;
				float f;
				byte[] floatBytes;
				int StringLength, StringLengthMax;
				System.Text.ASCIIEncoding ascii;
				string tmpstr;
				int tmpint;
				long time;
				object res;
				long t, temp1, temp2;
				string ItemType;
				int First, MaxItems;
				bool IsReference;
				GlobalProperties.VariableInfo vi;
				int ArrayElement;
				int ByteSize;
				GlobalProperties.VariableInfo[] st;
				string tmps;

				// On a VariableInfo this yields a bit-typed VariableInfo. Bit and RBit count from
				// the least significant bit of the big-endian value: ByteSize 2, index 10 gives
				// ByteIndex 2 - 1 - 1 = 0, so address + 0 and offset 2. LBit counts from the
				// lowest address: address + 1, offset 2.
				if ((parlst.Length >= 2) && ((cMeth == "Bit") || (cMeth == "RBit") ||
						(cMeth == "LBit")))
				{
					//Check index
					this.TranslateToStandardType(ref parlst[1]);
					bitindex = veldadex.TExprEval.GetInt(parlst[1]);
					ByteIndex = bitindex / 8;
					if (parlst[0] is GlobalProperties.VariableInfo)
					{
						//Return a new variable info
						VarInfo = ((GlobalProperties.VariableInfo)parlst[0]).Clone();
						VarInfo.TypeName = "bit";
						VarInfo.bitoffset = bitindex % 8;

						ByteIndex = VarInfo.ByteSize - 1 - ByteIndex;
						// An index outside the variable's bit count gives the integer 0 instead of
						// a bit reference.
						if ((bitindex < 0) || (bitindex >= (VarInfo.ByteSize * 8)))
							ret = 0;
						else if (cMeth == "LBit")
							VarInfo.Address += bitindex / 8;
						else //Bit and RBit
							VarInfo.Address += ByteIndex;

						if (ret == null)
							ret = VarInfo;
					}
					else
					{
						//Convert to bit test
						this.TranslateToStandardType(ref parlst[0]);
						// A plain value is treated as 32 bits. For LBit, index 10 gives ByteIndex
						// 3 - 1 = 2, so bit 2 + 16 = 18 is tested.
						if ((bitindex < 0) || (bitindex >= 32))
							ret = 0;
						else if (cMeth == "LBit")
						{
							ByteIndex = 3 - ByteIndex;
							bitindex = bitindex % 8 + ByteIndex * 8;
							ret = (int)((((veldadex.TExprEval.GetInt(parlst[0]) >> bitindex) & 1) == 0) ? 0 : 1);
						}
						else
							ret = (int)((((veldadex.TExprEval.GetInt(parlst[0]) >> bitindex) & 1) == 0) ? 0 : 1);
					}
				}
				else if ((parlst.Length >= 1) && (parlst[0] is GlobalProperties.VariableInfo))
				{
					VarInfo = (GlobalProperties.VariableInfo)parlst[0];
					// Assignment writes the value to target memory and returns an empty string.
					// Types that no branch matches write nothing but still return an empty string,
					// so the call counts as handled.
					if ((cMeth == "="))
					{
						ret = "";
						this.TranslateToStandardType(ref parlst[1]);
						Data = new byte[VarInfo.ByteSize];

						if ((VarInfo.ByteSize <= 4) && (
								(VarInfo.TypeName == "signed_long") ||
								(VarInfo.TypeName == "signed_short") ||
								(VarInfo.TypeName == "signed_char") ||
								(VarInfo.TypeName == "unsigned_short") ||
								(VarInfo.TypeName == "unsigned_char")))
						{
							// Stored big-endian: ByteSize 2 and value 0x1234 give Data[0] = 0x12
							// and Data[1] = 0x34. Higher bits that do not fit are dropped.
							tmp = veldadex.TExprEval.GetInt(parlst[1]);
							for (i = VarInfo.ByteSize - 1; i >= 0; i--)
							{
								Data[i] = (byte)(tmp & 0xFF);
								tmp >>= 8;
							}
							dbg.m_dllInterface.InvokeWriteMemory(VarInfo.MemType,
												VarInfo.Address, VarInfo.ByteSize, Data);
						}
						else if ((VarInfo.ByteSize == 4) && (VarInfo.TypeName == "float"))
						{
							float tmpf = (float)(veldadex.TExprEval.GetDouble(parlst[1]));
							floatBytes = BitConverter.GetBytes(tmpf);
							// Reverses BitConverter's host byte order into the byte order that
							// TranslateToStandardType reverses back when reading.
							for (i = VarInfo.ByteSize - 1; i >= 0; i--)
							{
								Data[i] = floatBytes[3 - i];
							}
							dbg.m_dllInterface.InvokeWriteMemory(VarInfo.MemType,
												VarInfo.Address, VarInfo.ByteSize, Data);
						}
						else if (VarInfo.TypeName == "bit")
						{
							Data = new byte[1];
							// Read-modify-write of one byte from the selected frame: a nonzero
							// value sets the bit and zero clears it, and the other seven bits are
							// kept.
							dbg.m_dllInterface.InvokeReadBacktraceStack(VarInfo.MemType,
											VarInfo.Address, 1, Data, this.StackFrame);
							tmp = VarInfo.bitoffset;
							tmpint = veldadex.TExprEval.GetInt(parlst[1]);
							if (tmpint != 0)
								Data[0] |= (byte)(1 << tmp);
							else
								Data[0] &= (byte)~(1 << tmp);
							dbg.m_dllInterface.InvokeWriteMemory(VarInfo.MemType,
												VarInfo.Address, 1, Data);
						}
						else if (VarInfo.TypeName == "String")
						{
							dbg.m_dllInterface.InvokeReadBacktraceStack(VarInfo.MemType,
											VarInfo.Address, VarInfo.ByteSize, Data, this.StackFrame);
							// Layout: byte 0 is the current length, bytes 1-2 are the big-endian
							// capacity, and the characters start at byte 3. Example: capacity 5
							// and "abcdefg" store length 5 and "abcde". Each character keeps only
							// its low 8 bits.
							StringLengthMax = (Data[1] << 8 | Data[2]);
							ascii = new System.Text.ASCIIEncoding();
							tmpstr = (string)parlst[1];
							StringLength = tmpstr.Length;
							if (StringLength > StringLengthMax)
								StringLength = StringLengthMax;
							Data[0] = (byte)(StringLength);
							for (i = 0; i < StringLength; i++)
							{
								Data[i + 3] = (byte)tmpstr[i];
							}
							dbg.m_dllInterface.InvokeWriteMemory(VarInfo.MemType,
												VarInfo.Address, VarInfo.ByteSize, Data);
						}
						else if ((VarInfo.TypeName == "TTimer") ||
								(VarInfo.TypeName == "TTimerSec"))
						{
							// Seconds become milliseconds rounded by +0.0005: 1.2345 gives 1235. A
							// negative result writes nothing, and the empty-string result remains.
							time = (long)((veldadex.TExprEval.GetDouble(parlst[1]) + 0.0005) * (double)1000);
							if (VarInfo.Name == "SysTime")
							{
								//Cannot write to SysTime
								ret = "error: Can not change Sys.SysTime";
							}
							else if (time >= 0)
							{
								res = EvaluateExpr("Sys.SysTime");
								this.TranslateToStandardType(ref res);
								t = ((long)(((double)res + 0.0005) * 1000));
								//These "temporary" variables are used, to allow the user to enter the 
								//same time as it is currently displayed (which is less exact).
								if (VarInfo.ByteSize < 6)
								{
									t = t / 1000 * 1000;
									time = time / 1000 * 1000;
								}
								// The timer stores SysTime minus the requested value. Example:
								// SysTime 100.000 and 2.5 on a 6-byte timer store 97 in bytes 0-3
								// and 500 in bytes 4-5. Shorter timers round both to whole seconds
								// and store only the seconds.
								if (time <= t)
								{
									time = t - time;
									temp1 = time / 1000;
									temp2 = time % 1000;
									if (VarInfo.ByteSize >= 6)
									{
										for (i = 5; i >= 4; i--)
										{
											Data[i] = (byte)(temp2 & 0xFF);
											temp2 >>= 8;
										}
									}
									for (i = 3; i >= 0; i--)
									{
										Data[i] = (byte)(temp1 & 0xFF);
										temp1 >>= 8;
									}
									dbg.m_dllInterface.InvokeWriteMemory(VarInfo.MemType,
												VarInfo.Address, VarInfo.ByteSize, Data);
								}
								else
									ret = "Time must be lower than Sys.SysTime";
							}
						}// End setting TTimer
					}// End '=' function belonging to VarInfo
					else if ((cMeth == "["))
					{
						// For a String, the current length byte is the item count, items are
						// signed_char, and they start 3 bytes in, after the header. Other arrays
						// take item type, size and count from GetArrayInfo.
						First = 0;
						if (VarInfo.TypeName == "String")
						{
							Data = new byte[1];
							dbg.m_dllInterface.InvokeReadBacktraceStack(VarInfo.MemType, VarInfo.Address, 1, Data, this.StackFrame);
							ByteSize = 1;
							MaxItems = Data[0];
							ItemType = "signed_char";
							IsReference = false;
							First = 3;
						}
						else
							this.GetArrayInfo(ref VarInfo, out ItemType, out IsReference,
													out ByteSize, out MaxItems);

						VarInfo2 = VarInfo.Clone();
						VarInfo2.MemType = VarInfo.MemType;
						VarInfo2.ByteSize = ByteSize;
						VarInfo2.IsReference = IsReference;
						VarInfo2.TypeName = ItemType;
						this.TranslateToStandardType(ref parlst[1]);
						ArrayElement = (int)parlst[1];
						// An out-of-range index returns the text "Invalid index", which still
						// counts as a result.
						if ((ArrayElement < 0) || (ArrayElement >= MaxItems))
							ret = "Invalid index";
						else
						{
							// Bit arrays pack 8 items per byte: index 11 gives address + 1 and
							// offset 3. Other items sit at address + First + index * size.
							if (VarInfo2.TypeName == "bit")
							{
								VarInfo2.Address = VarInfo.Address + ArrayElement / 8;
								VarInfo2.bitoffset = ArrayElement % 8;
							}
							else
								VarInfo2.Address = VarInfo.Address + First + ArrayElement * VarInfo2.ByteSize;
							ret = VarInfo2;
						}
					}
					else if ((cMeth == "GetAddress"))
					{
						// A nonzero address is shown as 8 hex digits: 4096 gives PTR:0x00001000.
						if (VarInfo.Address == 0)
							ret = "NULL";
						else
							ret = "PTR:0x" + (VarInfo.Address).ToString("X8");
					}
					else
					{
						// Field access: each class field's Address is an offset that is added to
						// the object's address. The first field with a matching name wins; with no
						// match ret stays null and the call returns false.
						st = dbg.m_XmlHandler.GetClassFields(VarInfo.TypeName);
						foreach (GlobalProperties.VariableInfo v in st)
						{
							if (v.Name == cMeth)
							{
								VarInfo2 = v.Clone();
								VarInfo2.MemType = VarInfo.MemType;
								VarInfo2.Address = VarInfo.Address + VarInfo2.Address;
								ret = VarInfo2;
								break;
							}
						}
					}
				}
				else if ((cMeth == "FloatPack"))
				{
					// Reinterprets the float's IEEE bits as an int, for example 1.0 gives
					// 1065353216 (0x3F800000). FloatUnpack does the reverse. Both take parlst[1].
					this.TranslateToStandardType(ref parlst[1]);
					f = (float)veldadex.TExprEval.GetDouble(parlst[1]);
					floatBytes = BitConverter.GetBytes(f);
					ret = BitConverter.ToInt32(floatBytes, 0);
				}
				else if ((cMeth == "FloatUnpack"))
				{
					this.TranslateToStandardType(ref parlst[1]);
					floatBytes = BitConverter.GetBytes(veldadex.TExprEval.GetInt(parlst[1]));
					ret = BitConverter.ToSingle(floatBytes, 0);
				}
				else if ((cMeth == "IntegerToFloat"))
				{
					// Returns parlst[1] times 10 to the power parlst[2]: 125 and -2 give 1.25.
					this.TranslateToStandardType(ref parlst[1]);
					this.TranslateToStandardType(ref parlst[2]);
					f = (float)veldadex.TExprEval.GetDouble(parlst[1]);
					ret = (float)((float)f * (float)Math.Pow(10, veldadex.TExprEval.GetInt(parlst[2])));
				}
				else
				{
					/* Is it a symbol */
					VarInfo = dbg.m_XmlHandler.GetVarInfo(cMeth, this.AppPC);
					if (VarInfo.Name == null)
					{
						/* Check Pre-processor definitions */
						if (dbg.m_XmlHandler.DefineList.ContainsKey(cMeth))
						{
							ret = this.EvaluateExpr(dbg.m_XmlHandler.DefineList[cMeth]);
						}
						else
						{
							/* Check if we can get it from This instead */
							VarInfo = dbg.m_XmlHandler.GetVarInfo("this", this.AppPC);
							Dereference(ref VarInfo);
							if (VarInfo.Name != null)
							{
								this.EvaluateUserMeth(null, cMeth, new object[] { VarInfo }, out ret);
							}
							else
								ret = null;
						}
					}
					else
					{
						this.Dereference(ref VarInfo);
						ret = VarInfo;
					}
				}

				return (ret != null);
			}

			/// <summary>
			/// Turns a VariableInfo into an int, float, double or string by reading target memory
			/// for StackFrame; other objects pass through unchanged. Struct and array results are
			/// formatted text that may recurse through FormatValue_internal.
			/// </summary>
			public override void TranslateToStandardType(ref object o)
			{
				if (o is GlobalProperties.VariableInfo)
				{
					GlobalProperties.VariableInfo VarInfo = (GlobalProperties.VariableInfo)o;
					byte[] Data;
					int value, i;
					float f;
					byte[] floatBytes;
					int StringLength, StringLengthMax;
					System.Text.ASCIIEncoding ascii;
					string tmpstr;
					long time;
					object res;
					long t;
					string ItemType;
					int ItemSize, MaxItems;
					bool IsReference;
					GlobalProperties.VariableInfo ItemInfo;
					GlobalProperties.VariableInfo[] st;

					// In Binary mode a reference shows the target address, for example 0x00001000,
					// instead of the referenced contents.
					if (VarInfo.IsReference && (variableDisplayMode == PrintValueDisplayMode.Binary))
					{
						//Show the address of the referenced object
						Dereference(ref VarInfo);
						o = "0x" + VarInfo.Address.ToString("X8");
					}
					else
					{
						Dereference(ref VarInfo);
						LastItem = VarInfo.TypeName;
						// A zero address after dereferencing, in NVM_MEMAUTO memory, is shown as
						// NULL without reading memory.
						if ((VarInfo.Address == 0) && (VarInfo.MemType == MemoryType.NVM_MEMAUTO))
						{
							o = "NULL";
						}
						else if ((VarInfo.ByteSize <= 4) && (
								(VarInfo.TypeName == "signed_long") ||
								(VarInfo.TypeName == "signed_short") ||
								(VarInfo.TypeName == "signed_char") ||
								(VarInfo.TypeName == "unsigned_short") ||
								(VarInfo.TypeName == "unsigned_char")))
						{
							Data = new byte[VarInfo.ByteSize];
							dbg.m_dllInterface.InvokeReadBacktraceStack(VarInfo.MemType,
											VarInfo.Address, VarInfo.ByteSize, Data, this.StackFrame);
							// Bytes are joined big-endian, then the 8- and 16-bit signed types are
							// sign-extended: signed_short bytes 0xFF 0xFE give 0xFFFE, which
							// becomes -2. A 4-byte signed_long already has its sign from the
							// shifts.
							value = 0;
							for (i = 0; i < VarInfo.ByteSize; i++)
								value = (value << 8) | Data[i];
							//Sign extension
							if ((VarInfo.TypeName == "signed_short") && (value >= 0x8000))
								value = (ushort)value | -0x10000;
							else if ((VarInfo.TypeName == "signed_char") && (value >= 0x80))
								value = (ushort)value | -0x100;
							o = value;
						}
						else if ((VarInfo.ByteSize == 4) && (VarInfo.TypeName == "float"))
						{
							Data = new byte[VarInfo.ByteSize];
							dbg.m_dllInterface.InvokeReadBacktraceStack(VarInfo.MemType,
											VarInfo.Address, VarInfo.ByteSize, Data, this.StackFrame);
							floatBytes = new byte[4];
							for (i = 0; i < VarInfo.ByteSize; i++)
								floatBytes[i] = Data[3 - i];
							f = BitConverter.ToSingle(floatBytes, 0);
							o = f;
						}
						else if (VarInfo.TypeName == "bit")
						{
							Data = new byte[1];
							dbg.m_dllInterface.InvokeReadBacktraceStack(VarInfo.MemType,
											VarInfo.Address, 1, Data, this.StackFrame);
							value = ((Data[0] & (1 << VarInfo.bitoffset)) == 0) ? 0 : 1;
							o = value;
						}
						else if (VarInfo.TypeName == "String")
						{
							Data = new byte[VarInfo.ByteSize];
							dbg.m_dllInterface.InvokeReadBacktraceStack(VarInfo.MemType,
											VarInfo.Address, VarInfo.ByteSize, Data, this.StackFrame);
							// Same header layout as the write path. A length above the capacity
							// gives "Invalid string". ASCIIEncoding decodes bytes above 127 as
							// '?', so the loop below replaces characters by position using the raw
							// bytes.
							StringLength = Data[0];
							StringLengthMax = (Data[1] << 8 | Data[2]);
							ascii = new System.Text.ASCIIEncoding();
							if ((StringLength > StringLengthMax) || (StringLength < 0))
								o = "Invalid string";
							else
							{
								tmpstr = ascii.GetString(Data, 3, StringLength);
								//Show the degree sign
								for (i = 0; i < StringLength; i++)
									if ((Data[i + 3] == 176) || (Data[i + 3] == 127))
										tmpstr = tmpstr.Substring(0, i) + '°' + tmpstr.Substring(i + 1);
								o = tmpstr;
							}
						}
						else if ((VarInfo.TypeName == "TTimer") ||
								(VarInfo.TypeName == "TTimerSec"))
						{
							Data = new byte[VarInfo.ByteSize];
							dbg.m_dllInterface.InvokeReadBacktraceStack(VarInfo.MemType,
											VarInfo.Address, VarInfo.ByteSize, Data, this.StackFrame);
							// Seconds in bytes 0-3 are scaled to milliseconds, plus bytes 4-5 as
							// milliseconds on 6-byte timers. Except for SysTime itself, the shown
							// value is SysTime minus the stored value: 100.000 and 97.500 give
							// 2.5.
							time = (Data[0] << 24) | (Data[1] << 16) | (Data[2] << 8) | Data[3];
							time *= 1000;
							if (VarInfo.ByteSize >= 6)
								time += (Data[4] << 8) | Data[5];
							if (VarInfo.Name != "SysTime")
							{
								res = EvaluateExpr("Sys.SysTime");
								this.TranslateToStandardType(ref res);
								t = ((long)(((double)res + 0.0005) * 1000));
								if (VarInfo.ByteSize < 6)
									t = t / 1000 * 1000;
								time = t - time;
							}
							o = time / (double)1000;
						}
						else if (VarInfo.TypeName == "Array")
						{
							// Arrays print as {[0] = 1, [1] = 2}. Beyond nesting level 4 only
							// "..." is shown. After 100 items, or once the text exceeds
							// MaxOutputStringLength, the index jumps to the last item, so 500
							// items print [0] to [99] and then [499].
							this.GetArrayInfo(ref VarInfo, out ItemType, out IsReference,
													out ItemSize, out MaxItems);
							ItemInfo = VarInfo.Clone();
							ItemInfo.MemType = VarInfo.MemType;
							ItemInfo.ByteSize = ItemSize;
							ItemInfo.IsReference = IsReference;
							ItemInfo.TypeName = ItemType;
							tmpstr = "{";
							if (StructureDeept > 3)
							{
								tmpstr += "...";
							}
							else
							{
								StructureDeept++;
								for (i = 0; i < MaxItems; i++)
								{
									if (i > 0)
										tmpstr += ", ";
									//Skip to the last element when the output gets too long
									if ((i >= 100) || (tmpstr.Length > MaxOutputStringLength))
										i = MaxItems - 1;
									if (ItemInfo.TypeName == "bit")
									{
										ItemInfo.Address = VarInfo.Address + i / 8;
										ItemInfo.bitoffset = i % 8;
									}
									else
										ItemInfo.Address = VarInfo.Address + i * ItemInfo.ByteSize;
									tmpstr += "[" + i + "] = ";
									tmpstr += FormatValue_internal(ItemInfo.Clone());
								}
								StructureDeept--;
							}
							tmpstr += "}";
							o = tmpstr;
							// LastItem is cleared so the caller does not quote the composite text
							// as a String value.
							LastItem = "";
						}
						else
						{
							// Structs print as {a = 1, b = 2}. Each field offset is added to the
							// object's address, and the memory type is inherited.
							st = dbg.m_XmlHandler.GetClassFields(VarInfo.TypeName);
							tmpstr = "{";
							if (StructureDeept > 3)
							{
								tmpstr += "...";
							}
							else
							{
								StructureDeept++;
								for (i = 0; i < st.Length; i++)
								{
									ItemInfo = st[i].Clone();
									ItemInfo.MemType = VarInfo.MemType;
									ItemInfo.Address += VarInfo.Address;
									if (i > 0)
										tmpstr += ", ";
									tmpstr = tmpstr + ItemInfo.Name + " = ";
									tmpstr += FormatValue_internal(ItemInfo);
								}
								StructureDeept--;
							}
							tmpstr += "}";
							o = tmpstr;
							LastItem = "";
						}
					}
				}
			}

			/// <summary>
			/// Reads the pointer value big-endian from the selected frame and replaces VarInfo with
			/// a clone that points to NVM_MEMAUTO memory at that address. The object the caller
			/// passed is not modified. ByteSize is 0 if the class lookup throws.
			/// </summary>
			internal void Dereference(ref GlobalProperties.VariableInfo VarInfo)
			{
				int Address;

				if (VarInfo.IsReference)
				{
					int ByteSize = VarInfo.ByteSize;
					byte[] Data = new byte[ByteSize];
					this.dbg.m_dllInterface.InvokeReadBacktraceStack(VarInfo.MemType, VarInfo.Address,
													ByteSize, Data, this.StackFrame);
					Address = 0;
					for (int i = 0; i < ByteSize; i++)
						Address = (Address << 8) | Data[i];

					ByteSize = 0;
					try
					{
						ByteSize = dbg.m_XmlHandler.GetClassInfo(VarInfo.TypeName).ByteSize;
					}catch(Exception){}

					VarInfo = VarInfo.Clone();
					VarInfo.ByteSize = ByteSize;
					VarInfo.MemType = MemoryType.NVM_MEMAUTO;
					VarInfo.Address = Address;
					VarInfo.IsReference = false;
				}
			}

			/// <summary>
			/// The item count is the product of all dimensions and the item size is the total bytes
			/// divided by it: 24 bytes over dimensions 3 and 4 gives 12 items of 2 bytes. A zero
			/// dimension makes the integer division throw.
			/// </summary>
			private void GetArrayInfo(ref GlobalProperties.VariableInfo VarInfo, out string ItemType, out bool IsReference, out int ItemSize, out int MaxItems)
			{
                GlobalProperties.ArrayVariableInfo Info = dbg.m_XmlHandler.GetArrayInfo(VarInfo);
			
				MaxItems = 1;
                foreach (int DimSize in Info.DimensionSizeArray)
					MaxItems *= DimSize;

				ItemSize = VarInfo.ByteSize / MaxItems;
				ItemType = Info.TypeName;
				IsReference = Info.IsReference;
			}

			/// <summary>
			/// In DisplayType mode only the type name is returned, without reading memory. ByteSize
			/// sets the hex and binary width and defaults to 1 for values that are not a
			/// VariableInfo.
			/// </summary>
			private string FormatValue_internal(object o)
			{
				GlobalProperties.VariableInfo VarInfo = new GlobalProperties.VariableInfo();
				int ByteSize;

				if (o is GlobalProperties.VariableInfo)
				{
					VarInfo = (GlobalProperties.VariableInfo)o;
					if (this.variableDisplayMode == PrintValueDisplayMode.DisplayType)
						return VarInfo.TypeName;
				}
				else if (this.variableDisplayMode == PrintValueDisplayMode.DisplayType)
					return "object"; /* Unmanaged type */

				this.TranslateToStandardType(ref o);
				ByteSize = 1;
				if (VarInfo.ByteSize != 0)
				{
					ByteSize = VarInfo.ByteSize;
				}
				
				// LastItem, set by the translation above, picks the format: String values are
				// quoted, other strings such as NULL or composites are returned as they are, and
				// TTimer shows 3 decimals when wider than 4 bytes. TTimerSec falls through to the
				// float branch.
				if (LastItem == "String")
					return "\"" + o.ToString() + "\"";
				else if (o is String)
					return o.ToString();
				else if (LastItem == "TTimer")
				{
					double dTimeTimer = veldadex.TExprEval.GetDouble(o);
					if (VarInfo.ByteSize > 4)
						return dTimeTimer.ToString("#0.000");

					return dTimeTimer.ToString("#0");
				}
				else
				{
					string tmps;
					int value;
					int j;
					float f;
					if (o is int)
					{
						tmps = "";
						value = veldadex.TExprEval.GetInt(o);
						if (variableDisplayMode == PrintValueDisplayMode.Hexadecimal)
							tmps = "0x" + value.ToString("X" + (ByteSize * 2));
						else if (variableDisplayMode == PrintValueDisplayMode.Binary)
						{
							// At least ByteSize * 8 digits are produced, with a space before each
							// group of four from the right: ByteSize 1 and 5 give "0000 0101 "
							// with a trailing space.
							j = 0;
							while ((value != 0) || (j < (ByteSize * 8)))
							{
								if ((j++ % 4) == 0)
									tmps = " " + tmps;
								if ((value & 1) == 0)
									tmps = "0" + tmps;
								else
									tmps = "1" + tmps;
								value >>= 1;
								value &= int.MaxValue; //Used to get rid of the extra '1' which are set by >>= on negative ints.
							}
							return tmps;
						}
						else
							tmps = value.ToString();

						if ((variableDisplayMode != PrintValueDisplayMode.Binary) &&
							(LastItem == "signed_char"))
						{
							//Print character after integer, like GDB
							if ((value >= 32) && (value <= 126) && (value != 34))
								tmps = tmps + " '" + (char)value + '\'';
						}
						return tmps;
					}
					else if ((o is float) || (o is double))
					{
						tmps = "";
						f = (float)veldadex.TExprEval.GetDouble(o);
						tmps = f.ToString();
						// Adds a decimal point when the text has none, so 3 prints as 3.0.
						if (tmps.IndexOf(".") < 0)
							tmps += ".0";
						return tmps;
					}
					else
						return o.ToString();
				}
			}

			public string FormatValue(object o)
			{
                // The public entry point resets the nesting depth so that every top-level value
                // starts at level 0.
                StructureDeept = 0;
                string tmp  = FormatValue_internal(o);
                return tmp;
			}
		}
		#endregion

		public NVMDebugger()
		{
        }

		#region Web Server
		/// <summary>
		/// Static server, authentication and template objects shared by the start and stop methods.
		/// </summary>
		static TMyWebServer CALTATRAWebServer = new TMyWebServer();
		static TWebAuthentication TMyWebAuth = new TWebAuthentication();
		static TManageTempleteweb tempWeb = new TManageTempleteweb();

		private partial class TMyWebServer : WebServer.TWebServer
		{
			/// <summary>
			/// The lock serializes appends to Log from concurrent callers.
			/// </summary>
			private readonly object logWriteLock = new object();

			public override void LogWriteLine(string cMsg)
			{
				if (!LogActive)
					return;

				lock (logWriteLock)
				{
					// Once Log is longer than 500000 characters, a "..." marker is appended once
					// and further messages are dropped.
					if (Log.Length > 500000)
					{
						if (!Log.EndsWith("...\r\n"))
							Log += "\r\n...\r\n";
						return;
					}
					Log += cMsg + "\r\n";
				}
			}
		}

		/// <summary>
		/// Init & Start the simulator integrated webserver.
		/// </summary>
		public static void StartWebServer()
		{
			CALTATRAWebServer.ServerName = "CALTATRAWeb/1.0";
			// The port comes from the ini file with default 0. The base directory is tried under
			// the current directory and then its parent, and an ini entry overrides both.
			CALTATRAWebServer.ServerPort = nvmDebugger.ini.GetINIInt("Simulator", "CALTATRAWebPort", 0);
			CALTATRAWebServer.BaseDir = ".\\CALTATRAWeb\\http";
			if (!Directory.Exists(CALTATRAWebServer.BaseDir))
				CALTATRAWebServer.BaseDir = "..\\CALTATRAWeb\\http";
			CALTATRAWebServer.BaseDir = nvmDebugger.ini.GetINIString("Simulator", "CALTATRAWebHttp", CALTATRAWebServer.BaseDir);
			
			// If authentication.xml does not exist => the web server is not started
			if (!File.Exists(CALTATRAWebServer.BaseDir + "\\..\\config\\authentication.xml"))
			{
				CALTATRAWebServer.ServerPort = 0; // MCXWEB will NOT be started as NO AUTHENTICATION MECH. EXIST
				nvmDebugger.ini.SetINIInt("Simulator", "CALTATRAWebPort", 0);
			}

			// Authentication is initialized and its parameters are read only after listening has
			// started on a positive port.
			if (CALTATRAWebServer.ServerPort > 0)
			{
				CALTATRAWebServer.StartListening();
				TMyWebAuth.InitCheckSessID();
				TMyWebAuth.ReadAuthParams(CALTATRAWebServer.BaseDir);
			}
		}

		public static void StopWebServer()
        {
			// StopListening is called whether or not the server was started.
			CALTATRAWebServer.StopListening();
		}
		#endregion
    }
}
