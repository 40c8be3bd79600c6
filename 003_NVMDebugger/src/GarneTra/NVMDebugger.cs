/*
 * Keeps a static breakpoint table and a static watch list of display variables, and drives the
 * target through the DLL interface in response to debugger commands and application status events.
 * Breakpoint commands change only the DataTable; AddAllBreakpoints then clears every DLL
 * breakpoint and pushes the enabled rows back into numbered slots. WaitForStatusChange resolves
 * the stop PC to a source line through the XmlHandler for the reporting thread. On a breakpoint
 * with no exact line start it resumes with a step run and returns silently; otherwise it prints
 * the location, all display variables and the prompt. InitBreakpointInfo and InitVarDisplayInfo
 * must run before the other breakpoint and watch methods, because the table and WatchList start
 * unassigned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Diagnostics;
using System.Windows.Forms;
using AllaNex;
using ValraNo;

namespace GarneTra
{
    partial class NVMDebugger
    {
        /// <summary>
        /// Index value meaning every breakpoint or every display variable; DeleteDisplayVariable
        /// tests the literal -1, which is the same value.
        /// </summary>
        private const int ALL_ELEMENTS = -1;
        private const int INVALID_CODEADDRESS = -1;
        private const int INVALID_CODESIZE = -1;
        private const int INVALID_LINE_NO = -1;
        private const int INVALID_VALUE = -1;
        /// <summary>
        /// GetInfoForThreads starts probing thread ids here and numbers threads relative to it, so
        /// id 32 is listed as thread 1 and 33 as thread 2.
        /// </summary>
        private const int FIRST_TASK_HANDLE_ID = 32;

        public const string AppVersion = "nvmdbg v2.11";
        public const string NVMDebuggerLog = "nvmdebugger.log";
        public const string NVMDebugDLLLog = "nvmdebugdll.log";
        public string m_RunningProgram;

        /// <summary>
        /// All target operations go through this interface; it starts null, so it must be assigned
        /// before any method that calls it runs.
        /// </summary>
        private AllaNexInterface m_dllInterface = null;
        /// <summary>
        /// Shared by every instance; its columns are created in InitBreakpointInfo, and the Index
        /// column holds the user-facing breakpoint number.
        /// </summary>
        private static DataTable m_breakpointInfo;
        /// <summary>
        /// Last breakpoint number handed out. Only AddBreakpoint raises it and only
        /// InitBreakpointInfo resets it, so deleting rows never makes a number reusable.
        /// </summary>
        public static int BreakpointCount;

        /// <summary>
        /// Last display number handed out; display numbers are stored in the Address field of the
        /// WatchList entries, not in a separate field.
        /// </summary>
        private static int WatchIndex;
        private static GlobalProperties.VariableInfo[] WatchList;
        public AppStatusEvent CurrAppStatus;
        /// <summary>
        /// Handler for the thread that raised the latest status event; StepTillValidAppPC and the
        /// breakpoint handling read it after WaitForStatusChange sets it.
        /// </summary>
        XmlHandler m_XmlHandler;
        /// <summary>
        /// Grows by one entry each time CheckAndCreateXmlHandler adds a sub-thread handler.
        /// </summary>
        XmlHandler[] m_XmlHandlers;
        public TIniFile ini;
        /// <summary>
        /// WaitForStatusChange sends MI status notifications through this static instance rather
        /// than through the current one.
        /// </summary>
        public static NVMDebugger nvmDebugger;
        private string gdbmi_token;

        private bool error_occurred;
        private string LastGDBMICommand;
        private string LastGDBMIArguments;

        private string[] stackTraceAsGDBFrames;
        private string[] stackArgumensAsGDBFrames;
        private string[] stackArgumensAsGDBFramesVal;
        private VariableValueTree[] stackArgumensAsTreeStructure;
        private int currentStackFramenumber;

        private string[] LastGDBMIArgumentsArray;
        private int[] LastGDBMIArgumentsAsIntArray;

        private VariableObjectElm lastVarObject;

        // Methods and Functions

        public static void InitBreakpointInfo()
        {
            // Replaces any existing table, so every earlier breakpoint is dropped and numbering
            // starts again at 1.
            m_breakpointInfo = new DataTable();
            m_breakpointInfo.Locale = System.Globalization.CultureInfo.CurrentCulture;
            m_breakpointInfo.Columns.Add("Index", Type.GetType("System.Int32"));
            m_breakpointInfo.Columns.Add("Address", Type.GetType("System.Int32"));
            m_breakpointInfo.Columns.Add("FunctionName", Type.GetType("System.String"));
            m_breakpointInfo.Columns.Add("FileName", Type.GetType("System.String"));
            m_breakpointInfo.Columns.Add("LineNo", Type.GetType("System.Int32"));
            m_breakpointInfo.Columns.Add("EnableState", Type.GetType("System.Boolean"));
            m_breakpointInfo.Columns.Add("ThreadID", Type.GetType("System.Int32"));
            BreakpointCount = 0;
        }

        /*
         clears the list of display variables.
         */
        public static void InitVarDisplayInfo()
        {
            // Passing ALL_ELEMENTS empties the list and resets WatchIndex, so the next watch added
            // gets display number 1.
            DeleteDisplayVariable(ALL_ELEMENTS);
        }

        public static int VarDisplayCount
        {
            get
            {
                // Requires InitVarDisplayInfo to have run first, because WatchList is null until
                // DeleteDisplayVariable assigns it.
                return (WatchList.Length);
            }
        }
        /// <summary>
        /// Adds the row as enabled and then re-syncs every enabled row to the DLL. If the DLL runs
        /// out of breakpoint slots, the row is removed and -1 is returned. For example, with 4
        /// slots and 4 enabled rows, a fifth add fails.
        /// </summary>
        public long AddBreakpoint(int iThreadID, int address, string funcName, string fileName, int lineNumber)
        {
            DataRow rowData = m_breakpointInfo.NewRow();
            // Raises the counter and stores it in a single step. A failed add still uses up the
            // number, so after a failed add of 5 the next one gets 6.
            rowData["Index"] = BreakpointCount = BreakpointCount + 1;
            rowData["Address"] = address;
            rowData["FunctionName"] = funcName;
            rowData["FileName"] = fileName;
            rowData["LineNo"] = lineNumber;
            rowData["EnableState"] = true;
            rowData["ThreadID"] = iThreadID;
            m_breakpointInfo.Rows.Add(rowData);
            if (AddAllBreakpoints() < 0)
            {
                // Only the table row is removed here; the DLL is not synced again on this path.
                m_breakpointInfo.Rows.Remove(rowData);
                return INVALID_VALUE;
            }
            return BreakpointCount;
        }

        /// <summary>
        /// Removes the breakpoint with the given number and then every other row at the same file
        /// and line, so duplicate breakpoints on one line go together. It changes only the table;
        /// PerformBreakpointOperation re-syncs the DLL afterwards. An unknown number changes
        /// nothing.
        /// </summary>
        public static void DeleteBreakpoint(int index)
        {
            if (index == ALL_ELEMENTS)
            {
                // Clears the rows but leaves BreakpointCount alone, so new breakpoints keep
                // counting up from the old highest number.
                m_breakpointInfo.Rows.Clear();
                return;
            }
            bool changed = false;
            string file = null;
            int line = 0;
            foreach (DataRow row in m_breakpointInfo.Rows)
            {
                if ((int)row["Index"] == index)
                {
                    file = (string)row["FileName"];
                    line = (int)row["LineNo"];
                    changed = true;
                    m_breakpointInfo.Rows.Remove(row);
                    // Breaking out right after Remove is needed, because a foreach over the rows
                    // cannot go on after the collection changes.
                    break;
                }
            }

            // Each removal restarts the enumeration from scratch, for the same reason. The loop
            // ends once a full pass finds no more rows with the remembered file and line.
            while (changed)
            {
                changed = false;
                foreach (DataRow row in m_breakpointInfo.Rows)
                {
                    if ((string)row["FileName"] == file && (int)row["LineNo"] == line)
                    {
                        m_breakpointInfo.Rows.Remove(row);
                        changed = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Sets the table flag only. An unknown number is a no-op, and the DLL sees the change only
        /// at the next AddAllBreakpoints.
        /// </summary>
        public static void EnableBreakpoint(int index)
        {
            if (index == ALL_ELEMENTS)
            {
                for (int i = 0; i < m_breakpointInfo.Rows.Count; i++)
                {
                    m_breakpointInfo.Rows[i]["EnableState"] = true;
                }
                return;
            }
            foreach (DataRow row in m_breakpointInfo.Rows)
            {
                if ((int)row["Index"] == index)
                {
                    row["EnableState"] = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Mirror of EnableBreakpoint; a disabled row keeps its number but takes no DLL slot at the
        /// next sync.
        /// </summary>
        public static void DisableBreakpoint(int index)
        {
            if (index == ALL_ELEMENTS)
            {
                for (int i = 0; i < m_breakpointInfo.Rows.Count; i++)
                {
                    m_breakpointInfo.Rows[i]["EnableState"] = false;
                }
                return;
            }
            foreach (DataRow row in m_breakpointInfo.Rows)
            {
                if ((int)row["Index"] == index)
                {
                    row["EnableState"] = false;
                    break;
                }
            }
        }

        public static int GetBreakpointIndex(int lineNo)
        {
            // The filter uses the line number only and ignores the file. If two files have a
            // breakpoint on the same line, the first matching row's number is returned.
            string selectExpression = "LineNo = " + lineNo;
            int index;
            DataRow[] rows = m_breakpointInfo.Select(selectExpression);
            if (rows.Length == 0)
            {
                index = INVALID_VALUE;
            }
            else
            {
                index = (int)rows[0]["Index"];
            }
            return index;
        }

        public static string[] GetInfoForBreakpoint(int index)
        {
            // Sized for a header plus every row. When a single number is asked for, the entries
            // after the match stay null.
            string[] commandOutput = new string[m_breakpointInfo.Rows.Count + 1];
            int i = 1;
            StringBuilder sb = new StringBuilder();
            commandOutput[0] = "Num\tEnb\tAddr\t  Where";
            foreach (DataRow row in m_breakpointInfo.Rows)
            {
                if (index == ALL_ELEMENTS || (int)row["Index"] == index)
                {
                    sb.Append(row["Index"].ToString() + ('\t'));
                    if ((bool)row["EnableState"])
                    {
                        sb.Append("Enable" + ('\t'));
                    }
                    else
                    {
                        sb.Append("Disable" + ('\t'));
                    }
                    int addr = (int)row["Address"];
                    // Prints the address in hex after a fixed "0x00" prefix; for example, address
                    // 0x1A2 becomes "0x001A2".
                    sb.Append("0x00" + addr.ToString("X") + '\t');
                    sb.Append(" in " + row["FunctionName"] + " at ");
                    sb.Append(row["FileName"] + ":");
                    sb.Append(row["LineNo"].ToString());
                    commandOutput[i++] = sb.ToString();
                    // Empties the builder so that each output entry holds exactly one row.
                    sb.Remove(0, sb.Length);
                }
            }
            return commandOutput;
        }

        /// <summary>
        /// Selects each thread id on the DLL in turn, starting at FIRST_TASK_HANDLE_ID, until the
        /// DLL rejects one, and skips threads whose PC is 0. It restores the originally selected
        /// thread before returning, and at most 100 lines fit in the buffer.
        /// </summary>
        public string[] GetInfoForThreads(int iThreadID)
        {
            string[] outputData = new string[100];
            // Saved so that the active thread can be marked with "*" and restored once the walk is
            // done.
            int oldTaskID = m_dllInterface.InvokeGetThreadID();
            string currMarker;
            int thread;
            int outputCount = 0;
            for (thread = FIRST_TASK_HANDLE_ID; ; thread++)
            {
                if (m_dllInterface.InvokeSetThreadID(thread) < 0)
                {
                    break;
                }
                int appPC = m_dllInterface.InvokeGetAppPC();
                if (appPC == 0)
                {
                    continue;
                }
                int nTask = m_dllInterface.InvokeGetThreadID();
                XmlHandler lastXmlHandler = GetXmlHandlerForThread(nTask);
                GlobalProperties.SourceLineInstructionInfo sourceLine = new GlobalProperties.SourceLineInstructionInfo();
                if (lastXmlHandler != null)
                {
                    sourceLine = lastXmlHandler.GetSourceLineFromPC(appPC);
                    // A PC with no source row still gets the function name and file of the first
                    // matching function; the row stays 0 in the output.
                    if (sourceLine.SrcRow == 0)
                    {
                        GlobalProperties.FunctionInfo[] funcDetails = lastXmlHandler.GetFunctionDetails(appPC);
                        if (funcDetails.Length > 0)
                        {
                            sourceLine.MethodName = funcDetails[0].Name;
                            sourceLine.SrcFileName = funcDetails[0].FileName;
                        }
                    }
                }
                else
                {
                    sourceLine.MethodName = "";
                    sourceLine.SrcFileName = "";
                }
                if (nTask == oldTaskID)
                {
                    currMarker = "* ";
                }
                else
                {
                    currMarker = "  ";
                }
                // For example, thread id 33 with GetThreadID returning 1 and PC 0x1F0 gives "2
                // thread 101.0x1F0" before the function and location.
                currMarker = currMarker + (thread - FIRST_TASK_HANDLE_ID + 1) + " thread " + (nTask + 100) + ".0x" + appPC.ToString("X") + "  ";
                currMarker += sourceLine.MethodName + "()";
                currMarker += " at " + sourceLine.SrcFileName + ":" + sourceLine.SrcRow;
                outputData[outputCount++] = currMarker;
            }
            m_dllInterface.InvokeSetThreadID(oldTaskID);
            // Trims the fixed buffer down to the lines actually filled.
            string[] threadData = new string[outputCount];
            for (int i = 0; i < outputCount; i++)
            {
                threadData[i] = outputData[i];
            }
            return threadData;
        }

        /// <summary>
        /// Clears every DLL breakpoint and then assigns enabled rows to slots 0, 1, 2 and so on, in
        /// table order. It returns -1 as soon as the slots run out, leaving the earlier slots set,
        /// and returns 1 on success.
        /// </summary>
        private int AddAllBreakpoints()
        {
            int maxNumOfBeakpoints = m_dllInterface.InvokeGetMaxBreakpoints();
            m_dllInterface.InvokeClearAllBreakpoints();
            int breakpointIndex = 0;
            foreach (DataRow row in m_breakpointInfo.Rows)
            {
                if ((bool)row["EnableState"] == true)
                {
                    if (breakpointIndex >= maxNumOfBeakpoints)
                    {
                        return INVALID_VALUE;
                    }
                    m_dllInterface.InvokeSetBreakpoint(breakpointIndex, (int)row["ThreadID"], (int)row["Address"]);
                    breakpointIndex++;
                }
            }
            return 1;
        }

        /// <summary>
        /// Delete and Clear are treated the same. Every operation edits only the table, and the DLL
        /// is re-synced once at the end; the sync result is not checked here.
        /// </summary>
        public void PerformBreakpointOperation(int index, BreakpointOperation operation)
        {
            switch (operation)
            {
                case BreakpointOperation.DeleteBreakpoint:
                case BreakpointOperation.ClearBreakpoint:
                    DeleteBreakpoint(index);
                    break;
                case BreakpointOperation.EnableBreakpoint:
                    EnableBreakpoint(index);
                    break;
                case BreakpointOperation.DisableBreakpoint:
                    DisableBreakpoint(index);
                    break;
            }
            AddAllBreakpoints();
        }

        private string EvaluateExpr(string VarName, int iAppPC, PrintValueDisplayMode variableDisplayMode)
        {
            // Used in displaying the watch variables in annotation and normal mode.
            TMyExprEvaluator expEvaluator = new TMyExprEvaluator();
            // StackFrame -1 is passed as the frame. A null result from the evaluator becomes an
            // empty string instead of formatted text.
            expEvaluator.dbg = this;
            expEvaluator.AppPC = iAppPC;
            expEvaluator.variableDisplayMode = variableDisplayMode;
            expEvaluator.StackFrame = -1;
            object val = expEvaluator.EvaluateExpr(VarName);
            if (val == null)
            {
                return "";
            }
            return expEvaluator.FormatValue(val);
        }

        /// <summary>
        /// Looks for a watch with the same name. If none exists, it appends one with the next
        /// display number. Either way, the number is written back into the caller's struct through
        /// ref.
        /// </summary>
        public static void AddDisplayVariable(ref GlobalProperties.VariableInfo displayVariableInfo)
        {
            int i, indexExists = -1;

            for (i = 0; i < WatchList.Length; i++)
            {
                if (WatchList[i].Name == displayVariableInfo.Name)
                {
                    indexExists = i;
                }
            }

            // For example, after init, adding "x" gives 1, adding "y" gives 2, and adding "x"
            // again returns 1 without creating a new entry.
            if (indexExists < 0)
            {
                GlobalProperties.VariableInfo[] newWatchList = new GlobalProperties.VariableInfo[WatchList.Length + 1];
                Array.Copy(WatchList, newWatchList, WatchList.Length);
                indexExists = newWatchList.Length - 1;
                WatchList = newWatchList;
                WatchList[indexExists].Name = displayVariableInfo.Name;
                WatchList[indexExists].Address = ++WatchIndex;
            }

            displayVariableInfo.Address = WatchList[indexExists].Address;
        }

        /// <summary>
        /// The argument is a display number, matched against Address, not an array position. -1
        /// empties the list and restarts numbering; any other removal leaves WatchIndex alone, so
        /// numbers are not reused.
        /// </summary>
        public static void DeleteDisplayVariable(int index)
        {
            if (index == -1)
            {
                WatchIndex = 0;
                WatchList = new GlobalProperties.VariableInfo[0];
                return;
            }

            for (int i = 0; i < WatchList.Length; i++)
            {
                if (WatchList[i].Address == index)
                {
                    if (WatchList.Length == 1)
                    {
                        WatchList = new GlobalProperties.VariableInfo[0];
                    }
                    else
                    {
                        GlobalProperties.VariableInfo[] newWatchList = new GlobalProperties.VariableInfo[WatchList.Length - 1];
                        // Copies the entries before i and then the entries after i. For example,
                        // numbers [1,2,3] with 2 removed at i=1 becomes [1,3].
                        Array.Copy(WatchList, 0, newWatchList, 0, i);
                        Array.Copy(WatchList, i + 1, newWatchList, i, newWatchList.Length - i);
                        WatchList = newWatchList;
                    }
                }
            }
        }

        /// <summary>
        /// Builds one string with gdb-style display annotations in a fixed order: number, format,
        /// expression, value, end. The value is evaluated at the current DLL PC in the requested
        /// display mode.
        /// </summary>
        public void DisplayVarValue(GlobalProperties.VariableInfo variableToBeDisplayed, PrintValueDisplayMode variableDisplayMode, out string[] commandOutput)
        {
            commandOutput = new string[1];
            commandOutput[0] = GlobalProperties.AnnotationString + "display-begin\n";
            commandOutput[0] += variableToBeDisplayed.Address + "\n";
            commandOutput[0] += GlobalProperties.AnnotationString + "display-number-end\n";
            commandOutput[0] += ":\n";
            commandOutput[0] += GlobalProperties.AnnotationString + "display-format\n";
            commandOutput[0] += "\n";
            commandOutput[0] += GlobalProperties.AnnotationString + "display-expression\n";
            commandOutput[0] += variableToBeDisplayed.Name + "\n";
            commandOutput[0] += GlobalProperties.AnnotationString + "display-expression-end\n";
            commandOutput[0] += " = \n";
            commandOutput[0] += GlobalProperties.AnnotationString + "display-value\n";
            commandOutput[0] += GetVarValueTextOrThis(variableToBeDisplayed.Name, m_dllInterface.InvokeGetAppPC(), variableDisplayMode) + "\n";
            commandOutput[0] += "\n";
            commandOutput[0] += GlobalProperties.AnnotationString + "display-end\n";
        }

        private void DisplayValue(GlobalProperties.VariableInfo variableToBeDisplayed, int val)
        {
            GlobalProperties.PrintOutputWithoutAnnotation(GetDisplayValue(variableToBeDisplayed, val));
        }

        /// <summary>
        /// Char types print the number followed by the quoted character, for example 65 gives "65
        /// 'A'"; zero prints as '\0' so no raw NUL appears in the output.
        /// </summary>
        private string GetDisplayValue(GlobalProperties.VariableInfo variableToBeDisplayed, int val)
        {
            if (variableToBeDisplayed.TypeName.Equals("signed_char") || variableToBeDisplayed.TypeName.Equals("unsigned_char"))
            {
                char c = (char)val;
                if (val != 0)
                {
                    return (val.ToString() + " '" + c.ToString() + "'");
                }
                return (val.ToString() + " '\\0'");
            }
            else
            {
                return val.ToString();
            }
        }

        /* Takes a arguments and uses the Expression Evaluator
         * to evaluate it and convert it into a string.
         */
        public string GetVarValueTextOrThis(string VarName, int AppPC, PrintValueDisplayMode variableDisplayMode)
        {
            string str;
            str = EvaluateExpr(VarName, AppPC, variableDisplayMode);
            return str;
        }

        /// <summary>
        /// Formats the VariableInfo itself without evaluating an expression, using the given stack
        /// frame and AppPC 0.
        /// </summary>
        public string GetVarValueTextFromVInfo(GlobalProperties.VariableInfo VarInfo, PrintValueDisplayMode variableDisplayMode, Int32 StackFrame)
        {
            TMyExprEvaluator expEvaluator = new TMyExprEvaluator();
            expEvaluator.dbg = this;
            expEvaluator.AppPC = 0;
            expEvaluator.variableDisplayMode = variableDisplayMode;
            expEvaluator.StackFrame = StackFrame;
            object value = VarInfo;
            return (expEvaluator.FormatValue(value));
        }

        private bool ValidateRegisterName(string infoCommandToken)
        {
            // Matches case-insensitively against the allowed register names.
            foreach (string commandName in InfoRegisterOptions)
            {
                if (commandName.Equals(infoCommandToken, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The position in SetCommandOptions is cast straight to the enum, so the array order must
        /// match the enum order. A token that matches nothing is treated as SetVariableValue.
        /// </summary>
        private SetCommandType GetSetCommandType(string setCommandToken)
        {
            for (int i = 0; i < SetCommandOptions.Length; i++)
            {
                if (setCommandToken.Equals(SetCommandOptions[i], StringComparison.OrdinalIgnoreCase))
                {
                    return (SetCommandType)i;
                }
            }
            return SetCommandType.SetVariableValue;
        }

        /// <summary>
        /// Same index-to-enum mapping as GetSetCommandType; unknown specifiers give
        /// InvalidDisplayMode.
        /// </summary>
        private PrintValueDisplayMode GetPrintFormatType(string formatSpecifier)
        {
            for (int i = 0; i < PrintOutputFormats.Length; i++)
            {
                if (PrintOutputFormats[i].Equals(formatSpecifier, StringComparison.OrdinalIgnoreCase))
                {
                    return (PrintValueDisplayMode)i;
                }
            }
            return PrintValueDisplayMode.InvalidDisplayMode;
        }

        /// <summary>
        /// Same mapping for unit sizes; an unknown specifier gives InvalidUnitSize.
        /// </summary>
        private DisplayUnitSize GetUnitSize(string unitSizeSpecifier)
        {
            for (int i = 0; i < xCommandUnitSize.Length; i++)
            {
                if (xCommandUnitSize[i].Equals(unitSizeSpecifier, StringComparison.OrdinalIgnoreCase))
                {
                    return (DisplayUnitSize)i;
                }
            }
            return DisplayUnitSize.InvalidUnitSize;
        }

        public void WaitForStatusChange(int ThreadID, AppStatusEvent appEvent)
        {
            // These early returns also skip the CurrAppStatus update and the MI notification at
            // the end.
            if ((GlobalProperties.FileLoaded == false) || (GlobalProperties.IsProgramRunning == false))
            {
                return;
            }
            m_XmlHandler = GetXmlHandlerForThread(ThreadID);
            if (m_XmlHandler == null)
            {
                return;
            }
            // Makes sure the thread currently selected in the DLL has a handler before any PC
            // lookups below.
            CheckAndCreateXmlHandler(ThreadID);
            switch (appEvent)
            {
                case AppStatusEvent.errNVMError:
                case AppStatusEvent.errNVMArrayIndex:
                case AppStatusEvent.errNVMInvalidRamAddr:
                case AppStatusEvent.errNVMInvalidOpCode:
                case AppStatusEvent.errNVMInvalidRomAddr:
                case AppStatusEvent.errNVMStackOverflow:
				case AppStatusEvent.errNVMWatchdog:
				case AppStatusEvent.errNVME2PError:
				case AppStatusEvent.errNVMFlashError:

                    if (GlobalProperties.GDB_MI_Mode == false)
                    {
                        // Every error event in this group is reported as SIGFPE, with the event
                        // name inserted in the text.
                        GlobalProperties.PrintOutput("Program received signal SIGFPE, " + appEvent + " exception.");
                    }

                    int appPC = m_dllInterface.InvokeGetAppPC();
                    GlobalProperties.SourceLineInstructionInfo sourceLine = new GlobalProperties.SourceLineInstructionInfo();

                    if (appPC == 0)
                    {
                        sourceLine.SrcFileName = "unknown";
                        sourceLine.SrcRow = 1;
                    }

                    string[] command;
                    string[] backTraceInfo;
                    // Runs a backtrace and takes its first line as the stop location, instead of
                    // looking up the PC directly.
                    command = new string[] { "30" };
                    ExecuteBacktraceCommand(command, out backTraceInfo);

                    if (backTraceInfo != null && backTraceInfo.Length > 0)
                    {
                        // Takes the text after " at " and splits it at the last colon, so a
                        // drive-letter colon stays in the path. For example, "C:/src/a.c:42" gives
                        // file "C:/src/a.c" and row 42. A row that does not parse becomes 0.
                        int last_at = backTraceInfo[0].IndexOf(" at ");
                        string str = backTraceInfo[0].Substring(last_at + 4);
                        int last_column = str.LastIndexOf(":");
                        sourceLine.SrcFileName = str.Substring(0, last_column);
                        try
                        {
                            sourceLine.SrcRow = (int)decimal.Parse(str.Substring(last_column + 1));
                        }
                        catch
                        {
                            sourceLine.SrcRow = 0;
                        }
                    }
                    else
                    {
                        sourceLine.SrcFileName = "unknown";
                        sourceLine.SrcRow = 1;
                    }
                    int SrcRow = sourceLine.SrcRow;
                    string SrcFileName = sourceLine.SrcFileName;

                    // A name without a colon is treated as relative and prefixed with the
                    // handler's SrcPath; backslashes then become forward slashes. CurrSrcFile
                    // keeps the name without the prefix.
                    if (SrcFileName.IndexOf(":") < 0)
                    {
                        SrcFileName = m_XmlHandler.SrcPath + SrcFileName;
                    }
                    SrcFileName = SrcFileName.Replace("\\", "/");
                    GlobalProperties.CurrSrcFile = sourceLine.SrcFileName;

                    if (GlobalProperties.GDB_MI_Mode == false)
                    {
                        GlobalProperties.PrintOutputWithoutAnnotation("    at " + SrcFileName + ":" + SrcRow); // send file information together with line information
                        // The address field is the thread id in two hex digits, then "0", then the
                        // PC in hex. For example, thread 5 at PC 0x1A0 gives "0x000501A0".
                        GlobalProperties.PrintOutputWithoutAnnotation(GlobalProperties.AnnotationString + SrcFileName + ":" + SrcRow + ":0:beg:0x00" + ThreadID.ToString("X2") + "0" + appPC.ToString("X"));
                    }
                    GlobalProperties.ShowDebuggerPrompt();
                    break;

                case AppStatusEvent.errNVMBreakpoint:
                    appPC = m_dllInterface.InvokeGetAppPC();
                    sourceLine = m_XmlHandler.GetSourceLineFromPC(appPC);
                    if (appPC == 0)
                    {
                        sourceLine.SrcFileName = "unknown";
                        sourceLine.SrcRow = 1;
                    }
                    // No row and no file means the PC has no line information. The target is
                    // stepped over the whole function, or over 100 units from the PC if no
                    // function matches, and the method returns without a prompt.
                    if (sourceLine.SrcRow == 0 && sourceLine.SrcFileName == null)
                    {
                        GlobalProperties.FunctionInfo[] funcInfo = m_XmlHandler.GetFunctionDetails(appPC);
                        GlobalProperties.WriteToSoftwareLogFile("no source line at PC=" + appPC + ", stepping out");
                        if (funcInfo.Length > 0)
                        {
                            m_dllInterface.InvokeRun(RunMode.NVM_STEPOVER, funcInfo[0].CodeAddress, funcInfo[0].CodeSize);
                        }
                        else
                        {
                            m_dllInterface.InvokeRun(RunMode.NVM_STEPOVER, appPC, 100);
                        }
                        return;
                    }
                    // A file is known but the row is 0, so the code scans forward to the next PC
                    // that has a line. It steps inside only when that PC lies beyond the current
                    // one; either way it returns and waits for the next event.
                    if (sourceLine.SrcRow == 0)
                    {
                        int sliderAppPC = StepTillValidAppPC(appPC);
                        if (sliderAppPC > appPC)
                        {
                            GlobalProperties.WriteToSoftwareLogFile("no source line at PC=" + appPC + ", sliding to " + sliderAppPC);
                                m_dllInterface.InvokeRun(RunMode.NVM_STEPINSIDE, appPC, sliderAppPC - appPC);
                        }
                        else
                        {
                            GlobalProperties.WriteToSoftwareLogFile("no source line at PC=" + appPC + ", can't slide to " + sliderAppPC);
                        }
                        return;
                    }
                    // A PC inside a line rather than at its start is run through the rest of the
                    // line's range. The stop is reported by a later event.
                    if (sourceLine.CodeAddress != appPC)
                    {
                        GlobalProperties.WriteToSoftwareLogFile("middle of line at PC=" + appPC + ", sliding to next line");
                            m_dllInterface.InvokeRun(RunMode.NVM_STEPINSIDE, sourceLine.CodeAddress, sourceLine.CodeSize);
                        return;
                    }

                    SrcRow = sourceLine.SrcRow;
                    SrcFileName = sourceLine.SrcFileName;

                    if (SrcFileName.IndexOf(":") < 0)
                    {
                        SrcFileName = m_XmlHandler.SrcPath + SrcFileName;
                    }
                    SrcFileName = SrcFileName.Replace("\\", "/");
                    GlobalProperties.CurrSrcFile = sourceLine.SrcFileName;

                    if (GlobalProperties.GDB_MI_Mode == false)
                    {
                        // Annotation levels 2 and 3 get source, frame-end and stopped records;
                        // other levels get the plain "at" line plus the annotated location.
                        if (GlobalProperties.AnnotationLevel == 2 || GlobalProperties.AnnotationLevel == 3)
                        {
                            GlobalProperties.PrintOutput("source " + SrcFileName + ":" + SrcRow + ":0:beg:0x00" + appPC.ToString("X"));
                            GlobalProperties.PrintOutput("frame-end");
                            GlobalProperties.PrintOutput("stopped");
                        }
                        else
                        {
                            GlobalProperties.PrintOutputWithoutAnnotation("    at " + SrcFileName + ":" + SrcRow); // send file information together with line information
                            GlobalProperties.PrintOutputWithoutAnnotation(GlobalProperties.AnnotationString + SrcFileName + ":" + SrcRow + ":0:beg:0x00" + appPC.ToString("X"));
                        }
                    }
                    PrintAllDisplayVariables();
                    GlobalProperties.ShowDebuggerPrompt();
                    break;
                case AppStatusEvent.errNVMInit:
                    if (GlobalProperties.GDB_MI_Mode == false)
                    {
                        GlobalProperties.PrintOutput("Error in application event received from C Dll");
                    }
                    GlobalProperties.ShowDebuggerPrompt();
                    break;
                case AppStatusEvent.errNVMOk:
                    break;
            }
            // Records the status for every event that gets this far, including errNVMOk and the
            // early returns of the breakpoint case.
            CurrAppStatus = appEvent;

            if (GlobalProperties.GDB_MI_Mode)
            {
                nvmDebugger.AppStatusChanged(appEvent);
            }

        }

		/// <summary>
		/// When the DLL's current thread differs from the event's thread and has no handler of its
		/// own, the current thread gets a sub-thread handler that wraps the event thread's handler.
		/// Later lookups for the current thread then find it.
		/// </summary>
		private void CheckAndCreateXmlHandler(int TaskID)
        {
            int currThreadID = m_dllInterface.InvokeGetThreadID();
            if (TaskID == currThreadID)
            {
                return;
            }

            // An existing handler for the current thread is left as it is, so each thread gets at
            // most one handler from this method.
            XmlHandler sampleXmlHandler = GetXmlHandlerForThread(currThreadID);
            if (sampleXmlHandler != null) {
              return;
            }

			sampleXmlHandler = GetXmlHandlerForThread(TaskID);
            if (sampleXmlHandler != null)
            {
                XmlHandlerSubThread newSubHandler = new XmlHandlerSubThread();
                newSubHandler.BaseXmlHandler = sampleXmlHandler;
                newSubHandler.TaskID = currThreadID;

                XmlHandler[] xmlHandlerList = new XmlHandler[m_XmlHandlers.Length + 1];
                Array.Copy(m_XmlHandlers, xmlHandlerList, m_XmlHandlers.Length);
                xmlHandlerList[m_XmlHandlers.Length] = newSubHandler;
                m_XmlHandlers = xmlHandlerList;
            }
        }

        /// <summary>
        /// Prints every watch in the signed decimal mode, using a fresh VariableInfo that carries
        /// only the name and display number.
        /// </summary>
        private void PrintAllDisplayVariables()
        {
            string[] cmdOutput;
            for (int i = 0; i < WatchList.Length; i++)
            {
                GlobalProperties.VariableInfo variableToBeDisplayed = new GlobalProperties.VariableInfo();
                variableToBeDisplayed.Name = WatchList[i].Name;
                variableToBeDisplayed.Address = WatchList[i].Address;
                this.DisplayVarValue(variableToBeDisplayed, PrintValueDisplayMode.SignedDecimal, out cmdOutput);
                GlobalProperties.PrintOutputWithoutAnnotation(cmdOutput);
            }
        }

        private int StepTillValidAppPC()
        {
            // Same scan as the overload below, starting from the PC the DLL reports now.
            return StepTillValidAppPC(m_dllInterface.InvokeGetAppPC());
        }

        /// <summary>
        /// Steps the PC forward one unit at a time until a source row is found or the end of the
        /// first function containing the PC is reached. For example, a function at 100 with size
        /// 20, a PC of 103 and the next line at 106 returns 106; with no line it returns 120. At
        /// least one function must match the PC.
        /// </summary>
        private int StepTillValidAppPC(int currAppPC)
        {
            GlobalProperties.FunctionInfo[] funcDetails = m_XmlHandler.GetFunctionDetails(currAppPC);
            GlobalProperties.SourceLineInstructionInfo sourceLine = new GlobalProperties.SourceLineInstructionInfo();
            // The fresh struct starts with row 0, so the loop always looks at currAppPC+1 first
            // and never at the starting PC itself.
            while (sourceLine.SrcRow == 0 && currAppPC < funcDetails[0].CodeAddress + funcDetails[0].CodeSize)
            {
                currAppPC++;
                sourceLine = m_XmlHandler.GetSourceLineFromPC(currAppPC);
            }
            return currAppPC;
        }

        /// <summary>
        /// Builds the value big-endian, with the first byte most significant; for example,
        /// {0x12,0x34} gives 0x1234. Buffers longer than 4 bytes keep only the last 4 in the
        /// default and signed_long cases.
        /// </summary>
        private int GetVariableValueFromByteArray(string typeName, byte[] retBuff)
        {
            int retVal;

            switch (typeName)
            {
                case "signed_long":
                    {
                        retVal = 0;
                        for (int i = 0; i < retBuff.Length; i++)
                        {
                            retVal = (retVal << 8) | retBuff[i];
                        }
                    }
                    break;

                case "signed_short":
                    {
                        short shortRetVal = 0;
                        for (int i = 0; i < retBuff.Length; i++)
                        {
                            shortRetVal = (short)((shortRetVal << 8) | retBuff[i]);
                        }
                        // Truncating to 16 bits sign-extends, so {0xFF,0xFE} gives -2.
                        retVal = shortRetVal;
                    }
                    break;

                case "unsigned_short":
                    {
                        short shortRetVal = 0;
                        for (int i = 0; i < retBuff.Length; i++)
                        {
                            shortRetVal = (short)((shortRetVal << 8) | retBuff[i]);
                        }
                        // Reinterprets the same 16 bits as unsigned, so {0xFF,0xFE} gives 65534.
                        uint unsignedRetVal = (ushort)shortRetVal;
                        retVal = (int)unsignedRetVal;
                    }
                    break;

                case "signed_char":
                    {
                        short shortRetVal = 0;
                        for (int i = 0; i < retBuff.Length; i++)
                        {
                            shortRetVal = (short)((shortRetVal << 8) | retBuff[i]);
                        }
                        // A single byte is sign-extended through sbyte, so {0xFF} gives -1; longer
                        // buffers keep the 16-bit value.
                        retVal = (retBuff.Length == 1) ? (sbyte)shortRetVal : shortRetVal;
                    }
                    break;

                case "unsigned_char":
                    {
                        short shortRetVal = 0;
                        for (int i = 0; i < retBuff.Length; i++)
                        {
                            shortRetVal = (short)((shortRetVal << 8) | retBuff[i]);
                        }
                        // For example, {0x41} gives 65.
                        uint unsignedRetVal = Convert.ToUInt32(shortRetVal);
                        retVal = (int)unsignedRetVal;
                    }
                    break;

                default:
                    {
                        retVal = 0;
                        for (int i = 0; i < retBuff.Length; i++)
                        {
                            retVal = (retVal << 8) | retBuff[i];
                        }
                    }
                    break;
            }
            return retVal;
        }

        /// <summary>
        /// Prints the opening display annotations with the fixed number 1 and stops at
        /// display-value, so the value itself and display-end are not printed here.
        /// </summary>
        private void FormatStartingOutputForDisplayCommand(string varToBeDisplayed)
        {
            GlobalProperties.PrintOutput("display-begin");
            GlobalProperties.PrintOutputWithoutAnnotation("1");
            GlobalProperties.PrintOutput("display-number-end");
            GlobalProperties.PrintOutputWithoutAnnotation(":");
            GlobalProperties.PrintOutput("display-format");
            GlobalProperties.PrintOutput("display-expression");
            GlobalProperties.PrintOutputWithoutAnnotation(varToBeDisplayed);
            GlobalProperties.PrintOutput("display-expression-end");
            GlobalProperties.PrintOutputWithoutAnnotation(" =");
            GlobalProperties.PrintOutput("display-value");
        }
    }
}
