using System;
using System.Collections;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;
using ValraNo;
using AllaNex;
using System.IO;
using System.Windows.Forms;
using NecosException;

namespace GarneTra
{
    /// <summary>
    /// Class that implements all commands of the garnetra including parsing the string input.
    /// </summary>
    partial class NVMDebugger
    {
        #region  " -Parse Debugger Command Methods- "

        /// <summary>
        /// This function parses the breakpoint command. Breakpoint command is different as it 
        /// contains a "FILENAME:LINENO" argument. To support this files names that contain ':' 
        /// when they appear in file names, we have to parse the argument again.
        /// </summary>
        /// <param name="commandName">Command passed to NVMDebugger</param>
        /// <returns></returns>
        private object[] ParseBreakpointCommand(string commandName)
        {
            string[] userCommand;
            object[] fileArgs = null;
            userCommand = commandName.Split(' ');
            int lineNo;

            if (userCommand.Length < 2)
            {
                throw (new InsufficientArgumentsException("breakpoint command requires at least one argument."));
            }

            if (userCommand.Length == 2)
            {
                Regex RelativeForwardLine = new Regex("^\\+{1}[0-9]{1,10}$");
                Regex RelativeBackwardLine = new Regex("^\\-{1}[0-9]{1,10}$");
                Regex AbsoluteNumber = new Regex("^\\d{1,10}$");

                //Remove the surrounding quotes before the parsing begins.
                userCommand[1] = userCommand[1].Trim(new char[] { '"' });
                if (RelativeForwardLine.IsMatch(userCommand[1]))
                {
                    // If the arguument is "+number", then it is a forward relative breakpoint.
                    fileArgs = new object[2];
                    fileArgs[0] = BreakpointCommandType.RelativeForwardLineNo;
                    lineNo = Convert.ToInt32(userCommand[1].Substring(1));
                    fileArgs[1] = lineNo;
                }
                else if (RelativeBackwardLine.IsMatch(userCommand[1]))
                {
                    // If the arguument is "-number", then it is a backward relative breakpoint.
                    fileArgs = new object[2];
                    fileArgs[0] = BreakpointCommandType.RelativeBackwardLineNo;
                    lineNo = Convert.ToInt32(userCommand[1].Substring(1));
                    fileArgs[1] = lineNo;
                }
                else if (AbsoluteNumber.IsMatch(userCommand[1]))
                {
                    // If the arguument is an integer number only, then it is an absolute line number breakpoint in the current file.	
                    if (GlobalProperties.CurrSrcFile == null)
                    {
                        fileArgs = new object[2];
                        fileArgs[0] = BreakpointCommandType.AbsoluteLineNo;
                        lineNo = Convert.ToInt32(userCommand[1]);
                        fileArgs[1] = lineNo;
                    }
                    else
                    {
                        fileArgs = new object[3];
                        fileArgs[0] = BreakpointCommandType.FileNameWithAbsoluteLineNo;
                        lineNo = Convert.ToInt32(userCommand[1]);
                        fileArgs[2] = lineNo;
                        fileArgs[1] = (string)GlobalProperties.CurrSrcFile;
                    }
                }
                else if (userCommand[1].StartsWith("*"))
                {
                    // If the address is specified.
                    int iValue;
                    try
                    {
                        iValue = Convert.ToInt32(userCommand[1].Substring(1));
                        fileArgs = new object[2];
                        fileArgs[0] = BreakpointCommandType.Address;
                        fileArgs[1] = iValue;
                    }
                    catch (Exception e)
                    {
                        throw new InvalidArgumentsException("Invalid argument " + userCommand[1]);
                    }
                }
                else
                {
                    try
                    {
                        // If the argument specification is of the format "Filename:LINENUMBER", then it is an absolute line number breakpoint in that file.
                        string[] args;
                        args = userCommand[1].Split(':');
                        if (args.Length > 3)
                        {
                            throw (new TooManyParametersException("breakpoint command takes only one argument."));
                        }
                        if (args.Length == 3)
                        {
                            string fileName;
                            int lineNumber;
                            fileName = args[0] + ":" + args[1];
                            lineNumber = Convert.ToInt32(args[2]);
                            fileArgs = new object[3];
                            fileArgs[0] = BreakpointCommandType.FileNameWithAbsoluteLineNo;
                            fileArgs[1] = fileName;
                            fileArgs[2] = lineNumber;
                        }
                        else if (args.Length == 2)
                        {
                            string fileName;
                            int lineNumber;
                            fileName = args[0];
                            lineNumber = Convert.ToInt32(args[1]);
                            fileArgs = new object[3];
                            fileArgs[0] = BreakpointCommandType.FileNameWithAbsoluteLineNo;
                            fileArgs[1] = fileName;
                            fileArgs[2] = lineNumber;
                        }
                        else
                        {
                            // If the argument specified is a single string and does not contain a "FILENAME:", then it is considered a function name.
                            fileArgs = new object[2];
                            fileArgs[0] = BreakpointCommandType.FunctionName;
                            fileArgs[1] = userCommand[1];
                        }
                    }
                    catch
                    {
                        throw new InvalidArgumentsException("Invalid command passed to breakpoint command.");
                    }
                }
            }
                // if the argument deosnt match any of the above patterns, then some arguments in the paramter "FILENAME" contains spaces. 
                // So join the paramters without the spaces, to clubb all the file name arguments together. Then parse them appropriately.
            else
            {
                fileArgs = new object[3];
                fileArgs[0] = BreakpointCommandType.FileNameWithAbsoluteLineNo;
                StringBuilder userCommandBuilder = new StringBuilder();
                for (int i = 1; i < userCommand.Length; i++)
                {
                    userCommandBuilder.Append(userCommand[i]);
                    userCommandBuilder.Append(" ");
                }
                string fileArgument = userCommandBuilder.ToString();
                
                StringBuilder fileArgSB = new StringBuilder(fileArgument);
                fileArgSB.Replace("\"", string.Empty);
                fileArgument = fileArgSB.ToString();
                int colonIndex = fileArgument.LastIndexOf(':');

                if (colonIndex == -1)
                {
                    throw (new InvalidArgumentsException("invalid argument passed to breakpoint command."));
                }

                string fileName = fileArgument.Substring(0, colonIndex);
                string strLineNo = fileArgument.Substring(colonIndex + 1);

                try
                {
                    lineNo = int.Parse(strLineNo);
                }
                catch
                {
                    throw (new InvalidArgumentsException("Invalid argument passed to breakpoint command."));
                }
                fileArgs[1] = fileName;
                fileArgs[2] = lineNo;
            }
            return fileArgs;
        }
        private object[] ParseInfoCommand(string commandName)
        {
            string[] userCommand;
            object[] infoCmdArgs = new object[2];

            userCommand = commandName.Split(' ');
            if (userCommand.Length > 3)
            {
                throw (new TooManyParametersException("info command can take at most 2 arguments."));
            }

            // Negative length creates array index runtime exception
            if (userCommand.Length < 2)
            {
                throw (new InsufficientArgumentsException("info command required at least one argument."));
            }

            bool boptionfound = false;
            for (int i = 0; i < InfoCommandOptions.Length; i++)
            {
                if (InfoCommandOptions[i].Equals(userCommand[1]))
                {
                    infoCmdArgs[0] = (InfoCommandType)i;
                    boptionfound = true;

                    if (userCommand.Length == 2)
                    {
                        break;
                    }
                    else
                    {
                        if (i == (int)InfoCommandType.info_registers)
                        {
                            if (ValidateRegisterName(userCommand[2]) == true)
                            {
                                infoCmdArgs[1] = (string)userCommand[2];
                            }
                            else
                            {
                                throw (new InvalidArgumentsException(userCommand[2] + " is not a valid register name." + "Allowed register names are " + "$pc, $sp, $fp, $ps"));
                            }
                            break;
                        }
                        else
                        {
                            
                            int argInt;
                            try
                            {
                                argInt = int.Parse(userCommand[2]);
                            }
                            catch
                            {
                                throw (new InvalidArgumentsException("argument " + userCommand[2] + " is not a valid argument."));
                            }
                            if (argInt <= 0)
                            {
                                throw (new InvalidArgumentsException("argument " + userCommand[2] + " must be a positive argument."));
                            }
                            infoCmdArgs[1] = argInt;
                            break;
                        }
                    }
                }
            }
            if (boptionfound == false)
            {
                throw (new InvalidArgumentsException("invalid option specified for info command."));
            }

            return infoCmdArgs; ;

        }
        private object[] ParseSetCommand(string commandName)
        {
            string[] userCommand;
            object[] setCmdArgs;
            Regex regexRemoveArrayIndexes;
            userCommand = commandName.Split(new char[] { ' ', '=' }, StringSplitOptions.RemoveEmptyEntries);
            regexRemoveArrayIndexes = new Regex("^[a-zA-Z\\\\:]*[0-9]*\\.[a-zA-Z]*$");

            //  "set variable" is the same as set command. Necos support "set variable" for compatibility with GDB
            if (userCommand.Length == 4 && userCommand[1] == "variable")
            {
                userCommand = (string[])Utils.RemoveFromArray(userCommand, 1, 1);
            }
            if (userCommand.Length > 3)
            {
                throw (new TooManyParametersException("set command takes two arguments."));
            }

            if (userCommand.Length < 2)
            {
                throw (new InsufficientArgumentsException("set command requires at least two arguments."));
            }
            SetCommandType uSetCmd = GetSetCommandType(userCommand[1]);
            if (uSetCmd != SetCommandType.Args && userCommand.Length < 3)
            {
                throw (new InsufficientArgumentsException("set command requires at least two arguments."));
            }
            // Invalid command followed by invalid argument should return invalid arguments exception instead of invalid command
            if (uSetCmd == SetCommandType.None)
            {
                throw (new InvalidArgumentsException("argument " + userCommand[1] + " is not a valid argument for set command."));
            }

            switch (uSetCmd)
            {
                case SetCommandType.LoggingMode:
                    setCmdArgs = new object[2];
                    if ((userCommand[2].Equals("ON", StringComparison.OrdinalIgnoreCase))
                        || (userCommand[2].Equals("OFF", StringComparison.OrdinalIgnoreCase)))
                    {
                        setCmdArgs[0] = uSetCmd;
                        setCmdArgs[1] = userCommand[2].ToUpper();
                    }
                    else if (regexRemoveArrayIndexes.IsMatch(userCommand[2]))
                    {
                        setCmdArgs[0] = SetCommandType.LoggingWithFileName;
                        setCmdArgs[1] = userCommand[2];
                    }
                    else
                    {
                        throw (new InvalidArgumentsException("Invalid argument " + userCommand[2]));
                    }
                    break;

                case SetCommandType.ConfirmMode:
                case SetCommandType.NewConsoleMode:
                    setCmdArgs = new object[2];
                    if ((userCommand[2].Equals("ON", StringComparison.OrdinalIgnoreCase))
                        || (userCommand[2].Equals("OFF", StringComparison.OrdinalIgnoreCase)))
                    {
                        setCmdArgs[0] = uSetCmd;
                        setCmdArgs[1] = userCommand[2].ToUpper();
                    }
                    else
                    {
                        throw (new InvalidArgumentsException("The possible arguments for " + userCommand[1] + " are ON or OFF"));
                    }
                    break;

                case SetCommandType.DisassemblyFlavor:
                    setCmdArgs = new object[2];
                    if ((userCommand[2].Equals("INTEL", StringComparison.OrdinalIgnoreCase))
                        || (userCommand[2].Equals("ATT", StringComparison.OrdinalIgnoreCase)))
                    {
                        setCmdArgs[0] = uSetCmd;
                        setCmdArgs[1] = userCommand[2].ToUpper();
                    }
                    else
                    {
                        throw (new InvalidArgumentsException("The possible arguments for " + userCommand[1] + " are INTEL or ATT"));
                    }
                    break;

                case SetCommandType.Args:
                    setCmdArgs = new object[2];
                    setCmdArgs[0] = SetCommandType.Args;
                    if (userCommand.Length > 2)
                    {
                        setCmdArgs[1] = userCommand[2];
                    }
                    else
                    {
                        setCmdArgs[1] = null;
                    }
                    break;

                case SetCommandType.AnnotatationLevel:
                    setCmdArgs = new object[2];
                    int iValue;
                    try
                    {
                        iValue = int.Parse(userCommand[2]);
                    }
                    catch
                    {
                        throw (new InvalidArgumentsException("argument " + userCommand[2] + " must be a positive integer."));
                    }
                    if ((iValue < 0) || (iValue >= 3))
                    {
                        throw (new InvalidArgumentsException("allowed annotation levels are 0, 1 and 2 only."));
                    }
                    setCmdArgs[0] = SetCommandType.AnnotatationLevel;
                    setCmdArgs[1] = iValue;

                    break;

                case SetCommandType.SetVariableValue:
                    setCmdArgs = new object[userCommand.Length];
                    setCmdArgs[0] = SetCommandType.SetVariableValue;
                    Array.Copy(userCommand, 1, setCmdArgs, 1, userCommand.Length - 1);
                    break;
                default:
                    setCmdArgs = null;
                    break;
            }
            return setCmdArgs;
        }
        /// <summary>
        /// This function parses the print/inspect command.
        /// </summary>
        /// <param name="commandName">The command to be parsed</param>
        /// <returns>object array containing the parsed arguments.</returns>
        private object[] ParsePrintCommand(string commandName)
        {
            string[] userCommand;
            object[] printCommandArgs;

            userCommand = commandName.Split(new char[] { ' ', '/' });

            Regex regexRemoveArrayIndexes = new Regex("(^[a-zA-Z_]*)[0-9]*(\\.|\\->)*[a-zA-Z0-9]*$");
            if (userCommand.Length > 3)
            {
                throw (new TooManyParametersException("print command required only one argument."));
            }
            if (userCommand.Length < 2)
            {
                throw (new InsufficientArgumentsException("print command required at least one argument."));
            }
            string[] args;
            if (userCommand.Length == 2)
            {
                args = userCommand[1].Split(new char[] { '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                args = userCommand[2].Split(new char[] { '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
            }
            if (args.Length == 1)
            {
                if (regexRemoveArrayIndexes.IsMatch(userCommand[userCommand.Length - 1]))
                {
                    // print command without any array index
                    printCommandArgs = new Object[2];
                    if (userCommand.Length == 2)
                    {
                        printCommandArgs[0] = PrintValueDisplayMode.SignedDecimal;
                    }
                    else
                    {
                        printCommandArgs[0] = GetPrintFormatType(userCommand[1]);
                    }
                    printCommandArgs[1] = userCommand[userCommand.Length - 1];
                }
                else
                {
                    throw (new InvalidArgumentsException("Invalid Argument " + userCommand[1]));
                }
            }
            else if (args.Length > 2)
            {
                throw (new InvalidArgumentsException("Invalid argument " + userCommand[1]));
            }
            else
            {
                // print command with array index
                try
                {
                    printCommandArgs = new object[3];
                    if (userCommand.Length == 2)
                    {
                        printCommandArgs[0] = PrintValueDisplayMode.SignedDecimal;
                    }
                    else
                    {
                        printCommandArgs[0] = GetPrintFormatType(userCommand[1]);
                    }
                    printCommandArgs[1] = args[0];
                    int argIndex = Convert.ToInt32(args[1]);
                    printCommandArgs[2] = argIndex;
                }
                catch
                {
                    throw (new InvalidArgumentsException("Invalid index  " + args[1] + "  specified."));
                }
            }
            return printCommandArgs;
        }
        private object[] ParseXCommand(string commandName)
        {
            string[] userCommand;
            object[] xCommandArgs;

            string strAddress;
            int iDisplayRange;
            int iAddress = 0;
            DisplayUnitSize uDisplayUnitSize;
            PrintValueDisplayMode uDisplayMode;

            userCommand = commandName.Split(new char[] { ' ', '/' });
            xCommandArgs = new object[4];


            if (userCommand.Length > 3)
            {
                throw (new TooManyParametersException("x command takes only one argument."));
            }
            else if (userCommand.Length < 2)
            {
                throw (new InsufficientArgumentsException("x command requires at least one argument."));
            }
            else
            {
                if (userCommand.Length == 2)
                {
                    strAddress = userCommand[1];
                    xCommandArgs[0] = 1;
                    xCommandArgs[1] = DisplayUnitSize.TwoBytes;
                    xCommandArgs[2] = PrintValueDisplayMode.SignedDecimal;
                }
                else
                {
                    strAddress = userCommand[2];
                    if (userCommand[1].Length < 2)
                    {
                        throw new InvalidArgumentsException("Invalid argument " + userCommand[1]);
                    }
                    uDisplayUnitSize = GetUnitSize(userCommand[1].Substring(userCommand[1].Length - 1, 1));
                    if (uDisplayUnitSize == DisplayUnitSize.InvalidUnitSize)
                    {
                        throw (new InvalidArgumentsException("Unit size can be only one of b(byte),h(half word),w(word),g(giant word)"));
                    }
                    uDisplayMode = GetPrintFormatType(userCommand[1].Substring(userCommand[1].Length - 2, 1));
                    if (uDisplayMode == PrintValueDisplayMode.InvalidDisplayMode)
                    {
                        throw (new InvalidArgumentsException("Print format can be only one of d(signed decimal), u(unsigned decimal),x(hexadecimal),t(binary)"));
                    }
                    try
                    {
                        iDisplayRange = userCommand[1].Length > 2 ? int.Parse(userCommand[1].Substring(0, userCommand[1].Length - 2)) : 1;
                    }
                    catch (Exception e)
                    {
                        throw new InvalidArgumentsException("Invalid argument " + userCommand[1]);
                    }

                    xCommandArgs[0] = iDisplayRange;
                    xCommandArgs[1] = uDisplayUnitSize;
                    xCommandArgs[2] = uDisplayMode;
                }
                try
                {
                    if (strAddress.StartsWith("0x"))
                    {
                        iAddress = int.Parse(strAddress.Substring(2), NumberStyles.AllowHexSpecifier);
                    }
                    else
                    {
                        iAddress = int.Parse(strAddress, NumberStyles.AllowHexSpecifier);
                    }
                }
                catch
                {
                    throw (new InvalidArgumentsException("x command required a hexadecimal address to be specified."));
                }
                xCommandArgs[3] = iAddress;
                return xCommandArgs;
            }
        }

        #endregion

        #region " -Execute Command Methods- "

        /// <summary>
        /// This function finishes debugger execution. It kills the child application process and also does some
        /// cleanup for temporary internal variables.
        /// </summary>
        /// <param name="quitCommandParameters">arguments passed to the quit command</param>
        /// <param name="quitCommandOutput">string[] out parameter. always returns null. dummy to maintain consistency between all clicommands funcs</param>
        /// <returns>string containing the command name</returns>
        private String ExecuteQuitCommand(object[] quitCommandParameters, out string[] quitCommandOutput)
        {
            String strCommandName = "quit";
            if (quitCommandParameters != null)
            {
                throw (new InvalidArgumentsException("Quit command does not take any argument"));
            }

            quitCommandOutput = null;

            //delete the display variables table and re-initialize it, so that
            //undisplay commands will not confuse with the un-quit display variables.
            if (m_XmlHandler != null)
            {
                m_XmlHandler.ClearAllTables();
                DeleteDisplayVariable(-1);
                m_breakpointInfo.Clear();
            }
            m_dllInterface.InvokeDone();
            GlobalProperties.FileLoaded = false;
            GlobalProperties.IsProgramRunning = false;
            return (strCommandName);
        }
        /// <summary>
        /// This function is used by run command or start command to resume necos execution. Also used by 
        /// next, step and continue commands to resume running NECOS application.
        /// </summary>
        /// <param name="runCommandParameters">arguments passed to the run command</param>
        /// <param name="runCommandOutput">string[] out parameter. always returns null. dummy to maintain consistency between all clicommands funcs</param>
        /// <returns>string containing the command name</returns>
        private String ExecuteRunCommand(object[] runCommandParameters, out string[] runCommandOutput)
        {
            String strCommandName = "run";
            if (GlobalProperties.FileLoaded == false)
            {
                throw (new ApplicationException("No symbol table is loaded. Use the file command."));
            }
            if (runCommandParameters != null)
            {
                throw (new InvalidArgumentsException("Run command does not take any argument"));
            }

            runCommandOutput = null;

            GlobalProperties.PrintOutputWithoutAnnotation("Starting program: " + m_RunningProgram);
            if ((GlobalProperties.AnnotationLevel == 2) || (GlobalProperties.AnnotationLevel == 3))
            {
                GlobalProperties.PrintOutput("starting");
            }
            m_dllInterface.InvokeReset();
            GlobalProperties.IsProgramRunning = true;
            if (GlobalProperties.RunToAddr != 0)
            {
                m_dllInterface.InvokeRun(RunMode.NVM_RUNTO, GlobalProperties.RunToAddr, GlobalProperties.RunToSize);
                GlobalProperties.RunToAddr = 0;
            }
            else
            {
                m_dllInterface.InvokeRun(RunMode.NVM_RUNB, 0, 0);
            }
            return (strCommandName);
        }
        /// <summary>
        /// This function gets executed for the debugger command 'next'. This function resumes 
        /// NECOS application execution and lets the application execute without stepping 
        /// into functions that are present in this line.
        /// </summary>
        /// <param name="nextCommandParameters">arguments passed to the next command</param>
        /// <param name="nextCommandOutput">string[] out parameter. always returns null. dummy to maintain consistency between all clicommands funcs</param>
        /// <returns>string containing the command name</returns>
        private String ExecuteNextCommand(object[] nextCommandParameters, out string[] nextCommandOutput)
        {
            String strCommandName = "next";

            if (GlobalProperties.FileLoaded == false)
            {
                throw (new ApplicationException("No symbol table is loaded. Use the file command."));
            }
            if (GlobalProperties.IsProgramRunning == false)
            {
                throw (new ApplicationException("No program is currently running. Use the run command."));
            }		

            if (CurrAppStatus != AppStatusEvent.errNVMBreakpoint)
            {
                throw (new ApplicationException("Invalid command while application is running."));
            }

            int nCurrAppPC;
            GlobalProperties.SourceLineInstructionInfo sourceInstructionInfo;
            nextCommandOutput = new string[] { "" };

            if ((GlobalProperties.AnnotationLevel == 2) || (GlobalProperties.AnnotationLevel == 3))
            {
                GlobalProperties.PrintOutput("starting");
            }
            nCurrAppPC = m_dllInterface.InvokeGetAppPC();
            sourceInstructionInfo = m_XmlHandler.GetSourceLineFromPC(nCurrAppPC);
            m_dllInterface.InvokeRun(RunMode.NVM_STEPOVER, sourceInstructionInfo.CodeAddress, sourceInstructionInfo.CodeSize);
            return (strCommandName);
        }
        /// <summary>
        /// This function gets executed for the debugger command 'step'. This function resumes NECOS 
        /// application execution and lets the execution stop after one execution step.
        /// </summary>
        /// <param name="nextCommandParameters">arguments passed to the step command</param>
        /// <param name="nextCommandOutput">string[] out parameter. always returns null. dummy to maintain consistency between all clicommands funcs</param>
        /// <returns>string containing the command name</returns>
        private String ExecuteStepCommand(object[] nextCommandParameters, out string[] nextCommandOutput)
        {
            String strCommandName = "step";

            if (GlobalProperties.FileLoaded == false)
            {
                throw (new ApplicationException("No symbol table is loaded. Use the file command."));
            }
            if (GlobalProperties.IsProgramRunning == false)
            {
                throw (new ApplicationException("No program is currently running. Use the run command."));
            }

            if (CurrAppStatus != AppStatusEvent.errNVMBreakpoint)
            {
                throw (new ApplicationException("Invalid command while application is running."));
            }

            int nCurrAppPC;
            GlobalProperties.SourceLineInstructionInfo sourceInstructionInfo;
            nextCommandOutput = new string[] { "" };

            nCurrAppPC = m_dllInterface.InvokeGetAppPC();
            sourceInstructionInfo = m_XmlHandler.GetSourceLineFromPC(nCurrAppPC);
            m_dllInterface.InvokeRun(RunMode.NVM_STEPINSIDE, sourceInstructionInfo.CodeAddress, sourceInstructionInfo.CodeSize);
            return (strCommandName);
        }
        /// <summary>
        /// This function gets executed for the debugger command 'finish'. This function resumes NECOS 
        /// application execution and lets the execution stop after the frame is unrolled.
        /// </summary>
        /// <param name="nextCommandParameters">arguments passed to the finish command</param>
        /// <param name="nextCommandOutput">string[] out parameter. always returns null. dummy to maintain consistency between all clicommands funcs</param>
        /// <returns>string containing the command name</returns>
        private String ExecuteFinishCommand(object[] finishCommandParameters, out string[] finishCommandOutput)
        {
            String strCommandName = "finish";
            if (GlobalProperties.FileLoaded == false)
            {
                throw (new ApplicationException("No symbol table is loaded. Use the file command."));
            }
            if (GlobalProperties.IsProgramRunning == false)
            {
                throw (new ApplicationException("No program is currently running. Use the run command."));
            }
            if (finishCommandParameters != null)
            {
                throw (new InvalidArgumentsException("finish command does not take any arguments."));
            }

            int nCurrAppPC;
            GlobalProperties.FunctionInfo[] currFunctionInfo;
            finishCommandOutput = new string[] { "" };

            nCurrAppPC = m_dllInterface.InvokeGetAppPC();
            currFunctionInfo = m_XmlHandler.GetFunctionDetails(nCurrAppPC);

            //If already paused in main or pc isn't in a function (unreliable) then pause immediately
            if (CurrAppStatus != AppStatusEvent.errNVMBreakpoint || currFunctionInfo.Length < 1)
            {
                m_dllInterface.InvokeRun(RunMode.NVM_PAUSE, 0, 0);
            }
            else
            {
                m_dllInterface.InvokeRun(RunMode.NVM_STEPOVER, currFunctionInfo[0].CodeAddress, currFunctionInfo[0].CodeSize);
            }
            return (strCommandName);
        }
        /// <summary>
        /// This function contains the method that is executed when the debugger command 'continue' is given.
        /// This fucntion resumes execution of the NECOS application.
        /// </summary>
        /// <param name="continueCommandParameters">arguments passed to the continue command</param>
        /// <param name="continueCommandOutput">string[] out parameter. always returns null. dummy to maintain consistency between all clicommands funcs</param>
        /// <returns>string containing the command name</returns>
        private String ExecuteContinueCommand( object[] continueCommandParameters, out string[] continueCommandOutput)
        {
            String commandName = "continue";

            if (GlobalProperties.FileLoaded == false)
            {
                throw (new ApplicationException("No symbol table is loaded. Use the file command."));
            }

            if (continueCommandParameters != null)
            {
                throw (new InvalidArgumentsException("Continue command does not take any argument"));
            }

            continueCommandOutput = new string[] { "" };

            //When the continue command is called when there is no program started, the continue command has to
            //act like the run command by starting the program first.
            if (GlobalProperties.IsProgramRunning == false)
			{
				GlobalProperties.PrintOutputWithoutAnnotation("Starting program: " + m_RunningProgram);
				if ((GlobalProperties.AnnotationLevel == 2) || (GlobalProperties.AnnotationLevel == 3))
				{
					GlobalProperties.PrintOutput("starting");
				}
				m_dllInterface.InvokeReset ();
				GlobalProperties.IsProgramRunning = true;
            }
			if (GlobalProperties.RunToAddr != 0)
			{
				m_dllInterface.InvokeRun (RunMode.NVM_RUNTO, GlobalProperties.RunToAddr, GlobalProperties.RunToSize);
				GlobalProperties.RunToAddr = 0;
			}
			else
			{
				m_dllInterface.InvokeRun (RunMode.NVM_RUNB, 0, 0);
			}		
            return (commandName);
        }
        /// <summary>
        /// This function executes the backtrace debugger command. This functions calls the method to
        /// get the stack trace and parses it to get the values of parameters that are associated with
        /// the functions.
        /// </summary>
        /// <param name="backtraceCommandParameters">arguments passed to the backtrace command</param>
        /// <param name="backtraceCommandOutput">string[] out parameter. The output of the backtrace command</param>
        /// <returns>string containing the command name</returns>
        private String ExecuteBacktraceCommand(object[] backtraceCommandParameters, out string[] backtraceCommandOutput)
        {
            String commandName = "backtrace";
            
            string fStr = "";

            ArrayList frameArrList = new ArrayList();
            if (GlobalProperties.FileLoaded == false)
            {
                throw (new ApplicationException("No symbol table is loaded. Use the file command."));
            }
            if (GlobalProperties.IsProgramRunning == false)
            {
                throw (new ApplicationException("No program is currently running. Use the run command."));
            }
            if ((backtraceCommandParameters != null) && (backtraceCommandParameters.Length > 1))
            {
                throw (new InvalidArgumentsException("Backtrace command does not take any arguments."));
            }
            //stack trace count is the number of times a function was called in the application at the time execution is currently stopped.
            int iStackTraceCount;
            int[] currAppPC;
            int[] currAppFP;
            iStackTraceCount = m_dllInterface.InvokeGetBacktrace(out currAppPC, out currAppFP);

            for (int i = 0; i < iStackTraceCount; i++)
            {
                GlobalProperties.SourceLineInstructionInfo currSourceLCTInfo;
                if (i > 0)
                {
                    // current pc is pushed is in the frame at index 1
                    // need to sutract one to get the correct entry in source file
                    currSourceLCTInfo = m_XmlHandler.GetSourceLineFromPC(currAppPC[i] - 1);
                    
                }
                else
                {
                    currSourceLCTInfo = m_XmlHandler.GetSourceLineFromPC(currAppPC[i]);
                }
                if (currSourceLCTInfo.MethodName != null)
                {
                    GlobalProperties.VariableInfo[] methodParams;
                    methodParams = m_XmlHandler.GetFunctionParameters(currSourceLCTInfo.CodeAddress);

                    //First print the frame number, function name and parameters passed to the function
					if (GlobalProperties.AnnotationLevel >= 2)
					{
						fStr = fStr + GlobalProperties.AnnotationString + "frame-begin " + i + " 0x"+currAppPC[i].ToString("X") + "\n";
						fStr = fStr + "#"+i;
						fStr = fStr + "\n" + GlobalProperties.AnnotationString + "frame-function-name\n";
						fStr = fStr + currSourceLCTInfo.MethodName;

                        fStr = fStr + "\n" + GlobalProperties.AnnotationString + "frame-args\n";
					}
					else
					{
						fStr = fStr + "#" + i + " 0x" + currAppPC[i].ToString ("x");
						fStr = fStr + " in " + currSourceLCTInfo.MethodName;
					}

					fStr = fStr + " (";
                    bool bFirstArg = true;
                    foreach (GlobalProperties.VariableInfo methodParam in methodParams)
                    {
                        if ((methodParam.Name != "RetVal") && (methodParam.Name != "this"))
                        {
                            GlobalProperties.VariableInfo param = (GlobalProperties.VariableInfo)methodParam;
                            if (!bFirstArg)
                            {
                                fStr += ", ";
                            }
                            bFirstArg = false;
                            if (GlobalProperties.AnnotationLevel >= 2)
                            {
                                fStr = fStr + "\n" + GlobalProperties.AnnotationString + "arg-begin\n";
                                fStr = fStr + param.Name;
                                fStr = fStr + "\n" + GlobalProperties.AnnotationString + "arg-name-end\n";
                                fStr = fStr + "=";
                                fStr = fStr + "\n" + GlobalProperties.AnnotationString + "arg-value -\n";
                                fStr = fStr + GetVarValueTextFromVInfo(param, PrintValueDisplayMode.SignedDecimal, currAppFP[i]);
                                fStr = fStr + "\n" + GlobalProperties.AnnotationString + "arg-end\n";
                            }
                            else
                            {
                                fStr = fStr + param.Name + " = ";
                                string paramText = this.GetVarValueTextFromVInfo(param, PrintValueDisplayMode.SignedDecimal, currAppFP[i]);
                                if (paramText.Length > 1000)
                                {
                                    fStr += "{...}";
                                }
                                else
                                {
                                    fStr += paramText;
                                }
                            }
                        }
                    }
                    fStr += ")";

                    //print the filename and line number
                    if (GlobalProperties.AnnotationLevel >= 2)
                    {
                        fStr = fStr + "\n" + GlobalProperties.AnnotationString + "frame-source-begin\n";
                        fStr = fStr + " at";
                        fStr = fStr + "\n" + GlobalProperties.AnnotationString + "frame-source-file\n";
                        fStr = fStr + currSourceLCTInfo.SrcFileName;
                        fStr = fStr + "\n" + GlobalProperties.AnnotationString + "frame-source-file-end\n";
                        fStr = fStr + ":";
                        fStr = fStr + "\n" + GlobalProperties.AnnotationString + "frame-source-line\n";
                        fStr = fStr + currSourceLCTInfo.SrcRow.ToString();
                        fStr = fStr + "\n" + GlobalProperties.AnnotationString + "frame-source-end\n";
                        fStr = fStr + "\n" + GlobalProperties.AnnotationString + "frame-end\n";
                    }
					else
					{
						fStr = fStr + " at " + currSourceLCTInfo.SrcFileName + ":" + currSourceLCTInfo.SrcRow;
					}

                    frameArrList.Add(fStr);
                    fStr = "";
                }
            }
            backtraceCommandOutput = (string[])(frameArrList.ToArray(typeof(string)));

            return (commandName);
        }
        /// <summary>
        /// This function exectures the pwd command. It prints the current working directory.
        /// </summary>
        /// <param name="pwdCommandParameters">arguments passed to the pwd command</param>
        /// <param name="pwdCommandOutput">string[] out parameter. always returns null. dummy to maintain consistency between all clicommands funcs</param>
        /// <returns>string containing the command name</returns>
        private String ExecutePwdCommand(object[] pwdCommandParameters, out string[] pwdCommandOutput)
        {
            String strCommandName = "pwd";
            if (pwdCommandParameters != null)
            {
                throw (new InvalidArgumentsException("pwd command does not take any arguments."));
            }

            GlobalProperties.PrintOutputWithoutAnnotation("Working directory " + GlobalProperties.WorkingDirectory);
            pwdCommandOutput = null;
            return (strCommandName);
        }
        /// <summary>
        /// This function contains the implementation of the cd debugger command. This function 
        /// changes the current working directory to the given directory.
        /// </summary>
        /// <param name="cdCommandParameters">arguments passed to the cd command</param>
        /// <param name="cdCommandOutput">string[] out parameter. always returns null. dummy to maintain consistency between all clicommands funcs</param>
        /// <returns>string containing the command name</returns>
        private String ExecuteCdCommand(object[] cdCommandParameters, out string[] cdCommandOutput)
        {
            String strCommandName = "cd";
            if (GlobalProperties.FileLoaded == true)
            {
                //cd command can only executed before starting a program, as changing cd changes file to be debugged
                throw (new UndefinedErrorException("Working directory cannot be changed when a file is loaded for execution."));
            }
            if (cdCommandParameters.Length < 1)
            {
                throw (new InsufficientArgumentsException("cd command requires one argument."));
            }

            string destinationDirectory;
            if (cdCommandParameters.Length == 1)
            {
                destinationDirectory = cdCommandParameters[0] as string;
            }
            else
            {
                StringBuilder commandBuider = new StringBuilder();
                foreach (object o in cdCommandParameters)
                {
                    commandBuider.Append(o as string);
                    commandBuider.Append(" ");
                }
                commandBuider.Replace("\"", "");
                destinationDirectory = commandBuider.ToString().Trim();
            }
            destinationDirectory = destinationDirectory.Replace(@"\\", @"\");

            string strTemp = destinationDirectory;
            destinationDirectory = strTemp.TrimEnd(new char[] { '\\' });

            destinationDirectory = destinationDirectory.ToUpper();

            if (Directory.Exists(destinationDirectory) == true)
            {
                GlobalProperties.WorkingDirectory = destinationDirectory;
                GlobalProperties.PrintOutputWithoutAnnotation("Working Directory " + GlobalProperties.WorkingDirectory);

                cdCommandOutput = null;
            }
            else
            {
                destinationDirectory = GlobalProperties.WorkingDirectory + "\\" + destinationDirectory;
                if (Directory.Exists(destinationDirectory) == true)
                {
                    GlobalProperties.WorkingDirectory = destinationDirectory;
                    GlobalProperties.PrintOutputWithoutAnnotation("Working Directory " + GlobalProperties.WorkingDirectory);
                    cdCommandOutput = null;
                }
                else
                {
                    throw (new InvalidArgumentsException("Path specified cannot be found."));
                }
            }
            return (strCommandName);
        }
        /// <summary>
        /// This function executes the file command of the debugger. This function loads the symbols
        /// of the NECOS application along with thread natives when the application is loaded in
        /// this function.
        /// </summary>
        /// <param name="fileCommandParameters">arguments passed to the file command</param>
        /// <param name="fileCommandOutput">string[] out parameter. always returns null. dummy to maintain consistency between all clicommands funcs</param>
        /// <returns>string containing the command name</returns>
        private String ExecuteFileCommand(object[] fileCommandParameters, out string[] fileCommandOutput)
        {
            String strCommandName = "file";
            if (GlobalProperties.FileLoaded == true)
            {
                throw (new ApplicationException("A file is already loaded for execution."));
            }
            string strInputFileArg;
            if (fileCommandParameters.Length == 1)
            {
                strInputFileArg = fileCommandParameters[0] as string;
                if (strInputFileArg.StartsWith("\""))
                {
                    strInputFileArg = strInputFileArg.Substring(1);
                }
                if (strInputFileArg.EndsWith("\""))
                {
                    strInputFileArg = strInputFileArg.Substring(0, strInputFileArg.Length - 1);
                }
                strInputFileArg = strInputFileArg.Trim();
            }
            else
            {
                StringBuilder fileCommandBuilder = new StringBuilder();
                foreach (object o in fileCommandParameters)
                {
                    fileCommandBuilder.Append(o as string);
                    fileCommandBuilder.Append(" ");
                }
                fileCommandBuilder.Replace("\"", string.Empty);

                strInputFileArg = fileCommandBuilder.ToString();
                strInputFileArg = strInputFileArg.Trim();
            }
            if (File.Exists(strInputFileArg) == false)
            {
                string strFilePath = strInputFileArg;

                strInputFileArg = GlobalProperties.WorkingDirectory + "\\" + strInputFileArg;
                if (File.Exists(strInputFileArg) == false)
                {
                    GlobalProperties.PrintOutputWithoutAnnotation("No such file or Directory : " + strFilePath);
                    fileCommandOutput = new string[0];
                    return (strCommandName);
                }
            }
            
            // if the file has to be read then, corresponding symbols also have to be read 
            string symbolFileName = strInputFileArg;
            symbolFileName = symbolFileName + ".sym";
            bool bFileOpened;
            bFileOpened = true;
            if (GlobalProperties.StartedBySim == false)
			{
				if (File.Exists(symbolFileName))
				{
					GlobalProperties.PrintOutputWithoutAnnotation("Reading symbols from file " + symbolFileName + "...");
					bFileOpened = LoadSymbolFile(symbolFileName);
				}
				else
				{
					GlobalProperties.PrintOutputWithoutAnnotation("No such file or Directory : " + symbolFileName);
					fileCommandOutput = new string[0];
					return (strCommandName);
				}
			}
            if (bFileOpened == false) 
            {
                throw (new UndefinedErrorException("SYM file " + symbolFileName + " cannot be loaded for debugging."));
            }

            //execute actual ReadNVMFile method only if symbol file is successfully read
            GlobalProperties.WriteToSoftwareLogFile("Call to C Dll : InvokeLoadBin(" + strInputFileArg + ")");
            bFileOpened = m_dllInterface.InvokeLoadBin(strInputFileArg);
            if (bFileOpened == false)
            {
                throw (new UndefinedErrorException("BIN file " + strInputFileArg + " cannot be loaded for debugging."));
            }
            m_XmlHandler = GetXmlHandlerForThread(m_dllInterface.InvokeGetThreadID());
            GlobalProperties.FileLoaded = true;

            //After file is loaded, the current working directory will be 
            //set as the path of the last loaded binary file. once we load 
            //the bin file, nvmfilename contains only the filename, but the 
            //workingdirectory path. to set the working directory the path
            //that is removed has to be put back
            int index = symbolFileName.LastIndexOf("\\");
            if (index != -1)
            {
                string workingNVMDirectory = symbolFileName.Substring(0, index);
                if (workingNVMDirectory.EndsWith("\\"))
                {
                    workingNVMDirectory = workingNVMDirectory.Substring(0, workingNVMDirectory.Length - 1);
                }
                GlobalProperties.WorkingDirectory = workingNVMDirectory;
                GlobalProperties.WorkingDirectory = GlobalProperties.WorkingDirectory.Replace(@"\\", @"\");
                m_RunningProgram = strInputFileArg;
            }
            else
            {
                m_RunningProgram = GlobalProperties.WorkingDirectory + "\\";
                m_RunningProgram += strInputFileArg;
            }

            GlobalProperties.PrintOutputWithoutAnnotation("done.");
            fileCommandOutput = new string[2] { "frames-invalid", 
                                                "breakpoints-invalid"};
            return (strCommandName);
        }
        #endregion
    }
}
