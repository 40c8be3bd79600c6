/*
 * Implements the debugger's console commands for displays, breakpoints, run-to targets, info,
 * show, set and raw memory examination, plus parsers that split a typed command line into an
 * object array of arguments and check its count, returning null when there are none. The Execute
 * methods take arrays of the shapes these parsers build, such as a boxed int for clear and delete;
 * most treat null as "apply to all" by passing -1 onward. They work through the symbol handlers
 * m_XmlHandler and m_XmlHandlers, the breakpoint table m_breakpointInfo, the target interface
 * m_dllInterface and shared GlobalProperties state. Most first require
 * GlobalProperties.FileLoaded. They report input errors by throwing the namespace's exception
 * types and return the command name, with printable lines in the out array.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using LandeTec;
using System.Data;

namespace NVMDebugger
{
    partial class NVMDebugger
    {
        /// <summary>
        /// Needs a loaded symbol table and at least one argument. Only the first element, the
        /// variable name, is used, so an index parsed from a bracketed form such as display arr[3]
        /// is not used here. The name goes into a new VariableInfo, which is registered and then
        /// printed once right away in signed decimal.
        /// </summary>
        private string ExecuteDisplayCommand(object[] displayCommandParameters, out string[] displayCommandOutput)
        {
            string name = "display";
            
            if (!GlobalProperties.FileLoaded)
            {
                throw new ApplicationException("No symbol table is loaded. Use the file command.");
            }

            if (displayCommandParameters == null)
                throw new InsufficientArgumentsException("display command requires an argument.");

            string variableName = displayCommandParameters[0] as string;
            GlobalProperties.VariableInfo variableDetails = new GlobalProperties.VariableInfo();
            variableDetails.Name = variableName;

            // Passed by ref so that any fields AddDisplayVariable fills in reach DisplayVarValue
            // on the next line.
            AddDisplayVariable(ref variableDetails);
            DisplayVarValue(variableDetails, PrintValueDisplayMode.SignedDecimal, out displayCommandOutput);

            return name;
        }

        /// <summary>
        /// With no argument, the display number -1 is passed on to DeleteDisplayVariable; otherwise
        /// exactly one argument is allowed. Convert.ToInt32 accepts the argument as a string, which
        /// is how ParseUndisplayCommand stores it: "3" becomes 3.
        /// </summary>
        private string ExecuteUndisplayCommand(object[] undisplayCommandParameters, out string[] undisplayCommandOutput)
        {
            string name = "undisplay";

            if (!GlobalProperties.FileLoaded)
            {
                throw new ApplicationException("No symbol table is loaded. Use the file command.");
            }

            int displayNo;
            //Currently single parameter commands are supported
            if (undisplayCommandParameters == null)
                displayNo = -1;
            else
            {
                if (undisplayCommandParameters.Length > 1)
                    throw new TooManyParametersException("display command requires only one argument.");

                displayNo = Convert.ToInt32(undisplayCommandParameters[0]);
            }

            DeleteDisplayVariable(displayNo);
            undisplayCommandOutput = null;

            return name;
        }
        
        /// <summary>
        /// No argument clears every breakpoint by sending index -1 to PerformBreakpointOperation.
        /// One argument is a source line number unboxed with (int), so it must be a boxed int like
        /// the one ParseClearCommand produces. The line is looked up in m_breakpointInfo, and the
        /// Index column of the first matching row names the breakpoint to clear.
        /// </summary>
        private string ExecuteClearCommand(object[] clearCommandParameters, out string[] clearCommandOutput)
        {
            string name = "clear";

            if (!GlobalProperties.FileLoaded)
            {
                throw new ApplicationException("No symbol table is loaded. Use the file command.");
            }
            
            int lineNo;
            DataRow[] breakpointInfo;

            if (clearCommandParameters == null)
            {
                clearCommandOutput = new string[] { "All breakpoints are to be cleared." };
                PerformBreakpointOperation(-1, BreakpointOperation.ClearBreakpoint);
            }
            else
            {
                if (clearCommandParameters.Length > 1)
                    throw new TooManyParametersException("Clear can take at most one arguments.");

                lineNo = (int)clearCommandParameters[0];
                clearCommandOutput = new string[] { "Breakpoint at line no. " + lineNo + " is to be cleared." };

                //Currently supports clearing breakpoints only matching line no.
                breakpointInfo = m_breakpointInfo.Select("LineNo = " + lineNo.ToString());
                // The filter uses only the LineNo column, so when breakpoints in different files
                // share a line number, only the first returned row is cleared.
                if (breakpointInfo.Length == 0)
                    throw new InvalidArgumentsException("No breakpoint found at line " + lineNo.ToString());

                PerformBreakpointOperation((int)breakpointInfo[0]["Index"], BreakpointOperation.ClearBreakpoint);
            }

            return name;
        }

        /// <summary>
        /// No argument deletes all breakpoints through index -1. Otherwise the single argument,
        /// unboxed from int, is used directly as the breakpoint number, with no range check here,
        /// unlike enable and disable.
        /// </summary>
        private string ExecuteDeleteCommand(object[] deleteCommandParameters, out string[] deleteCommandOutput)
        {
            string name = "delete";

            if (!GlobalProperties.FileLoaded)
            {
                throw new ApplicationException("No symbol table is loaded. Use the file command.");
            }

            int breakpointNo;

            if (deleteCommandParameters == null)
            {
                deleteCommandOutput = new string[] { "All breakpoints are to be deleted." };
                PerformBreakpointOperation(-1, BreakpointOperation.DeleteBreakpoint);
            }
            else
            {
                if (deleteCommandParameters.Length > 1)
                    throw new TooManyParametersException("Delete can take at most one arguments.");

                breakpointNo = (int)deleteCommandParameters[0];

                PerformBreakpointOperation(breakpointNo, BreakpointOperation.DeleteBreakpoint);
                deleteCommandOutput = new string[] { "Breakpoint no. " + breakpointNo + " is deleted." };
            }

            return name;
        }

        /// <summary>
        /// Accepts no arguments, which enables all breakpoints through -1, or a first word of
        /// breakpoints or break in any case, optionally followed by a breakpoint number. The number
        /// arrives as a string and must parse, be at least 1 and not exceed BreakpointCount. For
        /// example, with BreakpointCount 2, enable break 3 fails with "Only 2 are set in currently
        /// loaded file."
        /// </summary>
        private string ExecuteEnableCommand(object[] enableCommandParameters, out string[] enableCommandOutput)
        {
            string name = "enable";

            if (!GlobalProperties.FileLoaded)
            {
                throw new ApplicationException("No symbol table is loaded. Use the file command.");
            }

            int breakpointNo;
            string breakpointModifier;

            if (enableCommandParameters == null)
            {
                enableCommandOutput = new string[] { "Breakpoints are to be enabled." };
                PerformBreakpointOperation(-1, BreakpointOperation.EnableBreakpoint);
            }
            else
            {
                if (enableCommandParameters.Length > 2)
                    throw new TooManyParametersException("Enable command requires at most two parameter.");

                breakpointModifier = enableCommandParameters[0] as string;
                
                if (breakpointModifier.Equals("breakpoints", StringComparison.CurrentCultureIgnoreCase)
                    || breakpointModifier.Equals("break", StringComparison.CurrentCultureIgnoreCase))
                {
                    enableCommandOutput = new string[] { "Breakpoints are to be enabled" };

                    if (enableCommandParameters.Length == 1)
                        PerformBreakpointOperation(-1, BreakpointOperation.EnableBreakpoint);
                    else
                    {
                        try
                        {
                            // The catch also covers a second argument that is not a string: the as
                            // cast turns it into null, int.Parse throws, and the same message
                            // results.
                            breakpointNo = int.Parse(enableCommandParameters[1] as string);
                        }
                        catch
                        {
                            throw new InvalidArgumentsException("Second argument must be positive integer breakpoint no.");
                        }

                        if (breakpointNo <= 0)
                            throw new InvalidArgumentsException("Second argument must be positive integer breakpoint no.");

                        if (breakpointNo > BreakpointCount)
                            throw new InvalidArgumentsException("Only " + BreakpointCount.ToString() +
                                " are set in currently loaded file.");

                        PerformBreakpointOperation(breakpointNo, BreakpointOperation.EnableBreakpoint);
                    }
                }
                else
                    throw new InvalidArgumentsException("only breakpoints can be enabled using this command.");
            }


            return name;
        }

        /// <summary>
        /// Mirrors ExecuteEnableCommand step for step but sends DisableBreakpoint; the same
        /// keyword, parse and range rules apply.
        /// </summary>
        private string ExecuteDisableCommand(object[] disableCommandParameters, out string[] disableCommandOutput)
        {
            string name = "disable";

            if (!GlobalProperties.FileLoaded)
            {
                throw new ApplicationException("No symbol table is loaded. Use the file command.");
            }

            int breakpointNo;
            string breakpointModifier;

            if (disableCommandParameters == null)
            {
                disableCommandOutput = new string[] { "Breakpoints are to be disabled." };
                PerformBreakpointOperation(-1, BreakpointOperation.DisableBreakpoint);
            }
            else
            {
                if (disableCommandParameters.Length > 2)
                    throw new TooManyParametersException("Disable command requires at most two parameter.");

                breakpointModifier = disableCommandParameters[0] as string;

                if (breakpointModifier.Equals("breakpoints", StringComparison.CurrentCultureIgnoreCase) ||
                    breakpointModifier.Equals("break", StringComparison.CurrentCultureIgnoreCase))
                {
                    disableCommandOutput = new string[] { "Breakpoints are to be disabled" };

                    if (disableCommandParameters.Length == 1)
                        PerformBreakpointOperation(-1, BreakpointOperation.DisableBreakpoint);
                    else
                    {
                        try
                        {
                            breakpointNo = int.Parse(disableCommandParameters[1] as string);
                        }
                        catch
                        {
                            throw new InvalidArgumentsException("Second argument must be positive integer breakpoint no.");
                        }

                        if (breakpointNo <= 0)
                            throw new InvalidArgumentsException("Second argument must be positive integer breakpoint no.");

                        if (breakpointNo > BreakpointCount)
                            throw new InvalidArgumentsException("Only " + BreakpointCount.ToString() +
                                " are set in currently loaded file.");

                        PerformBreakpointOperation(breakpointNo, BreakpointOperation.DisableBreakpoint);
                    }
                }
                else
                    throw new InvalidArgumentsException("only breakpoints can be disabled using this command.");
            }


            return name;
        }

        /// <summary>
        /// Only the three-element form (type, file name, line number) is handled, and only for
        /// FileNameWithAbsoluteLineNo; two elements, more than three, or any other shape throw.
        /// Each handler in m_XmlHandlers is asked about the line. Every handler that knows it,
        /// shown by a non-zero SrcRow, gets a breakpoint through SetBreakpoint with its own TaskID
        /// and SrcPath. A line found by two handlers therefore sets two breakpoints, and the output
        /// reports the last one.
        /// </summary>
        private string ExecuteBreakpointCommand(object[] breakpointCommandParameters, out string[] breakpointCommandOutput)
        {
            string breakInfo = string.Empty;
            string name = "breakpoint";
            int codeAddress = 0;

            breakpointCommandOutput = new string[1];

            if (breakpointCommandParameters.Length > 3)
            {
                throw new TooManyParametersException("unknown error in parsing. cannot execute the breakpoint command.");
            }
            else
            {
                int lineNo = 0;
                string fileName = "";

                if (breakpointCommandParameters.Length == 2)
                {
                    throw new InvalidArgumentsException("Unsupported breakpoint mode");
                }
                else if (breakpointCommandParameters.Length == 3)
                {
                    BreakpointCommandType type = (BreakpointCommandType)breakpointCommandParameters[0];
                    if (type == BreakpointCommandType.FileNameWithAbsoluteLineNo)
                    {
                        fileName = (string)breakpointCommandParameters[1];
                        lineNo = (int)breakpointCommandParameters[2];

                        GlobalProperties.SourceLineInstructionInfo sourceLineInfo = new GlobalProperties.SourceLineInstructionInfo();
                        sourceLineInfo.CodeAddress = 0;

                        XmlHandler tempXmlHandler;

                        foreach (XmlHandler xmlHandle in m_XmlHandlers)
                        {
                            tempXmlHandler = xmlHandle;
                            sourceLineInfo = tempXmlHandler.GetSourceLineInstructionInfo(lineNo, fileName);

                            if (sourceLineInfo.SrcRow != 0)
                            {
                                breakpointCommandOutput[0] = SetBreakpoint(tempXmlHandler.TaskID, sourceLineInfo, tempXmlHandler.SrcPath);
                            }
                        }

                        // After the loop, sourceLineInfo holds the last handler's answer, which
                        // need not be a match, so only the null test on the output decides
                        // success; -1 flags that no handler knew the line.
                        if (breakpointCommandOutput[0] == null)
                            codeAddress = -1;
                        else
                            codeAddress = sourceLineInfo.CodeAddress;
                    }
                    else
                    {
                        throw new InvalidArgumentsException("Undefined error occurred.");
                    }
                }
                else
                {
                    throw new InvalidArgumentsException("Undefined error occurred.");
                }
            }

            // On failure the error is printed directly and the out array is set to null so that
            // nothing more is shown; the command name is returned either way.
            if (codeAddress == -1)
            {
                GlobalProperties.PrintError("Cannot set break point since file/source line is not present");
                breakpointCommandOutput = null;
                return name;
            }
            else
            {
                return name;
            }
        }

        /*
         * Sets the breakpoint at the specified source line of the file
         * @param iThreadID - Thread ID
         * @param sourceLineInfo - Instruction information of the source line at which breakpoint is to be set.
         * @param AbsPath - Absolute path of the file
         * @return  - Breakpoint information string
         */
        private string SetBreakpoint(int iThreadID, GlobalProperties.SourceLineInstructionInfo sourceLineInfo, string AbsPath)
        {
            // Once SrcRow is non-zero, every path returns text, including the limit message, so
            // ExecuteBreakpointCommand's null test counts that case as handled.
            if (sourceLineInfo.SrcRow == 0)
                return null;

            int sourceRow = sourceLineInfo.SrcRow;
            string srcFileName = sourceLineInfo.SrcFileName;
            long breakPointNo = AddBreakpoint(iThreadID, sourceLineInfo.CodeAddress, sourceLineInfo.MethodName, srcFileName, sourceRow);

            // A negative number from AddBreakpoint is reported with the no-more-allowed message in
            // place of a breakpoint line.
            if (breakPointNo < 0)
                return "Cannot set break point because no more are allowed. Disable or remove one breakpoint to add another one.";

            string fileNameWithPath = srcFileName;
            // A name without a colon has no drive part, so AbsPath is prepended as it is and must
            // already end in a separator. Example: AbsPath C:\proj\ with main.c gives
            // C:\proj\main.c, which the next step turns into C:/proj/main.c.
            if (srcFileName.IndexOf(":") < 0)
                fileNameWithPath = AbsPath + fileNameWithPath;

            fileNameWithPath = fileNameWithPath.Replace("\\", "/");

            return "Breakpoint " + breakPointNo +
                " at 0x00" + sourceLineInfo.CodeAddress.ToString("X") + ":" +
                fileNameWithPath + ", line " + sourceRow + ".";
        }

        /// <summary>
        /// Stores no breakpoint. It resolves a file and line to a code address and size and records
        /// them in GlobalProperties.RunToAddr and RunToSize. Any argument count other than three
        /// throws TooManyParametersException, even when there are fewer.
        /// </summary>
        private string ExecuteTBreakCommand(object[] breakpointCommandParameters, out string[] breakpointCommandOutput)
        {
            string breakInfo = string.Empty;
            string name = "tbreak";
            int lineNo;
            string fileName;
            GlobalProperties.SourceLineInstructionInfo sourceLineInfo;

            breakpointCommandOutput = new string[] { "" };

            if (breakpointCommandParameters.Length == 3)
            {
                BreakpointCommandType type = (BreakpointCommandType)breakpointCommandParameters[0];
                if (type == BreakpointCommandType.FileNameWithAbsoluteLineNo)
                {
                    fileName = (string)breakpointCommandParameters[1];
                    lineNo = (int)breakpointCommandParameters[2];

                    // The primary handler m_XmlHandler is tried first, then m_XmlHandlers in
                    // order, stopping at the first one that returns a non-zero SrcRow.
                    sourceLineInfo = m_XmlHandler.GetSourceLineInstructionInfo(lineNo, fileName);
                    for (int i = 0; sourceLineInfo.SrcRow == 0 && i < m_XmlHandlers.Length; i++)
                        sourceLineInfo = m_XmlHandlers[i].GetSourceLineInstructionInfo(lineNo, fileName);
                    // lineNo is reused as a flag: -1 when no handler knows the line, otherwise the
                    // code address.
                    if (sourceLineInfo.SrcRow == 0)
                        lineNo = -1;
                    else
                        lineNo = sourceLineInfo.CodeAddress;
                }
                else
                {
                    throw new InvalidArgumentsException("Undefined error occurred.");
                }
            }
            else
            {
                throw new TooManyParametersException("unknown error in parsing. cannot execute the breakpoint command.");
            }


            if (lineNo == -1)
            {
                GlobalProperties.PrintError("Cannot set break point since file is not present");
                return name;
            }
            else
            {
                GlobalProperties.RunToAddr = sourceLineInfo.CodeAddress;
                GlobalProperties.RunToSize = sourceLineInfo.CodeSize;
                return name;
            }
        }

        /// <summary>
        /// Resolves the target the same way as ExecuteTBreakCommand, then runs to it at once. If no
        /// program is running yet, IsProgramRunning is set and the target is reset first. InvokeRun
        /// is then called with NVM_RUNTO, the code address and the code size, so until can also
        /// start a fresh program.
        /// </summary>
        private string ExecuteUntilCommand(object[] breakpointCommandParameters, out string[] breakpointCommandOutput)
        {
            string breakInfo = string.Empty;
            string name = "until";
            int lineNo;
            string fileName;
            GlobalProperties.SourceLineInstructionInfo sourceLineInfo;

            breakpointCommandOutput = null;

            if (breakpointCommandParameters.Length == 3)
            {
                BreakpointCommandType type = (BreakpointCommandType)breakpointCommandParameters[0];
                if (type == BreakpointCommandType.FileNameWithAbsoluteLineNo)
                {
                    fileName = (string)breakpointCommandParameters[1];
                    lineNo = (int)breakpointCommandParameters[2];

                    sourceLineInfo = m_XmlHandler.GetSourceLineInstructionInfo(lineNo, fileName);
                    for (int i = 0; sourceLineInfo.SrcRow == 0 && i < m_XmlHandlers.Length; i++)
                        sourceLineInfo = m_XmlHandlers[i].GetSourceLineInstructionInfo(lineNo, fileName);
                    if (sourceLineInfo.SrcRow == 0)
                        lineNo = -1;
                    else
                        lineNo = sourceLineInfo.CodeAddress;
                }
                else
                {
                    throw new InvalidArgumentsException("Undefined error occurred.");
                }
            }
            else
            {
                throw new TooManyParametersException("unknown error in parsing. cannot execute the breakpoint command.");
            }

            if (lineNo == -1)
            {
                GlobalProperties.PrintError("Cannot set break point since file is not present");
                return name;
            }
            else
            {
                if (!GlobalProperties.IsProgramRunning)
                {
                    GlobalProperties.IsProgramRunning = true;
                    m_dllInterface.InvokeReset();
                }

                m_dllInterface.InvokeRun(RunMode.NVM_RUNTO, sourceLineInfo.CodeAddress, sourceLineInfo.CodeSize);
                return name;
            }
        }

        /// <summary>
        /// Expects exactly two elements: an InfoCommandType and an optional argument that is null
        /// when none was typed. Breakpoint and thread listings pass -1 for all. Watchpoints,
        /// signals, a specific thread and unknown types produce fixed text only.
        /// </summary>
        private string ExecuteInfoCommand(object[] infoCommandParameters, out string[] infoCommandOutput)
        {
            string name = "info";
            short iThreadID;
            string sRegName;
            TAppDebugInfo pInfo;
            long iAppPC;

            if (GlobalProperties.FileLoaded == false)
            {
                throw new ApplicationException("No symbol table is loaded. Use the file command.");
            }

            if (!(infoCommandParameters.Length == 2))
            {
                throw new InvalidArgumentsException("undefined error occurred.Cannot process info command.");
            }
            else
            {
                switch ((InfoCommandType)infoCommandParameters[0])
                {
                    case InfoCommandType.BreakPoints:
                    case InfoCommandType.Breaks:
                        if (infoCommandParameters[1] == null)
                        {
                            infoCommandOutput = GetInfoForBreakpoint(-1);
                        }
                        else
                        {
                            // (short)(int) first unboxes, which needs a boxed int exactly, then
                            // narrows in an unchecked context, so values above 32767 do not keep
                            // their value.
                            iThreadID = (short)(int)infoCommandParameters[1];
                            infoCommandOutput = GetInfoForBreakpoint(iThreadID);
                        }
                        break;
                    case InfoCommandType.WatchPoints:
                        if (infoCommandParameters[1] == null)
                        {
                            infoCommandOutput = new String[1];
                            infoCommandOutput[0] = "all watchpoints information is to be displayed.";
                        }
                        else
                        {
                            iThreadID = (short)(int)infoCommandParameters[1];
                            infoCommandOutput = new String[1];
                            infoCommandOutput[0] = "information for watchpoint " +
                            iThreadID.ToString() + " is to be displayed.";
                        }
                        break;
                    case InfoCommandType.Registers:
                        if (infoCommandParameters[1] == null)
                        {
                            pInfo = new TAppDebugInfo();
                            nvmDebugger.m_dllInterface.InvokeReadAppDebugInfo(ref pInfo);
                            infoCommandOutput = new String[7];
                            // Each line reads name, tab, hex, tab, decimal; X2 and X8 pad the hex
                            // to 2 and 8 digits.
                            infoCommandOutput[0] = "TH\t0x" + pInfo.ThreadID.ToString("X2") + "\t" + pInfo.ThreadID.ToString();
                            infoCommandOutput[1] = "TS\t0x" + pInfo.TaskID.ToString("X2") + "\t" + pInfo.TaskID.ToString();
                            infoCommandOutput[2] = "MP\t0x" + pInfo.AppMP.ToString("X8") + "\t" + pInfo.AppMP.ToString();
                            infoCommandOutput[3] = "PC\t0x" + pInfo.AppPC.ToString("X8") + "\t" + pInfo.AppPC.ToString();
                            infoCommandOutput[4] = "SP0\t0x" + pInfo.AppSP0.ToString("X8") + "\t" + pInfo.AppSP0.ToString();
                            // LSP is how far AppSP lies from AppSP0: with AppSP0 0x100 and AppSP
                            // 0x140 it shows 0x00000040 and 64.
                            infoCommandOutput[5] = "LSP\t0x" + (pInfo.AppSP - pInfo.AppSP0).ToString("X8") + "\t" + (pInfo.AppSP - pInfo.AppSP0).ToString();
                            infoCommandOutput[6] = "MaxSP\t0x" + pInfo.MaxStack.ToString("X8") + "\t" + pInfo.MaxStack.ToString();
                        }
                        else
                        {
                            sRegName = (string)infoCommandParameters[1];
                            // Upper-casing makes the register name case-insensitive. Only $PC is
                            // recognised, and any other name yields a null output array.
                            sRegName = sRegName.ToUpper();
                            switch (sRegName)
                            {
                                case "$PC":
                                    iAppPC = m_dllInterface.InvokeGetAppPC();
                                    infoCommandOutput = new String[1];
                                    // This PC line uses a fixed 0x00 prefix and unpadded hex,
                                    // unlike the X8 form in the full register list.
                                    infoCommandOutput[0] = "PC\t0x00" + iAppPC.ToString("X") + "\t" + iAppPC.ToString();
                                    break;
                                default:
                                    infoCommandOutput = null;
                                    break;
                            }
                        }
                        break;
                    case InfoCommandType.Threads:
                        if (infoCommandParameters[1] == null)
                        {
                            infoCommandOutput = GetInfoForThreads(-1);
                        }
                        else
                        {
                            iThreadID = (short)(int)infoCommandParameters[1];
                            infoCommandOutput = new String[] { "Undefined Error occurred." };
                            
                        }
                        break;
                    case InfoCommandType.Signals:
                        infoCommandOutput = new String[] { "Undefined Error occurred." };
                        break;
                    default:
                        infoCommandOutput = new String[] { "Undefined Error occurred." };
                        break;
                }
            }

            return name;
        }

        /// <summary>
        /// Takes exactly one word. version and prompt are matched case-sensitively; for anything
        /// else an error is printed and the one-element output array is returned holding null.
        /// </summary>
        private string ExecuteShowCommand(object[] aCommandParameters, out string[] aCommandOutput)
        {
            String name = "show";

            aCommandOutput = new String[1];

            if (!(aCommandParameters.Length == 1))
            {
                throw new TooManyParametersException("unknown error in parsing. cannot execute command.");
            }
            else
            {
                if ((String)aCommandParameters[0] == "version")
                {
                    aCommandOutput[0] = AppVersion;
                }
                else if ((String)aCommandParameters[0] == "prompt")
                {
                    aCommandOutput[0] = GlobalProperties.DebuggerPrompt;
                }
                else
                {
                    GlobalProperties.PrintError("unknown command.");
                }
            }

            return name;
        }

        /// <summary>
        /// The first element is always cast to SetCommandType, so it must be a boxed SetCommandType
        /// even for the prompt form. When the second element is the string prompt, the third
        /// element becomes the new prompt and the type is not consulted. Otherwise the type picks
        /// the action and the second element carries its value.
        /// </summary>
        private string ExecuteSetCommand(object[] setCommandParameters, out string[] setCommandOutput)
        {
            string name = "set";
            SetCommandType  aSetCmdType;
            aSetCmdType = (SetCommandType)setCommandParameters[0];

            if (setCommandParameters.Length >= 2 && (setCommandParameters[1] as String) == "prompt")
            {
                GlobalProperties.DebuggerPrompt = (String)setCommandParameters[2];
                setCommandOutput = null;

                return name;
            }

            switch (aSetCmdType)
            {
                case SetCommandType.None:
                    setCommandOutput = new string[] { "Invalid option set.Undefined error occurred." };
                    break;
                case SetCommandType.AnnotatationLevel:
                    // The annotation level must arrive as a boxed int; any other type throws
                    // InvalidCastException.
                    int iAnnotationLevel = (int)setCommandParameters[1];
                    GlobalProperties.AnnotationLevel = iAnnotationLevel;
                    setCommandOutput = null;
                    break;

                case SetCommandType.Args:
                    String sArgs = (String)setCommandParameters[1];
                    setCommandOutput = null;
                    break;

                case SetCommandType.ConfirmMode:
                case SetCommandType.NewConsoleMode:
                    String sMode = (String)setCommandParameters[1];
                    setCommandOutput = null;
                    break;

                case SetCommandType.DisassemblyFlavor:
                    String sFlavor = (String)setCommandParameters[1];
                    setCommandOutput = null;
                    break;

                case SetCommandType.LoggingMode:
                    String sLoggingMode = (String)setCommandParameters[1];
                    // Only the exact, case-sensitive string ON enables logging; any other value,
                    // including on, turns logging off with no output.
                    if (sLoggingMode.Equals("ON"))
                    {
                        GlobalProperties.LoggingMode = true;
                        setCommandOutput = new String[1];
                        setCommandOutput[0] = "log enabled";

                    }
                    else
                    {
                        GlobalProperties.LoggingMode = false;
                        setCommandOutput = null;
                    }
                    break;

                case SetCommandType.LoggingWithFileName:
                    String sLog = (String)setCommandParameters[1];

                    try
                    {
                        // Creating and closing the file checks that the path can be written before
                        // logging is switched on; File.Create also empties an existing file of
                        // that name.
                        FileStream aLogFile = File.Create(sLog);
                        aLogFile.Close();
                    }
                    catch
                    {
                        throw new InvalidArgumentsException("Specified log file cannot be created or opened.");
                    }

                    GlobalProperties.LoggingMode = true;
                    GlobalProperties.SetLogFile(sLog);
                    setCommandOutput = new String[1];
                    setCommandOutput[0] = "log enabled";
                    break;

                case SetCommandType.SetVariableValue :
                    // The foreach below declares its variable as String, so each element is cast;
                    // putting an empty string at index 0 in place of the SetCommandType keeps that
                    // cast from throwing.
                    setCommandParameters[0] = "";
                    String strCommandParameter = "";
                    foreach (String commandParam in setCommandParameters)
                        strCommandParameter += commandParam + " ";
                    setCommandOutput = new String[1];

                    strCommandParameter = (String)setCommandParameters[1];
                    // Removes a dot before an index so that member-style input maps to array
                    // syntax. arr.[2] with value 5 is evaluated as arr[2]=5 at the current program
                    // counter in SetValue mode.
                    strCommandParameter = strCommandParameter.Replace(".[","[");
                    setCommandOutput[0] = EvaluateExpr(strCommandParameter + "=" + setCommandParameters[2],
                         m_dllInterface.InvokeGetAppPC(), PrintValueDisplayMode.SetValue);
                    break;

                default:
                    setCommandOutput = new string[] { " Undefined error occurred." };
                    break;
            }

            return name;
        }

        /// <summary>
        /// Requires a loaded symbol table, a running program and exactly four elements: unit count,
        /// DisplayUnitSize, display format and start address. Count times unit size bytes are read
        /// from NVM_MEMRAM in one call, so 3 units of TwoBytes read 6 bytes. Results are printed
        /// directly, and the out array is null on every path.
        /// </summary>
        private string ExecuteXCommand(object[] xCommandParameters, out string[] xCommandOutput)
        {
            string name = "x";
            int iAddress;
            DisplayUnitSize displayUnitSize;
            PrintValueDisplayMode displayFormat;
            int iCount;
            byte[] bMemoryValue;
            int iNoOfByteToRead = 1;

            if (GlobalProperties.FileLoaded == false)
            {
                throw new ApplicationException("No symbol table is loaded. Use the file command.");
            }

            if (GlobalProperties.IsProgramRunning == false)
            {
                throw new ApplicationException("No program is currently running. Use the run command.");
            }

            if (xCommandParameters.Length < 4)
                throw new InsufficientArgumentsException("Undefined error occurred during processing of x command.");
            else if (xCommandParameters.Length > 4)
                throw new TooManyParametersException("Undefined error occurred during processing of x command.");

            iCount = (int)xCommandParameters[0];
            displayUnitSize = (DisplayUnitSize)xCommandParameters[1];
            displayFormat = (PrintValueDisplayMode)xCommandParameters[2];
            iAddress = (int)xCommandParameters[3];

            // A unit size other than the four listed keeps the default of one byte.
            switch (displayUnitSize)
            {
                case DisplayUnitSize.Byte:
                    iNoOfByteToRead = 1;
                    break;
                case DisplayUnitSize.TwoBytes:
                    iNoOfByteToRead = 2;
                    break;
                case DisplayUnitSize.FourBytes:
                    iNoOfByteToRead = 4;
                    break;
                case DisplayUnitSize.EightBytes:
                    iNoOfByteToRead = 8;
                    break;
            }

            int iValue;
            uint uiValue;
            int iTotalBytesToRead = iCount * iNoOfByteToRead;

            bMemoryValue = new byte[iTotalBytesToRead];

            // The buffer allocated above is passed in for InvokeReadMemory to fill.
            m_dllInterface.InvokeReadMemory(MemoryType.NVM_MEMRAM, iAddress, iTotalBytesToRead, bMemoryValue);
            
            if (bMemoryValue == null)
                throw new UndefinedErrorException("Address cannot be read.");

            switch (displayFormat)
            {
                case PrintValueDisplayMode.Binary:
                    try
                    {
                        string sBitString = string.Empty;
                        // Bytes appear in memory order, eight bits each: bytes 0x05 and 0xA0 give
                        // 0000010110100000.
                        foreach (byte value in bMemoryValue)
                            sBitString +=  Convert.ToString(value, 2).PadLeft(8, '0');

                        GlobalProperties.PrintOutputWithoutAnnotation(sBitString);
                        xCommandOutput = null;
                    }
                    catch
                    {
                        throw new UndefinedErrorException("Value at address " + iAddress + " cannot be displayed in binary format.");
                    }
                    break;
                case PrintValueDisplayMode.Hexadecimal:
                    try
                    {
                        // The hex, signed and unsigned formats each turn the buffer into one int
                        // through GetVariableValueFromByteArray with the signed_long type, so a
                        // single value is printed whatever the count.
                        iValue = GetVariableValueFromByteArray("signed_long", bMemoryValue);

                        GlobalProperties.PrintOutputWithoutAnnotation(iValue.ToString("X"));
                        xCommandOutput = null;
                    }
                    catch
                    {
                        throw new UndefinedErrorException("Value at address " + iAddress + " cannot be displayed in hexadecimal format.");
                    }
                    break;
                case PrintValueDisplayMode.SignedDecimal:
                    // Unlike the other formats, a conversion error here is not wrapped in
                    // UndefinedErrorException.
                    iValue = GetVariableValueFromByteArray("signed_long", bMemoryValue);

                    GlobalProperties.PrintOutputWithoutAnnotation(iValue.ToString());
                    xCommandOutput = null;
                    break;
                case PrintValueDisplayMode.UnsignedDecimal:
                    try
                    {
                        iValue = GetVariableValueFromByteArray("signed_long", bMemoryValue);
                        // unchecked keeps the bits as they are, so -1 prints as 4294967295.
                        uiValue = unchecked((uint)iValue);

                        GlobalProperties.PrintOutputWithoutAnnotation(uiValue.ToString());
                        xCommandOutput = null;
                    }
                    catch
                    {
                        throw new UndefinedErrorException("Value at address " + iAddress + " cannot be displayed in unsigned decimal format.");
                    }
                    break;
                default:
                    xCommandOutput = null;
                    break;
            }
            
            return name;
        }

        /// <summary>
        /// Splitting on a single space makes every token count, even an empty one from a trailing
        /// space: run followed by a space gives two entries and throws. null is returned to mean no
        /// arguments.
        /// </summary>
        private object[] ParseCommandWithNoArguments(string commandName)
        {
            string[] commandSplit = commandName.Split(' ');
            object[]  commandParam;

            if (commandSplit.Length != 1)
            {
                throw new InvalidArgumentsException(commandSplit[0] + " command does not take any arguments.");
            }

            commandParam = null;

            return commandParam;
        }
       
        /// <summary>
        /// Each word after the first becomes a separate string, so a path that contains spaces
        /// arrives split across several elements.
        /// </summary>
        private object[] ParseCdCommand(string commandName)
        {
            string[] commandSplit = commandName.Split(' ');
            object[] commandParam;
            int i;

            if (commandSplit.Length < 2)
            {
                throw new InsufficientArgumentsException("cd command required one argument.");
            }

            commandParam = new object[commandSplit.Length - 1];
            for (i = 1; i < commandSplit.Length; i++)
            {
                commandParam[i - 1] = commandSplit[i];
            }

            return commandParam;
        }

        /// <summary>
        /// The already-loaded check runs here at parse time, before the argument count is checked;
        /// the words after the command are copied as strings.
        /// </summary>
        private object[] ParseFileCommand(string commandName)
        {
            if (GlobalProperties.FileLoaded == true)
            {
                throw new ApplicationException("A file is already loaded for execution. Cannot load second file for execution.");
            }

            string[] commandSplit = commandName.Split(' ');
            object[] commandParam;
            int i;

            if (commandSplit.Length < 2)
            {
                throw new InsufficientArgumentsException("No file specified for loading");
            }

            commandParam = new object[commandSplit.Length - 1];
            for (i = 1; i < commandSplit.Length; i++)
            {
                commandParam[i - 1] = commandSplit[i];
            }
            return commandParam;
        }

        /// <summary>
        /// Allows zero or one argument, returned as a boxed int. A token that does not parse throws
        /// with the token itself as the message, and a negative number is rejected. Two spaces in a
        /// row create an empty token, so list, two spaces, 5 counts three tokens and is refused as
        /// too many.
        /// </summary>
        private object[] ParseListCommand(string commandName)
        {
            string[] commandSplit = commandName.Split(' ');
            object[] commandParam;

            if (commandSplit.Length > 2)
            {
                throw new TooManyParametersException("List command requires at most one parameter");
            }

            if (commandSplit.Length == 1)
                commandParam = null;
            else
            {
                try
                {
                    commandParam = new object[] { int.Parse(commandSplit[1]) };
                }
                catch 
                {
                    throw new InvalidArgumentsException(commandSplit[1]);
                }

                if (int.Parse(commandSplit[1]) < 0)
                    throw new InvalidArgumentsException("a positive argument is expected.");
            }

            return commandParam;
        }

        /// <summary>
        /// An argument is accepted only if m_CommandProcessor.IsCommandExists reports it as a
        /// command name; it is then returned as a one-element array.
        /// </summary>
        private object[] ParseHelpCommand(string commandName)
        {
            string[] commandSplit = commandName.Split(' ');
            object[] commandParam;
            int i;

            if (commandSplit.Length > 2)
            {
                throw new TooManyParametersException("Help command can take at most one argument as command name.");
            }
            
            if (commandSplit.Length == 1)
                commandParam = null;
            else
            {
                if (m_CommandProcessor.IsCommandExists(commandSplit[1]))
                {
                    commandParam = new object[commandSplit.Length - 1];
                    for (i = 1; i < commandSplit.Length; i++)
                    {
                        commandParam[i - 1] = commandSplit[i];
                    }
                }
                else
                    throw new InvalidArgumentsException("command specified does not exist. Try using help to get list of commands");
            }

            return commandParam;
        }

        /// <summary>
        /// Needs exactly one word after the command, returned as a string.
        /// </summary>
        private object[] ParseWatchCommand(string commandName)
        {
            string[] commandSplit = commandName.Split(' ');
            object[] commandParam;

            if (commandSplit.Length == 1)
            {
                throw new InsufficientArgumentsException("Watch command requires an argument");
            }

            if (commandSplit.Length > 2)
            {
                throw new TooManyParametersException("Watch command requires only one argument");
            }

            commandParam = new object[] { commandSplit[1] };

            return commandParam;
        }

        /// <summary>
        /// Splits on spaces and square brackets and drops empty entries, so display arr[3] yields
        /// display, arr and 3, and returns the name plus the boxed int 3. Brackets thus count
        /// toward the limit: more than three tokens, as a two-dimensional index would give, is
        /// refused.
        /// </summary>
        private object[] ParseDisplayCommand(string commandName)
        {
            string[] commandSplit = commandName.Split 
                    (new char[] {' ', '[', ']'}, StringSplitOptions.RemoveEmptyEntries);
            object[] commandParam;
            int iDispNum;

            if (commandSplit.Length == 1)
            {
                throw new InsufficientArgumentsException("Display command requires an argument");
            }

            if (commandSplit.Length > 3)
            {
                throw new TooManyParametersException("Display command requires only one argument");
            }

            if (commandSplit.Length == 2)
                commandParam = new object[] { commandSplit[1] };
            else
            {
                try
                {
                    iDispNum = Convert.ToInt32(commandSplit[2]);
                }
                catch
                {
                    throw new InvalidArgumentsException("Invalid argument " + commandSplit[2] + " specified.");
                }

                commandParam = new object[] { commandSplit[1], iDispNum };
            }

            return commandParam;
        }

        /// <summary>
        /// Splits on spaces and brackets, drops empty entries, then passes the result through
        /// LandeTec.Utils.ArrayPartialCopy with 0 and 1. The string[] goes back as object[] through
        /// array covariance, so storing a non-string element in it later throws
        /// ArrayTypeMismatchException.
        /// </summary>
        private object[] ParseGenericCommand(string commandName)
        {
            string[] commandSplit = commandName.Split
                (new char[] { ' ', '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
            commandSplit = LandeTec.Utils.ArrayPartialCopy(commandSplit, 0, 1);
         
            return commandSplit;
        }

        /// <summary>
        /// Works like ParseGenericCommand, except that only spaces separate tokens, so bracketed
        /// text stays inside its token.
        /// </summary>
        private object[] ParseOutputCommand(string commandName)
        {
            string[] commandSplit = commandName.Split
                (new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            commandSplit = LandeTec.Utils.ArrayPartialCopy(commandSplit, 0, 1);

            return commandSplit;
        }

        /// <summary>
        /// The argument must convert to an int, but the original string is what gets stored, so the
        /// consumer has to convert it again, as ExecuteUndisplayCommand does with Convert.ToInt32.
        /// </summary>
        private object[] ParseUndisplayCommand(string commandName)
        {
            string[] commandSplit = commandName.Split(' ');
            object[] commandParam;
            int iDispNum;

            if (commandSplit.Length > 2)
            {
                throw new TooManyParametersException("Display command requires only one argument");
            }
            if (commandSplit.Length == 1)
            {
                commandParam = null;
            }

            else
            {
                try
                {
                    iDispNum = Convert.ToInt32(commandSplit[1]);
                }
                catch
                {
                    throw new InvalidArgumentsException("Display command takes only interger arguments.");
                }
                commandParam = new object[] { commandSplit[1] };
            }

            return commandParam;
        }

        /// <summary>
        /// Same shape as ParseUndisplayCommand: an optional thread number is checked as an int and
        /// passed on as its original string.
        /// </summary>
        private object[] ParseBtCommand(string commandName)
        {
            string[] commandSplit = commandName.Split(' ');
            object[] commandParam;
            int iThreadID;

            if (commandSplit.Length > 2)
            {
                commandParam = null;
                throw new TooManyParametersException("bt command requires only one optional argument");
            }

            if (commandSplit.Length == 1)
            {
                commandParam = null;
            }

            else
            {
                try
                {
                    iThreadID = Convert.ToInt32(commandSplit[1]);
                }
                catch
                {
                    throw new InvalidArgumentsException("Display command takes only interger arguments.");
                }
                commandParam = new object[] { commandSplit[1] };
            }

            return commandParam;
        }

        /// <summary>
        /// Same rules as ParseListCommand; the boxed int result matches the (int) unboxing in
        /// ExecuteClearCommand, which would fail on a string.
        /// </summary>
        private object[] ParseClearCommand(string commandName)
        {
            string[] commandSplit = commandName.Split(' ');
            object[] commandParam;

            if (commandSplit.Length > 2)
            {
                throw new TooManyParametersException("Clear command requires at most one parameter");
            }

            if (commandSplit.Length == 1)
                commandParam = null;
            else
            {
                try
                {
                    commandParam = new object[] { int.Parse(commandSplit[1]) };
                }
                catch
                {
                    throw new InvalidArgumentsException(commandSplit[1]);
                }

                if (int.Parse(commandSplit[1]) < 0)
                    throw new InvalidArgumentsException("a positive argument is expected.");
            }

            return commandParam;
        }

        /// <summary>
        /// When the second word is breakpoints, the split is first run through ArrayPartialCopy
        /// with 1 and 1, before the count check. The breakpoint number is returned as a boxed int;
        /// zero is allowed, since only negative values are rejected.
        /// </summary>
        private object[] ParseDeleteCommand(string commandString)
        {
            string[] commandSplit = commandString.Split(' ');
            object[] commandParam;

            if (commandSplit.Length >= 2)
            {
                if (commandSplit[1] == "breakpoints")
                    commandSplit = LandeTec.Utils.ArrayPartialCopy(commandSplit, 1, 1);
            }

            if (commandSplit.Length > 2)
            {
                throw new TooManyParametersException("Delete command requires at most one parameter");
            }

            if (commandSplit.Length == 1)
                commandParam = null;
            else
            {
                try
                {
                    commandParam = new object[] { int.Parse(commandSplit[1]) };
                }
                catch
                {
                    throw new InvalidArgumentsException(commandSplit[1]);
                }

                if (int.Parse(commandSplit[1]) < 0)
                    throw new InvalidArgumentsException("a positive argument is expected.");
            }

            return commandParam;
        }
    }
}
