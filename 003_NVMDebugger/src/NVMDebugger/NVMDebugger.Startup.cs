/////////////////////////////////////////////////////////
/// Purpose - Primary class of debugger
/////////////////////////////////////////////////////////

using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Globalization;
using System.Diagnostics;
using System.Threading;
using System.Reflection;

namespace NVMDebugger
{
    partial class NVMDebugger
    {
        #region Event Handling for App Status Change

        // This methods gets called by the static application which triggers a C# event handler
        // via dynamic linking
        public void WaitForStatusChange(int ThreadID, AppStatusEvent appEvent)
        {
            // ignore if event is generated due to step4cycle (gtime<0)
            if (!GlobalProperties.FileLoaded || !GlobalProperties.IsProgramRunning) return;

            // m_XmlHandler is a shared field, so assigning it here makes every later step in this
            // method (GetSourceLineFromPC, SrcPath, GetFunctionDetails, StepTillValidAppPC) work
            // against the handler of the thread that raised the event. Returning on null also
            // skips the CurrAppStatus update at the end, so the previous status is kept.
            m_XmlHandler = GetXmlHandlerForThread(ThreadID);
            if (m_XmlHandler == null) // probably unloaded s/w
                return;
            // Runs after the lookup. When the DLL now reports a different current thread than
            // ThreadID, this registers a handler for that thread, built from this thread's
            // handler, so later events from the new thread find one.
            CheckAndCreateXmlHandler(ThreadID);

            // Cases that end with break fall through to the status update at the bottom. The
            // breakpoint cases that return early resume the target and skip both the update and
            // the prompt, so status changes only when execution actually stops.
            switch (appEvent)
            {
                // Sucessfully executed the run command
                case AppStatusEvent.errNVMOk:
                    // Ok, invalid package and terminated produce no output and no prompt here;
                    // only CurrAppStatus is recorded below.
                    break;
                // check why executable is invalid
                case AppStatusEvent.errNVMInvalidPackage:
                    break;

                // Program finished execution
                case AppStatusEvent.errNVMTerminated:
                    break;
                // Error during execution, print an error message
                case AppStatusEvent.errNVMError:
                // Every runtime error code shares one path: report the error, locate the source
                // line through a backtrace, then prompt.
                case AppStatusEvent.errNVMArrayIndex:
                case AppStatusEvent.errNVMInvalidRamAddr:
                case AppStatusEvent.errNVMInvalidOpCode:
                case AppStatusEvent.errNVMInvalidRomAddr:
                case AppStatusEvent.errNVMStackOverflow:
                case AppStatusEvent.errNVMWatchdog:
                case AppStatusEvent.errNVME2PError:
                case AppStatusEvent.errNVMFlashError:
                    // print floating point exception in debugger
                    if (!GlobalProperties.GDB_MI_Mode)
                    {
                        // The message always names SIGFPE whatever the error; appEvent contributes
                        // its enum member name through ToString.
                        GlobalProperties.PrintOutput("Program received signal SIGFPE, " + appEvent + " exception.");
                    }
                    // print source file line in terminal             
                    {
                        // The PC is read before the backtrace and is reused in the annotation line
                        // below; zero is treated as an unknown location.
                        int CodeAddress = m_dllInterface.InvokeGetAppPC();
                        GlobalProperties.SourceLineInstructionInfo SourceLnInfo = new GlobalProperties.SourceLineInstructionInfo();


                        if (CodeAddress == 0)
                        {
                            SourceLnInfo.SrcFileName = "unknown";
                            SourceLnInfo.SrcRow = 1;
                        }

                        // backtrace parses and updates the GlobalProperties about current source file
                        // so GetSourceLineFromPC is not required and thereby saves time
                        string[] Args = new string[] { "30" }; /// by default, allow a 30 lines of backtrace so that we can find the source file/line
                        string[] retLines;
                        // Up to 30 frames are requested; only the first returned line, the
                        // innermost frame, is used to find file and row.
                        ExecuteBacktraceCommand(Args, out retLines);
                        if (retLines != null && retLines.Length > 0)
                        {
                            // Worked example: "#0 main () at src/app.c:42" gives funcLoc
                            // "src/app.c:42". LastIndexOf picks the final colon, so a path such as
                            // "C:/x/app.c:42" keeps its drive colon and yields file "C:/x/app.c",
                            // row 42.
                            int inIndex = retLines[0].IndexOf(" at ");
                            string funcLoc = retLines[0].Substring(inIndex + 4);
                            inIndex = funcLoc.LastIndexOf(":");
                            SourceLnInfo.SrcFileName = funcLoc.Substring(0, inIndex);
                            // decimal.Parse then a cast accepts plain digits such as "42"; any
                            // text that does not parse leaves the row at 0 instead of throwing.
                            try { SourceLnInfo.SrcRow = (int)decimal.Parse(funcLoc.Substring(inIndex + 1)); }
                            catch { SourceLnInfo.SrcRow = 0; }
                        }
                        else
                        {
                            SourceLnInfo.SrcFileName = "unknown";
                            SourceLnInfo.SrcRow = 1;
                        }
                        // With an empty backtrace the location falls back to "unknown", row 1.
                        int SrcLine = SourceLnInfo.SrcRow;

                        string SrcFile = SourceLnInfo.SrcFileName;
                        // A name with no colon has no drive letter and is treated as relative, so
                        // SrcPath is prefixed. For example, SrcPath "C:\proj\" and "app.c" become
                        // "C:/proj/app.c" after the backslash replacement.
                        if (SrcFile.IndexOf(":") < 0)
                        {
                            SrcFile = m_XmlHandler.SrcPath + SrcFile;
                        }
                        SrcFile = SrcFile.Replace("\\", "/");
                        // CurrSrcFile receives the raw name from the backtrace, not the prefixed,
                        // slash-normalised SrcFile.
                        GlobalProperties.CurrSrcFile = SourceLnInfo.SrcFileName; // workaround for the SourceLine api

                        if (!GlobalProperties.GDB_MI_Mode)
                        {
                            GlobalProperties.PrintOutputWithoutAnnotation("    at " + SrcFile + ":" + SrcLine.ToString());

                            // Location record after the annotation marker: file:line:0:beg: then
                            // an address made of "0x00", the thread ID as two hex digits, "0", and
                            // the PC in hex. For example, thread 1 and PC 0x1A4 give "0x000101A4".
                            GlobalProperties.PrintOutputWithoutAnnotation(GlobalProperties.AnnotationString + SrcFile + ":" + SrcLine + ":0:beg:0x00" + ThreadID.ToString("X2") + "0" + CodeAddress.ToString("X"));
                        }

                    }
                    // prompt for user input
                    GlobalProperties.ShowDebuggerPrompt();
                    break;
                // breakpoint encountered.
                // check current source line and print if the line is valid
                case AppStatusEvent.errNVMBreakpoint:
                    {
                        // On a breakpoint stop the PC is mapped to a source line through the
                        // current thread's handler. The checks below decide whether to stop here
                        // or silently resume until a line start is reached.
                        int CodeAddress2 = m_dllInterface.InvokeGetAppPC();
                        GlobalProperties.SourceLineInstructionInfo SourceLnInfo2 = m_XmlHandler.GetSourceLineFromPC(CodeAddress2);

                        // A zero PC overrides the lookup with "unknown", row 1, so the no-row
                        // branches below are not taken for it.
                        if (CodeAddress2 == 0)
                        {
                            SourceLnInfo2.SrcFileName = "unknown";
                            SourceLnInfo2.SrcRow = 1;
                        }
                        // No row and no file means the PC lies in code without source mapping. The
                        // target is stepped over the enclosing function's range, or over 100 units
                        // from the PC when no function matches, and the method returns. The next
                        // breakpoint event re-enters this switch.
                        if (SourceLnInfo2.SrcRow == 0 && SourceLnInfo2.SrcFileName == null)
                        {
                            GlobalProperties.FunctionInfo[] FuncDetails = m_XmlHandler.GetFunctionDetails(CodeAddress2);
                            GlobalProperties.WriteToSoftwareLogFile("no source line at PC=" + CodeAddress2 + ", stepping out");
                            // try to step over the function
                            if (FuncDetails.Length > 0) m_dllInterface.InvokeRun(RunMode.NVM_STEPOVER, FuncDetails[0].CodeAddress, FuncDetails[0].CodeSize);
                            else m_dllInterface.InvokeRun(RunMode.NVM_STEPOVER, CodeAddress2, 100);
                            return;
                        }
                        else if (SourceLnInfo2.SrcRow == 0)
                        {
                            // The file is known but this address has no row. The target slides
                            // forward to the first mapped address within the function. For
                            // example, PC 0x100 with the next mapped address at 0x104 runs
                            // step-inside over 4 units.
                            int NextPC = StepTillValidAppPC(CodeAddress2);
                            if (NextPC > CodeAddress2)
                            {
                                GlobalProperties.WriteToSoftwareLogFile("no source line at PC=" + CodeAddress2 + ", sliding to " + NextPC);
                                m_dllInterface.InvokeRun(RunMode.NVM_STEPINSIDE, CodeAddress2, NextPC - CodeAddress2);
                            }
                            else
                            {
                                // NextPC is not greater only when the scan could not advance, i.e.
                                // the PC is already at or past the function end. Nothing is
                                // resumed and no prompt is shown.
                                GlobalProperties.WriteToSoftwareLogFile("no source line at PC=" + CodeAddress2 + ", can't slide to " + NextPC);
                            }
                            return;
                        }
                        else if (SourceLnInfo2.CodeAddress != CodeAddress2)
                        {
                            // The PC is inside a line rather than at its first address. Stepping
                            // inside over that line's own range moves execution so the next stop
                            // lands on a line boundary.
                            GlobalProperties.WriteToSoftwareLogFile("middle of line at PC=" + CodeAddress2 + ", sliding to next line");
                            m_dllInterface.InvokeRun(RunMode.NVM_STEPINSIDE, SourceLnInfo2.CodeAddress, SourceLnInfo2.CodeSize);
                            return;
                        }

                        // From here the PC is exactly at a line start, so the debugger really
                        // stops and reports the location.
                        int SrcLine2 = SourceLnInfo2.SrcRow;
                        string SrcFile2 = SourceLnInfo2.SrcFileName;
                        if (SrcFile2.IndexOf(":") < 0)
                        {
                            SrcFile2 = m_XmlHandler.SrcPath + SrcFile2;
                        }
                        SrcFile2 = SrcFile2.Replace("\\", "/");
                        GlobalProperties.CurrSrcFile = SourceLnInfo2.SrcFileName; // workaround for the SourceLine api
                        if (!GlobalProperties.GDB_MI_Mode)
                        {
                            // Annotation levels 2 and 3 emit gdb-style annotation records (source,
                            // frame-end, stopped). Other levels print a plain "at" line plus a
                            // marker-prefixed location. Unlike the error path, this address has no
                            // thread ID in it.
                            if (GlobalProperties.AnnotationLevel == 2 || GlobalProperties.AnnotationLevel == 3)
                            {
                                GlobalProperties.PrintOutput("source " + SrcFile2 + ":" + SrcLine2 + ":0:beg:0x00" + CodeAddress2.ToString("X"));
                                GlobalProperties.PrintOutput("frame-end");
                                GlobalProperties.PrintOutput("stopped");    // this seems to be required to keep emacs shell synced with gdb.
                            }
                            else
                            {
                                GlobalProperties.PrintOutputWithoutAnnotation("    at " + SrcFile2 + ":" + SrcLine2.ToString());
                                GlobalProperties.PrintOutputWithoutAnnotation(GlobalProperties.AnnotationString + SrcFile2 + ":" + SrcLine2 + ":0:beg:0x00" + CodeAddress2.ToString("X"));
                            }
                        }

                        // whenever source code line is hit, print the value of display variables
                        PrintAllDisplayVariables();

                        // prompt for user input
                        GlobalProperties.ShowDebuggerPrompt();
                    }
                    break;
                // An Init event arriving while a program is running is reported as an error,
                // outside MI mode, and the user is prompted.
                case AppStatusEvent.errNVMInit:
                    // prompt for user input
                    if (!GlobalProperties.GDB_MI_Mode) GlobalProperties.PrintOutput("Error in application event received from C Dll");
                    GlobalProperties.ShowDebuggerPrompt();
                    break;
            }



            // Only events that reach this point update CurrAppStatus. In MI mode the event is also
            // forwarded through the static nvmDebugger instance.
            CurrAppStatus = appEvent;
            if (GlobalProperties.GDB_MI_Mode) nvmDebugger.AppStatusChanged(appEvent);
        }



        /// <summary>
        /// Compares the thread the DLL reports as current with the thread that raised the event. A
        /// new handler is added only when they differ, the new thread has none, and the event's
        /// thread has one.
        /// </summary>
        private void CheckAndCreateXmlHandler(int TaskID)
        {
            int newCid = m_dllInterface.InvokeGetThreadID();
            if (TaskID == newCid)
                return;

            // if corresponding xmlhandler exist then do nothing
            XmlHandler xHandler = GetXmlHandlerForThread(newCid);
            if (xHandler != null)
                return;

            // if a sub task is launch from its parent task, create sub xml of the new thread from its parent task 
            // since a core (excluding base core) is launched only in parent task, we use the xml
            xHandler = GetXmlHandlerForThread(TaskID);
            if (xHandler != null)
            {
                XmlHandlerSubThread xhst = new XmlHandlerSubThread();
                xhst.BaseXmlHandler = xHandler;
                xhst.TaskID = newCid;

                XmlHandler[] xHandlers = new XmlHandler[m_XmlHandlers.Length + 1];
                Array.Copy(m_XmlHandlers, xHandlers, m_XmlHandlers.Length);
                xHandlers[m_XmlHandlers.Length] = xhst;
                m_XmlHandlers = xHandlers;
                return;
            }
        }

        /// <summary>
        /// For each watch-list entry a fresh VariableInfo is given only its name and address,
        /// formatted as signed decimal, and printed. An empty list prints nothing.
        /// </summary>
        private void PrintAllDisplayVariables()
        {
            string[] RetLines;

            for (int i = 0; i < WatchList.Length; i++)
            {
                GlobalProperties.VariableInfo varInfo = new GlobalProperties.VariableInfo();
                varInfo.Name = WatchList[i].Name;
                varInfo.Address = WatchList[i].Address;

                // For now display all the variables in decimal format
                DisplayVarValue(varInfo, PrintValueDisplayMode.SignedDecimal, out RetLines);
                GlobalProperties.PrintOutputWithoutAnnotation(RetLines);

            }
        }

        /// <summary>
        /// Convenience overload that starts the scan from the PC the DLL currently reports.
        /// </summary>
        private int StepTillValidAppPC()
        {
            return StepTillValidAppPC(m_dllInterface.InvokeGetAppPC());
        }
        private int StepTillValidAppPC(int currAppPC)
        {
            // FunctionInfos[0] bounds the scan, so the PC must fall inside at least one known
            // function.
            GlobalProperties.FunctionInfo[] FunctionInfos = m_XmlHandler.GetFunctionDetails(currAppPC);
            GlobalProperties.SourceLineInstructionInfo SourceLnInfo = new GlobalProperties.SourceLineInstructionInfo();
            // The scan advances one address at a time until a nonzero row is found or the function
            // end (start plus size) is reached. Example: a function at 0x100 of size 0x20 with no
            // mapped rows from 0x104 onwards returns 0x120; if 0x108 has a row, it returns 0x108.
            while (SourceLnInfo.SrcRow == 0 && currAppPC < FunctionInfos[0].CodeAddress + FunctionInfos[0].CodeSize)
            {
                currAppPC += 1;
                SourceLnInfo = m_XmlHandler.GetSourceLineFromPC(currAppPC);
            }
            return currAppPC;
        }

        // This method is implemented since calling GetVariableValue returns a 4byte value since delegate does not support return type
        private int GetVariableValueFromByteArray(string typeName, Byte[] retBuff)
        {
            // Bytes are combined big-endian: each step shifts the value left by 8 and ORs in the
            // next byte, so the first byte is the most significant. For example, {0x12, 0x34}
            // gives 0x1234.
            int variableValue = 0;
            int index = 0;
            switch (typeName)
            {
                case "signed_long":
                    {
                        variableValue = 0;
                        for (index = 0; index < retBuff.Length; index++)
                        {
                            // Within an int only the last four bytes survive the shifts. For
                            // example, {0xFF, 0xFF, 0xFF, 0xFE} gives -2 through two's-complement
                            // wrap.
                            variableValue = (variableValue << 8) | retBuff[index];
                        }
                        break;
                    }
                case "signed_short":
                    {
                        short tempValue = 0;
                        for (index = 0; index < retBuff.Length; index++)
                        {
                            // Each cast keeps the low 16 bits, so {0xFF, 0xFE} becomes short -2,
                            // which is sign-extended to int -2.
                            tempValue = (short)((tempValue << 8) | retBuff[index]);
                        }
                        variableValue = tempValue;
                        break;
                    }
                case "unsigned_short":
                    {
                        ushort tempValue = 0;
                        for (index = 0; index < retBuff.Length; index++)
                        {
                            tempValue = (ushort)((tempValue << 8) | retBuff[index]);
                        }
                        // Going through ushort and UInt32 keeps the value non-negative: {0xFF,
                        // 0xFE} gives 65534.
                        UInt32 tempValueUnsigned = Convert.ToUInt32(tempValue);
                        variableValue = (int)tempValueUnsigned;
                        break;
                    }
                case "signed_char":
                    {
                        sbyte tempValue = 0;
                        for (index = 0; index < retBuff.Length; index++)
                        {
                            // The sbyte cast keeps only the low 8 bits, so the last byte alone
                            // decides the result; {0xFF} gives -1.
                            tempValue = (sbyte)((tempValue << 8) | retBuff[index]);
                        }
                        variableValue = tempValue;
                        break;
                    }
                case "unsigned_char":
                    {
                        byte tempValue = 0;
                        for (index = 0; index < retBuff.Length; index++)
                        {
                            tempValue = (byte)((tempValue << 8) | retBuff[index]);
                        }
                        // The same last-byte rule applies without sign extension: {0xFF} gives
                        // 255.
                        UInt32 tempValueUnsigned = Convert.ToUInt32(tempValue);
                        variableValue = (int)tempValueUnsigned;
                        break;
                    }
                default:
                    {
                        // Any other type name uses the same four-byte big-endian combination as
                        // signed_long.
                        variableValue = 0;
                        for (index = 0; index < retBuff.Length; index++)
                        {
                            variableValue = (variableValue << 8) | retBuff[index];
                        }
                        break;
                    }
            }
            return variableValue;
        }

        // This should be the first thing to be printed upon issuing a display command
        private void FormatStartingOutputForDisplayCommand(string varToBeDisplayed)
        {
            // Emits the gdb display annotation sequence: begin, number, format, the expression
            // text, then " =", leaving the value to be printed by the caller. The display number
            // is always "1".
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

        #endregion

        #region Initialization Methods

        /// <summary>
        /// Initialize the Debugger to default values
        /// </summary>
        public void InitDebugger()
        {
            int iAnnotation;

            // Resets session state before command-line parsing, which may override several of
            // these defaults.
            GlobalProperties.WorkingDirectory = Environment.CurrentDirectory;
            GlobalProperties.FileLoaded = false;
            GlobalProperties.LineCount = 10;

            iAnnotation = 26;
            // Two characters of code 26 (0x1A), the prefix that gdb-style annotation consumers
            // recognise.
            GlobalProperties.AnnotationString = ((char)(iAnnotation)).ToString() + ((char)(iAnnotation)).ToString();
            GlobalProperties.AnnotationLevel = 0;
            GlobalProperties.LoggingMode = false;
            GlobalProperties.GDB_MI_Mode = false;
            GlobalProperties.DebuggerPrompt = "(gdb) ";
            GlobalProperties.NoUserInterface = false;
            GlobalProperties.UseLikeOperator = true;
            GlobalProperties.CALTATRARemoteDebugging = 0;
            GlobalProperties.RunToAddr = 0;
            GlobalProperties.RunToSize = 0;
            GlobalProperties.SessionID = 1;
            // Logs from a previous session are removed at startup, so each run starts with fresh
            // log files.
            if (File.Exists(NVMDebugDLLLog)) File.Delete(NVMDebugDLLLog);
            if (File.Exists(NVMDebuggerLog)) File.Delete(NVMDebuggerLog);
            if (File.Exists("nvmdebugger2.log")) File.Delete("nvmdebugger2.log");

            // create XmlHandler instance
            m_XmlHandler = new XmlHandler();

            // Add the commands to CommandProcessor
            m_CommandProcessor.AddCommand("run", ParseCommandWithNoArguments, ExecuteRunCommand);
            // Each command name maps to a parser and an executor; aliases share executors. "nexti"
            // and "stepi" reuse the next/step executors, "p" and "print" reuse the output
            // executor, and "until" reuses the breakpoint parser.
            m_CommandProcessor.AddCommand("r", ParseCommandWithNoArguments, ExecuteRunCommand);
            m_CommandProcessor.AddCommand("n", ParseCommandWithNoArguments, ExecuteNextCommand);
            m_CommandProcessor.AddCommand("next", ParseGenericCommand, ExecuteNextCommand);
            m_CommandProcessor.AddCommand("q", ParseCommandWithNoArguments, ExecuteQuitCommand);
            m_CommandProcessor.AddCommand("quit", ParseCommandWithNoArguments, ExecuteQuitCommand);
            m_CommandProcessor.AddCommand("s", ParseCommandWithNoArguments, ExecuteStepCommand);
            m_CommandProcessor.AddCommand("step", ParseGenericCommand, ExecuteStepCommand);
            m_CommandProcessor.AddCommand("nexti", ParseGenericCommand, ExecuteNextCommand);
            m_CommandProcessor.AddCommand("stepi", ParseGenericCommand, ExecuteStepCommand);
            m_CommandProcessor.AddCommand("finish", ParseCommandWithNoArguments, ExecuteFinishCommand);
            m_CommandProcessor.AddCommand("c", ParseCommandWithNoArguments, ExecuteContinueCommand);
            m_CommandProcessor.AddCommand("continue", ParseCommandWithNoArguments, ExecuteContinueCommand);
            m_CommandProcessor.AddCommand("cont", ParseCommandWithNoArguments, ExecuteContinueCommand);
            m_CommandProcessor.AddCommand("bt", ParseBtCommand, ExecuteBacktraceCommand);
            m_CommandProcessor.AddCommand("backtrace", ParseBtCommand, ExecuteBacktraceCommand);
            m_CommandProcessor.AddCommand("pwd", ParseCommandWithNoArguments, ExecutePwdCommand);
            m_CommandProcessor.AddCommand("cd", ParseCdCommand, ExecuteCdCommand);
            m_CommandProcessor.AddCommand("file", ParseFileCommand, ExecuteFileCommand);
            m_CommandProcessor.AddCommand("l", ParseListCommand, ExecuteListCommand);
            m_CommandProcessor.AddCommand("list", ParseListCommand, ExecuteListCommand);

            m_CommandProcessor.AddCommand("help", ParseHelpCommand, ExecuteHelpCommand);
            m_CommandProcessor.AddCommand("whatis", ParseOutputCommand, ExecuteWhatisCommand);
            m_CommandProcessor.AddCommand("watch", ParseWatchCommand, ExecuteWatchCommand);
            m_CommandProcessor.AddCommand("output", ParseOutputCommand, ExecuteOutputCommand);
            m_CommandProcessor.AddCommand("display", ParseDisplayCommand, ExecuteDisplayCommand);
            m_CommandProcessor.AddCommand("undisplay", ParseUndisplayCommand, ExecuteUndisplayCommand);
            m_CommandProcessor.AddCommand("clear", ParseClearCommand, ExecuteClearCommand);
            m_CommandProcessor.AddCommand("delete", ParseDeleteCommand, ExecuteDeleteCommand);
            m_CommandProcessor.AddCommand("enable", ParseEnableCommand, ExecuteEnableCommand);
            m_CommandProcessor.AddCommand("disable", ParseDisableCommand, ExecuteDisableCommand);
            m_CommandProcessor.AddCommand("breakpoint", ParseBreakpointCommand, ExecuteBreakpointCommand);
            m_CommandProcessor.AddCommand("tbreak", ParseBreakpointCommand, ExecuteTBreakCommand);
            m_CommandProcessor.AddCommand("break", ParseBreakpointCommand, ExecuteBreakpointCommand);
            m_CommandProcessor.AddCommand("info", ParseInfoCommand, ExecuteInfoCommand);
            m_CommandProcessor.AddCommand("set", ParseSetCommand, ExecuteSetCommand);
            m_CommandProcessor.AddCommand("p", ParsePrintCommand, ExecuteOutputCommand);
            m_CommandProcessor.AddCommand("print", ParsePrintCommand, ExecuteOutputCommand);
            m_CommandProcessor.AddCommand("x", ParseXCommand, ExecuteXCommand);
            m_CommandProcessor.AddCommand("until", ParseBreakpointCommand, ExecuteUntilCommand);
            m_CommandProcessor.AddCommand("show", ParseGenericCommand, ExecuteShowCommand);


            // Breakpoint and display tables are set up here, so commands registered above can use
            // them as soon as input is processed.
            InitBreakpointInfo();
            InitVarDisplayInfo();

            // Initialize current app status
            CurrAppStatus = AppStatusEvent.errNVMInit;
        }



        /// <summary>
        /// Initialize the C DLL intereface
        /// </summary>
        public void InitDebuggerInterface()
        {
            try
            {
                // The remote interface is chosen when the remote flag is nonzero.
                // ProcessCommandLineArguments sets that flag from the arguments and the session's
                // ini file, so that method must run before this one.
                if (GlobalProperties.CALTATRARemoteDebugging != 0)
                    m_dllInterface = new RemoteDebuggerInterface(GlobalProperties.SessionID, new AllaNexInterface.DllLogWriteHandler(DllLogWrite));
                else
                    m_dllInterface = new AllaNexInterface(GlobalProperties.SessionID, new AllaNexInterface.DllLogWriteHandler(DllLogWrite), GlobalProperties.PassiveModeApp);

                FileInfo nvmDebuggerInfo = new FileInfo(NVMDebuggerLog);

                // The DLL log is written beside the debugger log, with detail level 80.
                m_dllInterface.InvokeSetLog(Path.Combine(nvmDebuggerInfo.DirectoryName, NVMDebugDLLLog), 80);
                m_dllInterface.InvokeReset();

                // The subscription routes every DLL status change into WaitForStatusChange, and it
                // is set only after the reset.
                m_dllInterface.statusChangedHandler += new AllaNexInterface.DllEventHandler(WaitForStatusChange);
            }
            catch (DllNotFoundException)
            {
                // Main's catch prints this message and shuts down.
                throw new ApplicationException("Dll NVMDebugDLL.dll not found. Closing the application.");
            }
        }

        public static void DllLogWrite(string cMsg, int iDetails)
        {
            // Messages with detail 30 or less also go to the application log; every message,
            // whatever its detail, goes to the software log with a "DLL: " prefix.
            if (iDetails <= 30) // only the less detailed messages go to the application log, to keep it small
            {
                TSimulateUI.WriteAppLog(cMsg);
            }
            GlobalProperties.WriteToSoftwareLogFile("DLL: " + cMsg);
        }
        #endregion

        #region Cleanup methods
        /// <summary>
        /// Process the command line arguments
        /// </summary>
        public void ProcessCommandLineArguments(string[] commandLineArguments)
        {
            bool bFileNameFound = false;
            int sessionArgNext = 0;
            try
            {
                GlobalProperties.WriteToSoftwareLogFile(AppVersion);
                GlobalProperties.WriteToSoftwareLogFile("Command line arguments are : " + String.Join(" ", commandLineArguments));
                if (commandLineArguments.Length > 0)
                {
                    // The last argument may carry options glued on after " -". For example,
                    // "prog.pk -annotate=3" is cut to "prog.pk" and "-annotate=3" is merged in as
                    // a separate argument. Requiring a non-space after the dash, and idx > 0,
                    // avoids splitting on a lone " - " or a leading dash.
                    string lastarg = commandLineArguments[commandLineArguments.Length - 1];
                    int idx = lastarg.IndexOf(" -");
                    if (idx > 0 && lastarg.Length > idx + 2 && lastarg[idx + 2] != ' ')
                    {
                        string[] partiallast = lastarg.Substring(idx + 1).Split(' ');
                        //merge back
                        commandLineArguments[commandLineArguments.Length - 1] = lastarg.Substring(0, idx);
                        commandLineArguments = LandeTec.Utils.ArrayMerge(commandLineArguments, partiallast);
                    }
                }
                foreach (string s in commandLineArguments)
                {
                    // An argument is split on '=' and surrounding quotes are stripped from each
                    // part. For example, "-cd=\"C:\work\"" becomes ["-cd", "C:\work"].
                    string[] strArray = s.Split(new Char[] { '=' });
                    for (int iquote = 0; iquote < strArray.Length; iquote++)
                        if (strArray[iquote].StartsWith("\"") && strArray[iquote].EndsWith("\""))
                            strArray[iquote] = strArray[iquote].Substring(1, strArray[iquote].Length - 2);

                    if (strArray.Length > 0)
                    {
                        // Dropping one leading dash lets "--fullname" and "-fullname" match the
                        // same branch.
                        if (strArray[0].StartsWith("--")) strArray[0] = strArray[0].Substring(1); /// This change because -- is not getting checked
                        if (strArray[0] == "-debug_debugger")
                        {
                            GlobalProperties.LoggingMode = true;
                        }
                        else if (strArray[0] == "-h" || strArray[0] == "-help")
                        {
                            string[] RetLines;
                            ExecuteHelpCommand(null, out RetLines);
                        }
                        else if (strArray[0] == "-annotate" && strArray.Length >= 2)
                        {
                            try
                            {
                                // A non-numeric level throws InvalidArgumentsException, caught at
                                // the end of this method. Because that catch sits outside the
                                // loop, the remaining arguments are not processed.
                                GlobalProperties.AnnotationLevel = Convert.ToInt32(strArray[1]);
                            }
                            catch
                            {
                                throw new InvalidArgumentsException("Invalid argument " + strArray[1] + " in command line arguments.");
                            }
                        }
                        else if (strArray[0] == "-fullname")
                        {
                            GlobalProperties.AnnotationLevel = 1;
                        }
                        else if (strArray[0] == "-args" || strArray[0] == "-load")
                        {
                        }
                        else if (strArray[0] == "-start") // launch with no debugger
                        {
                            GlobalProperties.NoDebugger = true;
                        }
                        else if (strArray[0] == "-startedbysim") // This means the UI wont be launched, if this is passed by simulator, most probably it means its open already
                        {
                            GlobalProperties.NoUserInterface = true;
                        }
                        else if (strArray[0] == "-session") // new argument to find the session ID
                        {
                            // This only sets a flag; the next argument that does not start with a
                            // dash is parsed as the session ID. A non-numeric ID throws
                            // FormatException, which this method's catch does not handle.
                            sessionArgNext = 1;
                        }
                        else if (strArray[0] == "-mcxremotedbg") // For remote debugging
                        {
                            GlobalProperties.CALTATRARemoteDebugging = 1;
                            GlobalProperties.NoUserInterface = true;
                        }
                        else if (strArray[0] == "-exefile" && strArray.Length >= 2)
                        {
                            GlobalProperties.FileName = strArray[1];
                            bFileNameFound = true;
                        }
                        else if (strArray[0] == "-cd" && strArray.Length >= 2)
                        {
                            // After changing directory, the software log is restarted there with
                            // the version and argument lines written again.
                            Directory.SetCurrentDirectory(strArray[1]);
                            if (File.Exists(NVMDebuggerLog)) File.Delete(NVMDebuggerLog);
                            GlobalProperties.WriteToSoftwareLogFile(""); // To go to the next line
                            GlobalProperties.WriteToSoftwareLogFile(AppVersion);
                            GlobalProperties.WriteToSoftwareLogFile("Command line arguments are : " + String.Join(" ", commandLineArguments));
                        }
                        else if (strArray[0] == "-i" && strArray.Length >= 2 && strArray[1] == "mi2")
                        {
                            GlobalProperties.GDB_MI_Mode = true;
                        }
                        else if (strArray[0] == "-i" || strArray[0] == "mi2")
                        {
                            // A lone "-i" or a lone "mi2" also turns on MI mode, so "-i mi2"
                            // passed as two separate arguments still works.
                            GlobalProperties.GDB_MI_Mode = true;
                        }
                        else if (strArray[0] == "-force_restart")
                        {
                        }
                        else if (strArray[0] == "-quit" || strArray[0] == "-stop")
                        {
                            GlobalProperties.QuitRunning = true;
                        }
                        else if (strArray[0] == "-reload")
                        {
                        }
                        else if (strArray[0] == "-passive")
                        {
                            GlobalProperties.PassiveModeApp = true;
                            GlobalProperties.PassiveModeIN = true;
                        }
                        else if (strArray[0] == "-iopassive")
                        {
                            GlobalProperties.PassiveModeIN = true;
                        }
                        else if (strArray[0].StartsWith("-"))
                        {
                            // Unknown option
                        }
                        else if (sessionArgNext == 1)
                        {
                            // Consumes the value announced by "-session" and clears the flag.
                            GlobalProperties.SessionID = int.Parse(strArray[0]);
                            sessionArgNext = 0;
                        }
                        else if (!bFileNameFound)
                        {
                            // The first bare argument is taken as the program file unless
                            // -exefile, or an earlier bare argument, already set it.
                            GlobalProperties.FileName = strArray[0];
                            bFileNameFound = true;
                        }
                    }
                }
                // The MI prompt ends with a newline instead of a trailing space.
                if (GlobalProperties.GDB_MI_Mode) GlobalProperties.DebuggerPrompt = "(gdb)\n";
            }
            catch (InvalidArgumentsException ex)
            {
                GlobalProperties.PrintError("Invalid command line option");
                GlobalProperties.PrintError(ex.Message);
            }
            // PKDirectory defaults to the current directory and is replaced by the program file's
            // directory when a file name was given.
            GlobalProperties.PKDirectory = Directory.GetCurrentDirectory();
            if (!string.IsNullOrEmpty(GlobalProperties.FileName))
            {
                FileInfo fi = new FileInfo(Path.GetFullPath(GlobalProperties.FileName));
                GlobalProperties.PKDirectory = fi.DirectoryName;
            }
            ini = new LandeTec.TIniFile();
            // The ini file is named after the session; session 2 opens "Simulation_2.dat". Its
            // RemoteDebugging entry overrides the command line and falls back to the current value
            // when the entry is absent.
            ini.OpenFile("Simulation_" + GlobalProperties.SessionID + ".dat");
            GlobalProperties.CALTATRARemoteDebugging = ini.GetINIInt("Simulator", "RemoteDebugging", GlobalProperties.CALTATRARemoteDebugging);
        }

        /// <summary>
        /// close the application
        /// </summary>
        private void CloseApplication()
        {
            // Without an interface, for example when the program exits before
            // InitDebuggerInterface, only the quit flag is set.
            if (m_dllInterface != null)
                m_dllInterface.InvokeDone(); // so that Stack is closed, ie, Stack.Pop
            GlobalProperties.QuitApp = true;
        }

        #endregion
        #region Main


        /// <summary>
        /// Entry point for the debugger
        /// </summary>
        /// <param name="args"></param>
        private static void Main(string[] args)
        {
            // The order matters: culture, instance and version are set first, then InitDebugger,
            // argument parsing, the quit and local-debugger exits, the DLL interface, the UI, file
            // load, optional auto-run, and finally the blocking command loop.
            try
            {
                // Check to see if we need to hide the window for starting simulator without debugger
                if (args.Length > 0 && args[0].ToLower() == "-start")
                    GlobalProperties.NoDebugger = true;
                if (GlobalProperties.NoDebugger)
                    TWinformStarter.HideConsoleWindow();

                // For now this is ok
                System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US", false);
                System.Threading.Thread.CurrentThread.CurrentUICulture = System.Threading.Thread.CurrentThread.CurrentCulture;

                nvmDebugger = new NVMDebugger();
                // The BIOS version is divided by 100 and shown with two decimals; 123 becomes
                // "mcxdbg v1.23".
                AppVersion = "mcxdbg v" + (AllaNexInterface.GetBiosVer() / 100.0).ToString("##0.00");
                nvmDebugger.InitDebugger();

                nvmDebugger.ProcessCommandLineArguments(args);
                // -quit and -stop only write Active=-1 to the session ini and exit, before any DLL
                // interface is created.
                if (GlobalProperties.QuitRunning)
                {
                    nvmDebugger.ini.SetINIInt("Run", "Active", -1); // active=-1, reset status
                    return;
                }
                // When the ini points to a different copy of this executable, that copy is started
                // with the same arguments and this process ends.
                if (CheckForLocalDebugger(args))
                    return;
                nvmDebugger.InitDebuggerInterface();

                GlobalProperties.QuitApp = false;
                // print app title
                Console.WriteLine(AppVersion);
                if (GlobalProperties.CALTATRARemoteDebugging != 0)
                {
                    Console.WriteLine("Remote debugging mode");
                    GlobalProperties.WriteToSoftwareLogFile("Remote debugging mode");
                }
                // Create the simulator UI
                if (!GlobalProperties.NoUserInterface)
                {
                    // Simulator is launched from emacs itself.
                    // This will allow only one instance to be running at a time, which is not a problem for now
                    SimulatorUI = new TSimulateUI();
                    // Closing the simulator form ends the whole process through UIProcess_Exited.
                    SimulatorUI.FormClosed += new FormClosedEventHandler(SimulatorUI_FormClosed);
                    TWinformStarter.StartForm(SimulatorUI);
                    // The short pause gives the form thread time to start before the file is
                    // loaded.
                    Thread.Sleep(100);
                }

                // if file name is given in command line then load that file
                if (GlobalProperties.FileName != null)
                {
                    object[] funcArgs = { GlobalProperties.FileName };
                    string[] RetLines;
                    // The file is loaded through the same path as the interactive "file" command,
                    // and its output is printed.
                    nvmDebugger.ExecuteFileCommand(funcArgs, out RetLines);
                    GlobalProperties.PrintOutput(RetLines);

                    // if fileName is not correct for some reason then Quit the App
                    if (!GlobalProperties.FileLoaded && GlobalProperties.NoDebugger)
                        GlobalProperties.QuitApp = true;
                }

                // run
                if (GlobalProperties.NoDebugger && GlobalProperties.FileLoaded && !GlobalProperties.PassiveModeApp)
                {
                    nvmDebugger.m_dllInterface.InvokeReset();
                    GlobalProperties.IsProgramRunning = true;
                    nvmDebugger.m_dllInterface.InvokeRun(RunMode.NVM_RUN, 0, 0);
                }

                // ProcessInputCommands blocks until quit, and the web server runs for exactly that
                // span.
                StartWebServer();
                nvmDebugger.ProcessInputCommands();
                StopWebServer();
                nvmDebugger.CloseApplication();
            }
            catch (Exception e)
            {
                // Any exception is printed with its stack trace, then shutdown steps are attempted
                // with their own exceptions swallowed, so cleanup still reaches the code below.
                GlobalProperties.PrintOutput(e.Message);
                GlobalProperties.PrintOutput(e.StackTrace);
                try
                {
                    StopWebServer();
                }
                catch { }
                try
                {
                    nvmDebugger.CloseApplication();
                }
                catch { }
            }

            // Stop the windows form
            TWinformStarter.Quit();
            // Runs on both the normal and the exception path, after the form thread is stopped.
            if (nvmDebugger.m_dllInterface != null) nvmDebugger.m_dllInterface.InvokeDone();
            // Delete temporary files
            try
            {
                // The debugger log is kept only when -debug_debugger turned on LoggingMode.
                if (!GlobalProperties.LoggingMode)
                {
                    File.Delete(NVMDebuggerLog);
                }
            }
            catch (Exception)
            {
            }
        }
        #endregion
        #region helper methods
        private static bool CheckForLocalDebugger(string[] args)
        {
            // An empty or missing UseLocalDbg entry means this executable handles the session
            // itself.
            string localDbg = nvmDebugger.ini.GetINIString("Simulator", "UseLocalDbg");
            if (string.IsNullOrEmpty(localDbg))
                return false;
            FileInfo fi = new FileInfo(nvmDebugger.ini.path);
            // The entry is resolved against the ini file's directory and this executable's file
            // name is appended. For example, an ini in "C:\sim" with UseLocalDbg "dbg" gives
            // "C:\sim\dbg\<exe name>".
            localDbg = Path.Combine(fi.DirectoryName, localDbg);
            localDbg = Path.GetFullPath(localDbg);
            string thisExe = System.Reflection.Assembly.GetExecutingAssembly().Location;
            thisExe = Path.GetFullPath(thisExe);
            fi = new FileInfo(thisExe);
            localDbg = Path.Combine(localDbg, fi.Name);
            // When the path is this executable itself, there is no redirect, which keeps the
            // process from relaunching itself.
            if (localDbg != thisExe)
            {
                if (File.Exists(localDbg))
                {
                    Console.WriteLine("Using local debugger: " + localDbg);
                    RunLocalDebugger.RunLocal(localDbg, args);
                    // Returns true only when the other copy was launched; a missing file is
                    // reported and this instance continues.
                    return true;
                }
                else
                    Console.WriteLine("Local debugger not found: " + localDbg);
            }
            return false;
        }
        #endregion
        #region events
        private void UIProcess_Exited(object sender, EventArgs e)
        {
            GlobalProperties.WriteToSoftwareLogFile("UI have been closed");
            CloseApplication();
            // Environment.Exit ends the process at once, so Main's later cleanup (stopping the
            // form thread, deleting the log) does not run on this path.
            Environment.Exit(0);
        }
        private static void SimulatorUI_FormClosed(object sender, FormClosedEventArgs e)
        {
            nvmDebugger.UIProcess_Exited(null, null);
        }
        #endregion
        #region public
        public void RebootApp(int RebootE2P)
        {
            // After the reboot, a program that was running is resumed: with NVM_RUN in no-debugger
            // mode, otherwise with NVM_RUNB.
            m_dllInterface.InvokeRebootApp(RebootE2P);
            if (GlobalProperties.IsProgramRunning)
            {
                if (GlobalProperties.NoDebugger) m_dllInterface.InvokeRun(RunMode.NVM_RUN, 0, 0);
                else m_dllInterface.InvokeRun(RunMode.NVM_RUNB, 0, 0);
            }
        }
        #endregion
    }
}
