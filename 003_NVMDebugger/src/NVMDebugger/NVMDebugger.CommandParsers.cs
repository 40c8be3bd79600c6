/*
 * Turns debugger command lines (enable, disable, breakpoint, info, set, print, x) into object
 * arrays whose first element is usually an enum value that names the variant the executor should
 * run. It also keeps the breakpoint table m_breakpointInfo, the watch list WatchList and its
 * counter WatchIndex, and the running BreakpointCount. Table edits take effect in the target only
 * after AddAllBreakpoints clears the native breakpoints through m_dllInterface and pushes every
 * enabled row again. PerformBreakpointOperation and AddBreakpoint do this; the static Delete,
 * Enable and Disable methods only edit the table. Thread listing and value display also query the
 * native interface, and expression evaluation goes through TMyExprEvaluator.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Diagnostics;
using System.Resources;
using System.Text.RegularExpressions;
using LandeTec;

namespace NVMDebugger
{
    internal partial class NVMDebugger
    {
        #region Commands

        #endregion
        #region Command Arguments Parsers
        /// <summary>
        /// Returns null for a bare "enable", one string for "enable 3" and two strings for "enable
        /// a b". Four or more words throw. The words are passed on as raw strings, so number
        /// checking happens later.
        /// </summary>
        private object[] ParseEnableCommand(string commandName)
        {
            // Splitting on a single space keeps empty entries, so "enable  3" yields ["enable",
            // "", "3"] and comes back as { "", "3" }.
            string[] arguments = commandName.Split(' ');
            if (arguments.Length > 3)
            {
                throw new TooManyParametersException("enable command can take at most two parameters.");
            }
            else if (arguments.Length == 1)
            {
                return null;
            }
            else if (arguments.Length == 2)
            {
                return new object[] { arguments[1] };
            }
            else
            {
                return new object[] { arguments[1], arguments[2] };
            }
        }

        /// <summary>
        /// Works the same way as ParseEnableCommand: null with no arguments, otherwise one or two
        /// raw strings, and an exception for more than two.
        /// </summary>
        private object[] ParseDisableCommand(string commandName)
        {
            string[] arguments = commandName.Split(' ');
            if (arguments.Length > 3)
            {
                throw new TooManyParametersException("disable command can take at most two parameters.");
            }
            else if (arguments.Length == 1)
            {
                return null;
            }
            else if (arguments.Length == 2)
            {
                return new object[] { arguments[1] };
            }
            else
            {
                return new object[] { arguments[1], arguments[2] };
            }
        }

        /// <summary>
        /// Classifies the target of a breakpoint command. With one word it can be a relative or
        /// absolute line, a "*address", "file:line" or a function name. With several words the text
        /// is treated as a file path that contains spaces, followed by ":line". Element 0 of the
        /// result is always a BreakpointCommandType, and the elements after it depend on that type.
        /// </summary>
        private object[] ParseBreakpointCommand(string commandName)
        {
            String[] arguments =  commandName.Split(' ');
            int lineNo,address;
            String fileName;
            object[] parameters;
            Regex lineNoMatch, neglineNoMatch, absLineNoMatch;
            String[] tokens;
            string completeString, fileAndFunctionNameString, functionNameString;
            StringBuilder sb;
            int index;
            StringBuilder functionCallWithParenthesis;
            // A bare "breakpoint" has no target and is rejected before any parsing.
            if (arguments.Length < 2)
            {
                throw new InsufficientArgumentsException("breakpoint command requires at least one argument.");
            }

            if (arguments.Length == 2)
            {
                // The three patterns are tried in order, so a leading '+' or '-' is caught before
                // the plain-digit test. "+5" gives RelativeForwardLineNo with 5, and "-5" gives
                // RelativeBackwardLineNo with 5; the sign lives in the type, not in the number.
                lineNoMatch = new Regex(@"^\+{1}[0-9]{1,10}$");
                neglineNoMatch = new Regex(@"^\-{1}[0-9]{1,10}$");
                absLineNoMatch = new Regex(@"^\d{1,10}$");
                // Quotes around a single argument are stripped before matching, so "\"12\"" is
                // handled like 12.
                arguments[1] = arguments[1].Trim('"');
                if (lineNoMatch.IsMatch(arguments[1]))
                {
                    parameters = new object[2];
                    parameters[0] = BreakpointCommandType.RelativeForwardLineNo;
                    lineNo = Convert.ToInt32(arguments[1].Substring(1));
                    parameters[1] = lineNo;
                }
                else if (neglineNoMatch.IsMatch(arguments[1]))
                {
                    parameters = new object[2];
                    parameters[0] = BreakpointCommandType.RelativeBackwardLineNo;
                    lineNo = Convert.ToInt32(arguments[1].Substring(1));
                    parameters[1] = lineNo;
                }
                else if (absLineNoMatch.IsMatch(arguments[1]))
                {
                    // A bare line number is tied to the current source file when one is known,
                    // which turns it into the file-plus-line form with CurrSrcFile in slot 1.
                    if (GlobalProperties.CurrSrcFile == null)
                    {
                        parameters = new object[2];
                        parameters[0] = BreakpointCommandType.AbsoluteLineNo;
                        lineNo = Convert.ToInt32(arguments[1]);
                        parameters[1] = lineNo;
                    }
                    else
                    {
                        parameters = new object[3];
                        parameters[0] = BreakpointCommandType.FileNameWithAbsoluteLineNo;
                        lineNo = Convert.ToInt32(arguments[1]);
                        parameters[2] = lineNo;
                        parameters[1] = GlobalProperties.CurrSrcFile;
                    }
                }
                else if (arguments[1].StartsWith("*"))
                {
                    try
                    {
                        address = Convert.ToInt32(arguments[1].Substring(1));
                    }
                    catch (Exception)
                    {
                        throw new InvalidArgumentsException("Invalid argument " + arguments[1]);
                    }                   
                    parameters = new object[2];
                    parameters[0] = BreakpointCommandType.Address;
                    parameters[1] = address;
                }
                else
                {
                    try
                    {
                        // Splitting on ':' tells the cases apart by count. "C:\src\a.c:10" gives
                        // three tokens, and the first two are joined back into the drive path.
                        // "a.c:10" gives two tokens, and "main" gives one, which is taken as a
                        // function name.
                        tokens = arguments[1].Split(':');
                        if (tokens.Length > 3)
                        {
                            throw new TooManyParametersException("breakpoint command takes only one argument.");
                        }
                        else if (tokens.Length == 3)
                        {
                            fileName = tokens[0] + ':' + tokens[1];
                            lineNo = Convert.ToInt32(tokens[2]);
                            parameters = new object[3];
                            parameters[0] = BreakpointCommandType.FileNameWithAbsoluteLineNo;
                            parameters[1] = fileName;
                            parameters[2] = lineNo;
                        }
                        else if (tokens.Length == 2)
                        {
                            fileName = tokens[0];
                            lineNo = Convert.ToInt32(tokens[1]);
                            parameters = new object[3];
                            parameters[0] = BreakpointCommandType.FileNameWithAbsoluteLineNo;
                            parameters[1] = fileName;
                            parameters[2] = lineNo;
                        }
                        else
                        {
                            parameters = new object[2];
                            parameters[0] = BreakpointCommandType.FunctionName;
                            parameters[1] = arguments[1];
                        }
                    }

                    catch
                    {
                        throw new InvalidArgumentsException("Invalid command passed to breakpoint command.");
                    }                    
                }
            }
            else
            {
                // The multi-word form always yields FileNameWithAbsoluteLineNo, with the path in
                // slot 1 and the line in slot 2.
                parameters = new object[3];
                parameters[0] = BreakpointCommandType.FileNameWithAbsoluteLineNo;
                // First word is the command name, which is "breakpoint"
                sb = new StringBuilder();
                // The words are joined with single spaces and leave a trailing space. For
                // breakpoint "C:\My Files\a.c:42" the words "\"C:\My" and "Files\a.c:42\"" become
                // "\"C:\My Files\a.c:42\" ".
                for (int argIndex = 1; argIndex < arguments.Length; argIndex++)
                {
                    sb.Append(arguments[argIndex]);
                    sb.Append(" ");
                }

                completeString = sb.ToString();
                functionCallWithParenthesis = new StringBuilder(completeString);
                // Every double quote is removed from the joined text, which leaves "C:\My
                // Files\a.c:42 " in the example.
                functionCallWithParenthesis.Replace("\"", string.Empty);
                completeString = functionCallWithParenthesis.ToString();
                // The split is at the last colon, so a drive colon stays in the file part: the
                // example gives "C:\My Files\a.c" and "42 ".
                index = completeString.LastIndexOf(':');
                if (index == -1)
                {                    
                    throw new InvalidArgumentsException("invalid argument passed to breakpoint command.");                    
                }

                fileAndFunctionNameString = completeString.Substring(0, index);
                functionNameString = completeString.Substring(index + 1);

                try
                {
                    // int.Parse with its default style accepts leading and trailing white space,
                    // so the trailing space left by the join does not break "42 ".
                    lineNo = int.Parse(functionNameString);
                }
                catch
                {                   
                   throw new InvalidArgumentsException("Invalid argument passed to breakpoint command.");
                }
                parameters[1] = fileAndFunctionNameString;
                parameters[2] = lineNo;
            }

            return parameters;
        }

        /// <summary>
        /// Matches the first argument against InfoCommandOptions and stores its position, cast to
        /// InfoCommandType, in slot 0. The option list must stay in the same order as the enum.
        /// Slot 1 stays null when no third word is given.
        /// </summary>
        private object[] ParseInfoCommand(string commandName)
        {
            string[] arguments = commandName.Split(' ');
            int numFrames;
            bool commandFound;
            object[] parameters = new object[2];
            if (arguments.Length > 3)
            {
                throw new TooManyParametersException("info command can take at most 2 arguments.");
            }
            else if (arguments.Length < 2)
            {
                throw new InsufficientArgumentsException("info command required at least one argument.");
            }

            commandFound = false;
            for (int index = 0; index < InfoCommandOptions.Length; index++)
            {
                // The option match is exact and case-sensitive, unlike the case-insensitive
                // register check below.
                if (InfoCommandOptions[index].Equals(arguments[1]))
                {
                    parameters[0] = (InfoCommandType)index;
                    commandFound = true;
                    if (arguments.Length == 2)
                    {
                    }
                    else 
                    {
                        // For the registers option the extra word must be a known register name.
                        // For every other option it is read as a positive count, for example "info
                        // frame 3" puts 3 in slot 1.
                        if (index == (int)InfoCommandType.Registers)
                        {
                            if (ValidateRegisterName(arguments[2]))
                            {
                                parameters[1] = arguments[2];
                            }
                            else
                            {
                                throw new InvalidArgumentsException(arguments[2] + " is not a valid register name." +
                                    "Allowed register names are $pc, $sp, $fp, $ps");
                            }
                        }
                        else
                        {
                            try
                            {
                                numFrames = int.Parse(arguments[2]);
                            }
                            catch
                            {
                                throw new InvalidArgumentsException("argument " + arguments[2] + " is not a valid argument.");
                            }

                            // Zero and negative counts are rejected, so a count that reaches the
                            // caller is at least 1.
                            if (numFrames <= 0)
                            {
                                throw new InvalidArgumentsException("argument " + arguments[2] + " must be a positive argument.");
                            }
                            else
                            {
                                parameters[1] = numFrames;
                            }
                        }
                    }
                    break;
                }
            }

            if (!commandFound)
            {
                throw new InvalidArgumentsException("invalid option specified for info command.");
            }

            return parameters;
        }

        /// <summary>
        /// Breaks a set command into a SetCommandType plus its value. Both spaces and '=' separate
        /// tokens and empty entries are dropped, so "set confirm=off" and "set confirm off" give
        /// the same tokens.
        /// </summary>
        private object[] ParseSetCommand(string commandName)
        {
            String[] arguments = commandName.Split(new char[] { ' ', '=' }, StringSplitOptions.RemoveEmptyEntries);
            object[] parameters;
            // Accepted log file names are letters, backslashes and colons, then optional digits, a
            // dot and a letter-only extension. "C:\logs\out.txt" and "log1.txt" match, while
            // "my-log.txt" and "a1b.txt" do not.
            Regex sourceLocation = new Regex(@"^[a-zA-Z\\:]*[0-9]*\.[a-zA-Z]*$");
            int annotationLevel;
            SetCommandType setCommand;
            // When the second token is "variable" and at least four tokens exist, the array is
            // reshaped by Utils.ArrayPartialCopy before the type lookup.
            if (arguments.Length >= 4 && arguments[1] == "variable")
            {
                arguments = Utils.ArrayPartialCopy<String>(arguments, 1, 1);
            }

            if (arguments.Length < 2)
            {
                throw new InsufficientArgumentsException("set command requires at least one argument.");
            }

            // An unknown word comes back from GetSetCommandType as SetVariableValue, so "set count
            // = 5" is read as an assignment to count.
            setCommand = GetSetCommandType(arguments[1]);
            // Only "args" may appear without a value. Every other set option needs a third token.
            if (setCommand != SetCommandType.Args)
            {
                if (arguments.Length < 3)
                {
                    throw new InsufficientArgumentsException("set command requires at least two arguments.");
                }
            }

            if (setCommand == SetCommandType.None)
            {
                throw new InvalidArgumentsException("argument " + arguments[1] + " is not a valid argument for set command.");
            }
            switch (setCommand)
            {
                case SetCommandType.LoggingMode:
                    parameters = new object[2];
                    // ON and OFF are matched in any case and passed on in upper case. Any other
                    // word is taken as a log file name if it fits the pattern, and the type
                    // changes to LoggingWithFileName.
                    if ((arguments[2].Equals("ON", StringComparison.OrdinalIgnoreCase)) || (arguments[2].Equals("OFF", StringComparison.OrdinalIgnoreCase)))
                    {
                        parameters[0] = setCommand;
                        parameters[1] = arguments[2].ToUpper();
                    }
                    else
                    {
                        if (sourceLocation.IsMatch(arguments[2]))
                        {
                            parameters[0] = SetCommandType.LoggingWithFileName;
                            parameters[1] = arguments[2];
                        }
                        else
                        {
                            throw new InvalidArgumentsException("Invalid argument " + arguments[2]);
                        }
                    }
                    break;

                case SetCommandType.ConfirmMode:
                case SetCommandType.NewConsoleMode:
                    parameters = new object[2];
                    if ((arguments[2].Equals("ON", StringComparison.OrdinalIgnoreCase)) || (arguments[2].Equals("OFF", StringComparison.OrdinalIgnoreCase)))
                    {
                        parameters[0] = setCommand;
                        parameters[1] = arguments[2].ToUpper();
                    }
                    else
                    {
                        throw new InvalidArgumentsException("The possible arguments for " + arguments[1] + " are ON or OFF");
                    }
                    break;

                case SetCommandType.DisassemblyFlavor:
                    parameters = new object[2];
                    if ((arguments[2].Equals("INTEL", StringComparison.OrdinalIgnoreCase)) || (arguments[2].Equals("ATT", StringComparison.OrdinalIgnoreCase)))
                    {
                        parameters[0] = setCommand;
                        parameters[1] = arguments[2].ToUpper();
                    }
                    else
                    {
                        throw new InvalidArgumentsException("The possible arguments for " + arguments[1] + " are INTEL or ATT");
                    }
                    break;

                // Only the single token right after "args" is kept, and slot 1 is null when
                // nothing follows it.
                case SetCommandType.Args:
                    parameters = new object[2];
                    parameters[0] = SetCommandType.Args;
                    if (arguments.Length > 2)
                    {
                        parameters[1] = arguments[2];
                    }
                    else
                    {
                        parameters[1] = null;
                    }
                    break;
                case SetCommandType.AnnotatationLevel:
                    parameters = new object[2];                    
                    try
                    {
                        annotationLevel = int.Parse(arguments[2]);
                    }
                    catch
                    {
                        throw new InvalidArgumentsException("argument " + arguments[2] + " must be a positive integer.");
                    }

                    // Only 0, 1 and 2 are accepted. A negative number parses but is then rejected
                    // here.
                    if ((annotationLevel < 0) || (annotationLevel >= 3))
                    {
                        throw new InvalidArgumentsException("allowed annotation levels are 0, 1 and 2 only.");
                    }
                    else
                    {
                        parameters[0] = SetCommandType.AnnotatationLevel;
                        parameters[1] = annotationLevel;
                    }
                    break;

                // Slot 1 holds the variable name. Slot 2 starts as the next token but is replaced
                // by the raw text after the first '=' when one is present, so "set x = a b" gives
                // " a b" with its leading space, not just "a".
                case SetCommandType.SetVariableValue:
                    parameters = new object[3];
                    parameters[0] = SetCommandType.SetVariableValue;
                    parameters[1] = arguments[1];
                    parameters[2] = arguments[2];
                    int i = commandName.IndexOf("=");
                    if (i > 0)
                    {
                        parameters[2] = commandName.Substring(i + 1);
                    }
                    break;

                default:
                    parameters = null;
                    break;
            }

            return parameters;
        }

        /// <summary>
        /// Reads "print var", "print/fmt var" or an indexed form such as "print/x arr[3]". It
        /// returns the display mode and the name, plus an integer index when brackets are used.
        /// </summary>
        private object[] ParsePrintCommand(string commandName)
        {
            // Splitting on both ' ' and '/' turns "print/x v" into ["print", "x", "v"]. "print /x
            // v" gives four pieces because of the empty entry between ' ' and '/', and is rejected
            // as too many.
            string[] arguments = commandName.Split(new char[]{' ','/'});
            object[] parameters;
            Regex variableMatch = new Regex(@"(^[a-zA-Z_]*)[0-9]*(\.|\->)*[a-zA-Z0-9]*$");
            string[] tokens;
            int index;
            if (arguments.Length > 3)
            {
                throw new TooManyParametersException("print command required only one argument.");
            }
            else if (arguments.Length < 2)
            {
                throw new InsufficientArgumentsException("print command required at least one argument.");
            }

            if (arguments.Length == 2)
            {
                // Brackets split the target, so "arr[3]" becomes ["arr", "3"] and "arr" stays a
                // single token. Nested indexing such as "a[1][2]" gives three tokens and is
                // rejected below.
                tokens = arguments[1].Split(new char[] { '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
            }
            else
            {
                tokens = arguments[2].Split(new char[] { '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
            }

            if (tokens.Length == 1)
            {
                // The name pattern allows a letter or underscore prefix, digits and "." or "->"
                // member steps, so "p->next" and "rec.field" are accepted.
                if (variableMatch.IsMatch(arguments[arguments.Length - 1]))
                {
                    parameters = new object[2];                    
                    if (arguments.Length == 2)
                    {
                        // Without a format word the value is shown as signed decimal. Otherwise
                        // the word between '/' and the name is looked up with GetPrintFormatType.
                        parameters[0] = PrintValueDisplayMode.SignedDecimal;
                    }
                    else
                    {
                        parameters[0] = GetPrintFormatType(arguments[1]);
                    }

                    parameters[1] = arguments[arguments.Length - 1];
                }
                else
                {
                    throw new InvalidArgumentsException("Invalid Argument " + arguments[arguments.Length - 1]);
                }
            }
            else if (tokens.Length > 2)
            {
                throw new InvalidArgumentsException("Invalid argument " + arguments[1]);
            }
            else
            {
                // The catch covers a non-numeric index such as "arr[i]", which Convert.ToInt32
                // rejects.
                try
                {
                    parameters = new object[3];                    
                    if (arguments.Length == 2)
                    {
                        parameters[0] = PrintValueDisplayMode.SignedDecimal;
                    }
                    else
                    {
                        parameters[0] = GetPrintFormatType(arguments[1]);
                    }

                    parameters[1] = tokens[0];
                    index = Convert.ToInt32(tokens[1]);
                    parameters[2] = index;
                }
                catch
                {
                    throw new InvalidArgumentsException("Invalid index  " + tokens[1] + "  specified.");
                }
            }

            return parameters;
        }

        /// <summary>
        /// Reads an examine-memory command "x[/NFU] address" into four slots: unit count, unit
        /// size, display format and address.
        /// </summary>
        private object[] ParseXCommand(string commandName)
        {
            string[] arguments = commandName.Split(new char[]{' ','/'});
            object[] parameters;
            string numberOfUnitsAndhexAddress;
            int n;
            int hexAddress=0;
            DisplayUnitSize displayUnitSize;
            PrintValueDisplayMode displayFormat;
            parameters = new object[4];            
            if (arguments.Length > 3)
            {
                throw new TooManyParametersException("x command takes only one argument.");
            }
            else if (arguments.Length < 2)
            {
                throw new InsufficientArgumentsException("x command requires at least one argument.");
            }

            if (arguments.Length == 2)
            {
                numberOfUnitsAndhexAddress = arguments[1];
                // Plain "x addr" shows one two-byte unit in signed decimal.
                parameters[0] = 1;
                parameters[1] = DisplayUnitSize.TwoBytes;
                parameters[2] = PrintValueDisplayMode.SignedDecimal;
            }
            else
            {
                numberOfUnitsAndhexAddress = arguments[2];
                // The last character of the "/NFU" word is always the unit size. For "10dh" the
                // unit is "h" and the format is "d".
                displayUnitSize = GetUnitSize(arguments[1].Substring(arguments[1].Length - 1, 1));
                if (displayUnitSize == DisplayUnitSize.InvalidUnitSize)
                {
                    throw new InvalidArgumentsException("Unit size can be only one of b(byte),h(half word),w(word),g(giant word)");
                }
                // The format is the second-to-last character only when the word has at least two
                // characters, so "x/w addr" keeps signed decimal.
                displayFormat = arguments[1].Length < 2 ? PrintValueDisplayMode.SignedDecimal : GetPrintFormatType(arguments[1].Substring(arguments[1].Length - 2, 1));
                if (displayFormat == PrintValueDisplayMode.InvalidDisplayMode)
                {
                    throw new InvalidArgumentsException("Print format can be only one of d(signed decimal), u(unsigned decimal)," +
                                                        "x(hexadecimal),t(binary)");
                }
                try
                {
                    // Everything before the last two characters is the count, so "10dh" gives 10.
                    // A word of two characters or fewer means one unit, and a non-numeric prefix
                    // is rejected.
                    n = arguments[1].Length > 2 ? int.Parse(arguments[1].Substring(0, arguments[1].Length - 2)) : 1;
                }
                catch
                {
                    throw new InvalidArgumentsException("Invalid argument " + arguments[1]);
                }
                parameters[0] = n;
                parameters[1] = displayUnitSize;
                parameters[2] = displayFormat;
            }

            
            try
            {
                // The address is always read as hex, with or without a "0x" prefix: "0x1f00" and
                // "1f00" both give 7936, so "x/10dh 1f00" yields { 10, h-size, d-format, 7936 }.
                if (numberOfUnitsAndhexAddress.StartsWith("0x"))
                {
                    hexAddress = int.Parse(numberOfUnitsAndhexAddress.Substring(2), System.Globalization.NumberStyles.AllowHexSpecifier);
                }
                else
                {
                    hexAddress = int.Parse(numberOfUnitsAndhexAddress, System.Globalization.NumberStyles.AllowHexSpecifier);
                }
            }
            catch
            {
                throw new InvalidArgumentsException("x command required a hexadecimal address to be specified.");
            }
            parameters[3] = hexAddress;
            return parameters;
        } 
        #endregion
        #region BreakpointOperations
        /// <summary>
        /// Returns the number of an existing breakpoint with the same address and thread instead of
        /// adding a duplicate. Otherwise it appends an enabled row and pushes the whole table to
        /// the target. It returns -1 when the target cannot hold every enabled breakpoint.
        /// </summary>
        public long AddBreakpoint(int iThreadID, int address, string funcName, string fileName, int lineNumber)
        {
            // look for duplicates
            foreach (DataRow row in m_breakpointInfo.Rows)
            {
                if ((int)row["Address"] == address && (int)row["ThreadID"] == iThreadID)
                {
                   return ((int)row["Index"]);
                }
            }
            // if not found add

            DataRow newBreakpointRow = m_breakpointInfo.NewRow();
            // The number is taken from the shared BreakpointCount before the push, and a failed
            // add does not roll the counter back, so that number is never handed out again.
            newBreakpointRow["Index"] = ++BreakpointCount;
            newBreakpointRow["Address"] = address;
            newBreakpointRow["FunctionName"] = funcName;
            newBreakpointRow["FileName"] = fileName;
            newBreakpointRow["LineNo"] = lineNumber;
            newBreakpointRow["EnableState"] = true;
            newBreakpointRow["ThreadID"] = iThreadID;
            m_breakpointInfo.Rows.Add(newBreakpointRow);
            // The new row is last in the table, so when the limit is exceeded the earlier enabled
            // rows have already been pushed before -1 comes back.
            int status = AddAllBreakpoints();
            if (status<0)
            {
                // remove newly added row since addition failed
                m_breakpointInfo.Rows.Remove(newBreakpointRow);
                return -1;
            }
            return BreakpointCount;
        }

        /// <summary>
        /// Index -1 clears the table. Any other index removes that row and then every remaining row
        /// with the same file and line, such as one source line set on several threads. The target
        /// is not updated here.
        /// </summary>
        public static void DeleteBreakpoint(int index)
        {
            bool bDeleted = false;
            string FileName=null;
            int LineNo=0;
            
            if (index == -1)
            {
                m_breakpointInfo.Rows.Clear();
            }
            else
            {
                bDeleted=false;
                // Only the first row with this number is removed, and the loop breaks right away
                // because a DataRowCollection cannot be changed while it is being enumerated.
                foreach (object key in m_breakpointInfo.Rows)
                {
                    DataRow row=(DataRow)key;
                    if ((int)row["Index"] == index)
                    {
                        FileName=(string)row["FileName"];
                        LineNo=(int)row["LineNo"];
                        bDeleted=true;
                        m_breakpointInfo.Rows.Remove(row);
                        break;
                    }
                }
            }
            // Each pass removes one row with the same file and line and then starts a new
            // enumeration. The loop ends on the first pass that finds nothing, and it never runs
            // after a -1 clear-all.
            while (bDeleted)
            {
                bDeleted=false;
                foreach (object key in m_breakpointInfo.Rows)
                {
                    DataRow row=(DataRow)key;
                    if ((string)row["FileName"]==FileName && (int)row["LineNo"]==LineNo)
                    {
                        m_breakpointInfo.Rows.Remove(row);
                        bDeleted=true;
                        break;
                    }                    
                }
            }
        }

        /// <summary>
        /// Sets EnableState to true on every row for -1, or on the first row with the given number.
        /// Unknown numbers change nothing, and the target sees the change only after
        /// AddAllBreakpoints.
        /// </summary>
        public static void EnableBreakpoint(int index)
        {
            if (index == -1)
            {
                for (int i = 0; i < m_breakpointInfo.Rows.Count; i++)
                {
                    m_breakpointInfo.Rows[i]["EnableState"] = true;
                }
            }
            else
            {
                foreach (DataRow row in m_breakpointInfo.Rows)
                {
                    if ((int)row["Index"] == index)
                    {
                        row["EnableState"] = true;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Mirror of EnableBreakpoint that clears EnableState. Disabled rows stay in the table but
        /// are skipped when breakpoints are pushed to the target.
        /// </summary>
        public static void DisableBreakpoint(int index)
        {
            if (index == -1)
            {
                for (int i = 0; i < m_breakpointInfo.Rows.Count; i++)
                {
                    m_breakpointInfo.Rows[i]["EnableState"] = false;
                }
            }
            else
            {
                foreach (DataRow row in m_breakpointInfo.Rows)
                {
                    if ((int)row["Index"] == index)
                    {
                        row["EnableState"] = false;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// The DataTable filter matches on line number alone, so when several files have a
        /// breakpoint on that line the first row found supplies the number. It returns -1 when no
        /// row matches.
        /// </summary>
        public static int GetBreakpointIndex(int lineNo)
        {
            string criteria = "LineNo = " + lineNo;
            int index;
            DataRow[] rows = m_breakpointInfo.Select(criteria);
            if (rows.Length == 0)
            {
                index = -1;
            }
            else
            {
                index = (int)rows[0]["Index"];
            }

            return index;
        }

        /// <summary>
        /// Builds a header plus one text line per matching breakpoint, or per row when index is -1.
        /// </summary>
        public static string[] GetInfoForBreakpoint(int index)
        {
            // The array is sized for every row plus the header, then trimmed with Array.Resize to
            // the lines actually written. A miss leaves only the header.
            string[] breakpointInfoList = new string[m_breakpointInfo.Rows.Count + 1];
            int outputIndex = 1;
            StringBuilder sb = new StringBuilder();

            breakpointInfoList[0] = "Num\tEnb\tAddr\t  Where";
            foreach (DataRow row in m_breakpointInfo.Rows)
            {
                if ((index == -1) || (int)row["Index"] == index)
                {
                    sb.Append(row["Index"].ToString());
                    sb.Append('\t');
                    if ((bool)row["EnableState"])
                    {
                        sb.Append("Enable");
                        sb.Append('\t');
                    }
                    else
                    {
                        sb.Append("Disable");
                        sb.Append('\t');
                    }
                    int address = (int)row["Address"];
                    // The address is printed as uppercase hex after a fixed "0x00", so 419 appears
                    // as "0x001A3". A full line looks like "2\tEnable\t0x001A3\t in main at
                    // a.c:10".
                    sb.Append("0x00" + address.ToString("X"));
                    sb.Append('\t');
                    sb.Append(" in " + row["FunctionName"] + " at " );
                    sb.Append(row["FileName"] + ":");
                    sb.Append(row["LineNo"].ToString());
                    breakpointInfoList[outputIndex++] = (sb.ToString());
                    // The builder is emptied after each line so the next row starts fresh.
                    sb.Remove(0, sb.Length);
                }
            }
            Array.Resize(ref breakpointInfoList, outputIndex);
            return breakpointInfoList;
        }
        #endregion
        #region Threads

        /// <summary>
        /// Walks target thread slots starting at 32, switching the native current thread to each
        /// one until InvokeSetThreadID returns a negative value. It describes every thread whose
        /// program counter is not zero and switches back to the thread that was current on entry.
        /// </summary>
        public string[] GetInfoForThreads(int iThreadID)
        {
            string[] listOfLines = new string[100];
            int currThreadID = m_dllInterface.InvokeGetThreadID();
            string strOutput;
            int pc;
            // Slot numbers start at 32 on the target side. The listing numbers them from 1 as i -
            // 32 + 1, so slot 33 is shown as 2.
            int i = 32;
            int index = 0;
            while (true)
            {
                if (m_dllInterface.InvokeSetThreadID(i) < 0)
                    break;
                pc = m_dllInterface.InvokeGetAppPC();
                if (pc != 0)
                {
                    int iNxtThreadID = m_dllInterface.InvokeGetThreadID();
                    XmlHandler xmlHandler = GetXmlHandlerForThread(iNxtThreadID);
                    GlobalProperties.SourceLineInstructionInfo CurrSourceLine = new GlobalProperties.SourceLineInstructionInfo();

                    if (xmlHandler != null)
                    {
                        CurrSourceLine = xmlHandler.GetSourceLineFromPC(pc);
                        // A row of 0 means the program counter maps to no source line, and the
                        // method name and file then come from the first function whose range
                        // contains that program counter.
                        if (CurrSourceLine.SrcRow == 0)
                        {
                            GlobalProperties.FunctionInfo[] filteredFunctionInfo = xmlHandler.GetFunctionDetails(pc);
                            if (filteredFunctionInfo.Length > 0)
                            {
                                CurrSourceLine.MethodName = filteredFunctionInfo[0].Name;
                                CurrSourceLine.SrcFileName = filteredFunctionInfo[0].FileName;
                            }
                        }
                    }
                    else
                    {
                        CurrSourceLine.MethodName = "";
                        CurrSourceLine.SrcFileName = "";
                    }
                    // The thread that was current on entry is marked with "* ". The id shown is
                    // the target id plus 100, so id 5 at pc 0x2040 in slot 33 prints as "  2
                    // thread 105.0x2040  foo() at a.c:12".
                    if (iNxtThreadID == currThreadID) strOutput = "* "; else strOutput = "  ";
                    strOutput = strOutput + (i - 32 + 1) + " thread " + (iNxtThreadID + 100) +
                                ".0x" + pc.ToString("X") +
                                "  ";
                    strOutput = strOutput + CurrSourceLine.MethodName + "()";
                    strOutput = strOutput + " at " + CurrSourceLine.SrcFileName + ":" + CurrSourceLine.SrcRow;
                    listOfLines[index++] = strOutput;
                }
                i++;
            }

            // Listing switches the native current thread, so the original thread must be restored
            // before later commands read its state.
            m_dllInterface.InvokeSetThreadID(currThreadID); // return to current thread

            // Only the filled entries are copied to the result, so threads with a zero program
            // counter leave no gaps.
            string[] listOfActiveLines = new string[index];
            i=0;
            for (; i < index; i++)
                listOfActiveLines[i] = listOfLines[i];
            return listOfActiveLines;
        }
        #endregion
        #region PrintValue
        /// <summary>
        /// Mirrors the table into the target. It clears all native breakpoints and then gives each
        /// enabled row the next slot number from 0, in table order. It returns -1 as soon as
        /// enabled rows exceed the target's maximum, leaving the rows that fit already set, and
        /// returns 1 otherwise.
        /// </summary>
        private int AddAllBreakpoints()
        {
            int maxBreakpointsSupported = m_dllInterface.InvokeGetMaxBreakpoints();
            m_dllInterface.InvokeClearAllBreakpoints();
            int index = 0;
            foreach (DataRow row in m_breakpointInfo.Rows)
            {
                if ((bool)row["EnableState"])
                {
                    if (index >= maxBreakpointsSupported)
                        return -1;
                    m_dllInterface.InvokeSetBreakpoint(index, (int)row["ThreadID"], (int)row["Address"]);
                    index++;
                }
            }
            return 1;
        }

        /// <summary>
        /// Delete and Clear share the same table edit. Every operation, including values not listed
        /// in the switch, ends by pushing the table back to the target.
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

        /// <summary>
        /// Normalizes C syntax for the evaluator: "p-&gt;x" becomes "p.x", and "&amp;buf" becomes
        /// "buf.GetAddress()". It then evaluates at the given program counter with StackFrame -1,
        /// and an evaluation that yields null is shown as an empty string.
        /// </summary>
        private string EvaluateExpr(string VarName, int iAppPC, PrintValueDisplayMode variableDisplayMode)
        {
            VarName = VarName.Replace("->", ".");
            if (VarName.StartsWith("&")) VarName = VarName.Substring(1) + ".GetAddress()";
            TMyExprEvaluator MptExprEvaluator = new TMyExprEvaluator(); //instance of evaluation tool
            MptExprEvaluator.dbg = this;
            MptExprEvaluator.AppPC = iAppPC;
            MptExprEvaluator.variableDisplayMode = variableDisplayMode;
            MptExprEvaluator.StackFrame = -1;

            // evaluate expression up to this time
            object res = MptExprEvaluator.EvaluateExpr(VarName);
            if (res == null) return "";
            return MptExprEvaluator.FormatValue(res);
        }

        /// <summary>
        /// Returns, through the ref parameter, the display number for a watched name, stored in the
        /// Address field. A new name gets ++WatchIndex and a name already present reuses its
        /// number. WatchList must not be null.
        /// </summary>
        public static void AddDisplayVariable(ref GlobalProperties.VariableInfo displayVariableInfo)
        {
            // look for it
            int i = -1;
            // The scan does not stop at a match, so if a name appears twice the later entry's
            // number wins.
            for (int itr = 0; itr < WatchList.Length; itr++) if (WatchList[itr].Name == displayVariableInfo.Name) i = itr;
            if (i < 0)
            {
                // The watch list grows by exactly one slot per new name, and the old entries are
                // copied over unchanged.
                GlobalProperties.VariableInfo[] NewWatchList = new GlobalProperties.VariableInfo[WatchList.Length + 1];
                Array.Copy(WatchList, NewWatchList, WatchList.Length);
                i = NewWatchList.Length - 1;
                WatchList = NewWatchList;
                WatchList[i].Name = displayVariableInfo.Name;
                WatchList[i].Address = ++WatchIndex;
            }
            displayVariableInfo.Address = WatchList[i].Address;
        }

        /// <summary>
        /// Index -1 empties the list and resets WatchIndex so numbering starts at 1 again. Removing
        /// a single entry leaves the counter alone, so its number is not reused.
        /// </summary>
        public static void DeleteDisplayVariable(int index)
        {
            if (index == -1)
            {
                WatchIndex = 0;
                WatchList = new GlobalProperties.VariableInfo[0];
            }
            else
            {
                for (int i = 0; i < WatchList.Length; i++) if (WatchList[i].Address == index)
                    {
                        if (WatchList.Length == 1)
                            WatchList = new GlobalProperties.VariableInfo[0];
                        else
                        {
                            // Removes position i by copying around it. With four entries and i =
                            // 1, one element is copied from the front, then two elements from
                            // positions 2 and 3 into positions 1 and 2.
                            GlobalProperties.VariableInfo[] NewWatchList = new GlobalProperties.VariableInfo[WatchList.Length - 1];
                            Array.Copy(WatchList, 0, NewWatchList, 0, i);
                            Array.Copy(WatchList, i + 1, NewWatchList, i, NewWatchList.Length - i);
                            WatchList = NewWatchList;
                        }
                    }
            }
        }

        /// <summary>
        /// Produces one annotated block in a fixed order: display-begin, the display number,
        /// display-number-end, ":", display-format, a blank line, display-expression, the name,
        /// display-expression-end, " = ", display-value, the value and display-end. Each piece ends
        /// with a newline.
        /// </summary>
        public void DisplayVarValue(GlobalProperties.VariableInfo variableToBeDisplayed, PrintValueDisplayMode variableDisplayMode, out string[] commandOutput)
        {
            commandOutput = new string[1];
            commandOutput[0] = GlobalProperties.AnnotationString + "display-begin" + '\n';
            commandOutput[0] = commandOutput[0] + variableToBeDisplayed.Address + '\n';
            commandOutput[0] = commandOutput[0] + GlobalProperties.AnnotationString + "display-number-end" + '\n';
            commandOutput[0] = commandOutput[0] + ":" + '\n';
            commandOutput[0] = commandOutput[0] + GlobalProperties.AnnotationString + "display-format" + '\n';
            commandOutput[0] = commandOutput[0] + '\n';
            commandOutput[0] = commandOutput[0] + GlobalProperties.AnnotationString + "display-expression" + '\n';
            commandOutput[0] = commandOutput[0] + variableToBeDisplayed.Name + '\n';
            commandOutput[0] = commandOutput[0] + GlobalProperties.AnnotationString + "display-expression-end" + '\n';
            commandOutput[0] = commandOutput[0] + " = " + '\n';
            commandOutput[0] = commandOutput[0] + GlobalProperties.AnnotationString + "display-value" + '\n';

            // The value is evaluated fresh at the target's current program counter each time the
            // block is built.
            commandOutput[0] = commandOutput[0] + GetVarValueTextOrThis(variableToBeDisplayed.Name, m_dllInterface.InvokeGetAppPC(), variableDisplayMode) + '\n';
            commandOutput[0] = commandOutput[0] + '\n';
            commandOutput[0] = commandOutput[0] + GlobalProperties.AnnotationString + "display-end" + '\n';
        }

        /// <summary>
        /// Writes the formatted integer from GetDisplayValue without annotation markers.
        /// </summary>
        private void DisplayValue(GlobalProperties.VariableInfo variableToBeDisplayed, int val)
        {
            GlobalProperties.PrintOutputWithoutAnnotation(GetDisplayValue(variableToBeDisplayed, val));
        }

        private string GetDisplayValue(GlobalProperties.VariableInfo variableToBeDisplayed, int val)
        {
            // Character types show both the number and the character, so 65 gives "65 'A'", while
            // 0 is printed as "0 '\0'" instead of a raw NUL. Other types show only the decimal
            // number.
            if (variableToBeDisplayed.TypeName.Equals("signed_char") || variableToBeDisplayed.TypeName.Equals("unsigned_char"))
            {
                char c = (char)val;
                if (val != 0)
                {
                    return (val.ToString() + " '" + c + "'");
                }
                else
                {
                    return (val.ToString() + " '\\0'");
                }
            }
            else
            {
                return val.ToString();
            }
        }

        /* Evaluate variable (including registers) as expression and returns readable output */
        public string GetVarValueTextOrThis(string VarName, int AppPC, PrintValueDisplayMode variableDisplayMode)
        {

            // Delegates to EvaluateExpr, so the "->" and "&" rewrites apply here too.
            string sRes = EvaluateExpr(VarName, AppPC, variableDisplayMode);

            return sRes;
        }

        /* Returns value (usually members of a structure) */
        public string GetVarValueTextFromVInfo(GlobalProperties.VariableInfo VarInfo, PrintValueDisplayMode variableDisplayMode, int StackFrame)
        {
            // No expression is parsed here. The given VariableInfo is formatted directly, with
            // program counter 0 and the caller's stack frame.
            TMyExprEvaluator MptExprEvaluator = new TMyExprEvaluator(); //instance of evaluation tool
            MptExprEvaluator.dbg = this;
            MptExprEvaluator.AppPC = 0;
            MptExprEvaluator.variableDisplayMode = variableDisplayMode;
            MptExprEvaluator.StackFrame = StackFrame;

            object res = (object)VarInfo;
            return MptExprEvaluator.FormatValue(res);
        }
        #endregion
        #region ParserHelper
        /// <summary>
        /// Register names are compared without regard to case, so "$PC" passes as well as "$pc".
        /// </summary>
        private bool ValidateRegisterName(string infoCommandToken)
        {
            foreach( string registerName in InfoRegisterOptions )
            {
                if (registerName.Equals(infoCommandToken, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The position in SetCommandOptions is cast to SetCommandType, so the option list and the
        /// enum must stay in the same order. Any word not in the list falls back to
        /// SetVariableValue.
        /// </summary>
        private SetCommandType GetSetCommandType(string setCommandToken)
        {
            for (int index = 0; index < SetCommandOptions.Length; index++)
            {
                if (setCommandToken.Equals(SetCommandOptions[index], StringComparison.OrdinalIgnoreCase))
                {
                    return (SetCommandType)index;
                }
            }

            return SetCommandType.SetVariableValue;
        }

        /// <summary>
        /// Case-insensitive lookup whose position in PrintOutputFormats becomes the
        /// PrintValueDisplayMode. It returns InvalidDisplayMode when nothing matches.
        /// </summary>
        private PrintValueDisplayMode GetPrintFormatType(string formatSpecifier)
        {
            for (int index = 0; index < PrintOutputFormats.Length; index++)
            {
                if( PrintOutputFormats[index].Equals(formatSpecifier, StringComparison.OrdinalIgnoreCase) )
                {
                    return (PrintValueDisplayMode)index;
                }
            }

            return PrintValueDisplayMode.InvalidDisplayMode;
        }

        /// <summary>
        /// The position in xCommandUnitSize is cast to DisplayUnitSize, so the list must follow the
        /// enum's order. An unknown letter gives InvalidUnitSize.
        /// </summary>
        private DisplayUnitSize GetUnitSize(string unitSizeSpecifier)
        {
            for (int index = 0; index < xCommandUnitSize.Length; index++)
            {
                if (xCommandUnitSize[index].Equals(unitSizeSpecifier, StringComparison.OrdinalIgnoreCase))
                {
                    return (DisplayUnitSize)index;
                }
            }

            return DisplayUnitSize.InvalidUnitSize;
        }
        #endregion
    }
}
