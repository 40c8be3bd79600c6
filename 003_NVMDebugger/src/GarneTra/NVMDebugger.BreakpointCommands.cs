/*
 * Implements the built-in debugger commands of NVMDebugger. Each Execute...Command takes its
 * parsed arguments as an object array and checks GlobalProperties state, such as a loaded symbol
 * file or a running program. It throws a typed exception for bad input and returns its command
 * name, passing text back through an out array or printing it directly. LoadSymbolFile fills
 * m_XmlHandlers with one XmlHandler per symbol file, which the break, tbreak and until commands
 * search for a source line. Breakpoints go through AddBreakpoint and PerformBreakpointOperation,
 * and target access goes through m_dllInterface for the program counter, memory reads, reset and
 * run.
 */
using System;
using System.IO;
using System.Text;
using System.Xml;
using System.Windows.Forms;
using System.Diagnostics;
using System.Data;
using System.Globalization;
using AllaNex;

namespace GarneTra
{
	/// <summary>
	/// Class for NVM Debugger
	/// </summary>
	internal partial class NVMDebugger
	{
		/// <summary>
		/// Reports failure as false instead of throwing: a failing symbol file, a malformed
		/// attribute or any exception all end in false. By then m_XmlHandlers may already hold a
		/// new, partly filled array.
		/// </summary>
		private bool LoadSymbolFile(string fileToBeLoaded)
		{
			XmlDocument xmlDoc = new XmlDocument();
			XmlNodeList moduleList;
			
			// Used only for its directory, which prefixes the symbol file names listed in a
			// package.
			FileInfo xmlFI = new FileInfo (fileToBeLoaded);
			
			try
			{
				xmlDoc.Load(fileToBeLoaded);
				
				moduleList = xmlDoc.GetElementsByTagName("mcxpackage");
				
				// Exactly one mcxpackage element marks a package description; any other count
				// treats the file itself as a single symbol file.
				if (moduleList.Count == 1)
				{
					// Only file entries that carry a symbolfile attribute are taken.
					moduleList = xmlDoc.SelectNodes("/mcxpackage/files/file[@symbolfile]");
					m_XmlHandlers = new XmlHandler[moduleList.Count];
					
					for (int i = 0; i < moduleList.Count; i++)
					{
						XmlNode moduleNode;
						moduleNode = moduleList[i];
						m_XmlHandler = new XmlHandler ();
						
						XmlNode taskIDNode = moduleNode.Attributes.GetNamedItem("id");
						// The task ID comes from the last two hex digits of the id attribute, so
						// "1F5002" gives 0x02. An id shorter than two characters throws, and the
						// method returns false.
						m_XmlHandler.TaskID = int.Parse (taskIDNode.Value.Substring (taskIDNode.Value.Length-2), NumberStyles.HexNumber);
						
						// Only these entries load their symbol file: the exact id 1F5002, task
						// 0x07, or tasks 0x20 to 0x2F. Other entries keep a handler with only
						// TaskID set, which still takes its slot.
						if (taskIDNode.Value == "1F5002" || m_XmlHandler.TaskID == 0x07 || (m_XmlHandler.TaskID >= 0x20 && m_XmlHandler.TaskID <= 0x2F))
						{
							XmlNode fileNode = moduleNode.Attributes.GetNamedItem ("symbolfile");
							
							// The name is joined to the package file's folder with a backslash.
							if (m_XmlHandler.LoadXmlFile(xmlFI.DirectoryName + "\\" + fileNode.Value) == false)
							{
								return false;
							}
						}
						
						// Slot i matches entry i, so the array length equals the number of entries
						// with a symbolfile attribute.
						m_XmlHandlers[i] = m_XmlHandler;
					}
					return true;
				}
				else
				{
					// A plain symbol file becomes a single handler with task 0x02.
					m_XmlHandler = new XmlHandler ();
					
					if (m_XmlHandler.LoadXmlFile (fileToBeLoaded) == false)
					{
						return false;
					}

					m_XmlHandler.TaskID = 0x02;
					m_XmlHandlers = new XmlHandler[1];
					m_XmlHandlers[0] = m_XmlHandler;
					return true;
				}
			}
			catch(Exception)
			{
				return false;
			}
		}
		
		#region INBUILT COMMANDS
		/// <summary>
		/// Executes the List command of debugger
		/// </summary>
		/// <param name="listCommandParameters">Arguments for list command</param>
		/// <param name="listCommandOutput">Output stream for list command</param>
		/// <returns>List command</returns>
		private string ExecuteListCommand(object[] listCommandParameters, out string[] listCommandOutput)
		{
			string command = "list";
			
			// Both a loaded symbol file and a running program are needed, because the source file
			// is found from the current PC.
			if (!GlobalProperties.FileLoaded)
			{
				throw new ApplicationException("No symbol table is loaded. Use the file command.");
			}
			else if (!GlobalProperties.IsProgramRunning)
			{
				throw new ApplicationException("No program is currently running. Use the run command.");
			}
			
			int lineNo;
			int fromLine;
			int toLine;
			
			if (listCommandParameters == null)
			{
				lineNo = GlobalProperties.LineCount;
				
				fromLine = lineNo;
				toLine = lineNo + 10;
			}
			else
			{
				if (listCommandParameters.Length > 1)
				{
					throw new TooManyParametersException("List can take at most one arguments.");
				}
				
				lineNo = (int)listCommandParameters[0];
				
				fromLine = lineNo - 4;
				toLine = lineNo + 5;
				
				if (fromLine < 0)
				{
					fromLine = 0;
					toLine = 10;
				}
			}
			
			// The source file comes from the first function entry for the current PC, looked up in
			// m_XmlHandler, the handler LoadSymbolFile assigned last.
			int line = m_dllInterface.InvokeGetAppPC ();
			GlobalProperties.FunctionInfo[] functionInfo = m_XmlHandler.GetFunctionDetails (line);
			
			string fileName;
			StreamReader streamReader;
			
			try
			{
				fileName = functionInfo[0].FileName;
				// The file name is joined to the working directory with a backslash. Any failure
				// here, including an empty function list, becomes the same "cannot open" error.
				streamReader = new StreamReader(GlobalProperties.WorkingDirectory + "\\" + fileName);
			}
			catch
			{
				throw new ApplicationException("cannot open source file for reading.");
			}
			
			if (streamReader == null)
			{
				throw new ApplicationException("cannot open source file for reading.");
			}
			
			// Holds at most 10 lines; unused slots stay null.
			listCommandOutput = new string[10];
			
			// Caps the window at 10 lines, so k never passes the end of the array.
			if ((toLine - fromLine) > 10)
			{
				toLine = fromLine + 10;
			}
			
			int j = 0;
			int k = 0;
			
			// Reads the whole file, including lines past toLine; j counts lines from 1.
			while (true)
			{
				string aLine = streamReader.ReadLine();
				
				if (aLine == null)
				{
					break;
				}
				
				j++;
				
				if (j > fromLine)
				{
					if (j <= toLine)
					{
						listCommandOutput[k] = j.ToString() + "\t" + aLine;
						k++;
					}
				}
			}
			
			streamReader.Close();
			
			// Stored so the next list without arguments continues after this window, even when the
			// file ended sooner.
			GlobalProperties.LineCount = toLine;
			
			GlobalProperties.PrintOutputWithoutAnnotation(listCommandOutput);
			
			// The lines are already printed; clearing the out array leaves the caller nothing
			// further to print.
			listCommandOutput = null;
			
			return command;
		}
		
		/// <summary>
		/// Executes the Help command of debugger
		/// </summary>
		/// <param name="helpCommandParameters">Arguments for help command</param>
		/// <param name="helpCommandOutput">Output stream for help command</param>
		/// <returns>Help command</returns>
		private string ExecuteHelpCommand(object[] helpCommandParameters, out string[] helpCommandOutput)
		{
			string command = "help";
			
			if (helpCommandParameters == null)
			{
				helpCommandOutput = new string[]
				{
                    "List of commands:",
                    "file - use 'file' command to input the program to be debugged.",
					"run - use 'run' command to start debugged program",
					"next - steps program, proceeding through subroutine calls",
					"step - steps program until it reaches a different source line",
					"finish - steps program until it comes out of current subroutine",
					"continue - steps program until a breakpoint is reached",
                    "set - use 'set' command to set logging mode, logging file and annotation level",
					"list - use 'list' command for displaying source code lines",					
					"cd - change the current working directory",
					"pwd - get the present working directory",
					"watch - set a watchpoint on a variable",
					"help - displays help for supported commands",
					"break - set a breakpoint on a line number or function name",
					"display - get the value of a variable every time the program execution stops",
					"info - get the information of watchepoints, breakpoints and threads",
					"clear - clears all breakpoints or breakpoint at specified line given as an argument",
					"delete - deletes all breakpoints or specified breakpoint number given as an argument",
					"enable - enables all breakpoints or specific breakpoint number given as an argument ",
					"disable - disables all breakpoints or specific breakpoint number given as an argument",
					"backtrace - display the call stack for the program executed",
					"print - prints the value of a variable passed as an argument,with output formatted as per the format specifier",
					"x - examines the memory area starting from the argument specified, count and size given by format letters",
					"quit - exit debugger"
				};
				
				// Printed directly and then nulled, as list does; the topic branch below instead
				// returns its line through the out array.
				GlobalProperties.PrintOutputWithoutAnnotation (helpCommandOutput);
				
				helpCommandOutput = null;
			}
			else
			{
				StringBuilder helpTopic = new StringBuilder();
				// Tokens are joined with a trailing space, so "break" gives "break ". A token that
				// is not a string adds nothing.
				foreach (object token in helpCommandParameters)
				{
					helpTopic.Append(token as string);
					helpTopic.Append(" ");
				}
				
				helpCommandOutput = new string[]
				{
					"Help for command " + helpTopic.ToString() + " is to be shown as help"
				};
			}
			
			return command;
		}
		
		/// <summary>
		/// Executes the Watch command of debugger.
		/// </summary>
		/// <param name="watchCommandParameters">Arguments for watch command</param>
		/// <param name="watchCommandOutput">Output stream for watch command</param>
		/// <returns>Watch command</returns>
		private string ExecuteWatchCommand(object[] watchCommandParameters, out string[] watchCommandOutput)
		{
			string command = "watch";
			
			if (!GlobalProperties.FileLoaded)
			{
				throw new ApplicationException("No symbol table is loaded. Use the file command.");
			}
			
			// Exactly one argument is accepted; the reply only echoes the variable name through
			// the out array.
			if (watchCommandParameters == null)
			{
				throw new InsufficientArgumentsException("watch command requires an argument.");
			}
			
			if (watchCommandParameters.Length > 1)
			{
				throw new TooManyParametersException("watch command requires only one argument.");
			}
			
			string varName = watchCommandParameters[0] as string;
			
			watchCommandOutput = new string[]
			{
				"watch is to be set on " + varName
			};
			
			return command;
		}
		
		/// <summary>
		/// Print the type of expression
		/// </summary>
		/// <param name="displayCommandParameters">Arguments for whatis command</param>
		/// <param name="displayCommandOutput">Output stream for whatis command</param>
		/// <returns>Whatis command</returns>
		private string ExecuteWhatisCommand(object[] displayCommandParameters, out string[] displayCommandOutput)
		{
			string whatisCommand = "whatis";
			
			if (!GlobalProperties.FileLoaded)
			{
				throw new ApplicationException("No symbol table is loaded. Use the file command.");
			}
			
			if (displayCommandParameters == null)
			{
				throw new InsufficientArgumentsException("command requires an argument.");
			}
			
			string varName = displayCommandParameters[0] as string;
			displayCommandOutput = new string[1];
            // The arguments must be an actual string array for this cast. All tokens are rejoined
            // with single spaces into one expression, so "p" and "->x" give "p ->x".
            string[] t = (string[])displayCommandParameters;
            varName = String.Join(" ", t, 0, t.Length);

			// Evaluated at the current PC in type mode and prefixed with "type = ".
			displayCommandOutput[0] = "type = " + GetVarValueTextOrThis(varName, m_dllInterface.InvokeGetAppPC (),  PrintValueDisplayMode.DisplayType);
			
			return whatisCommand;
		}

        /// <summary>
        /// Prints the value of variable
        /// </summary>
        /// <param name="displayCommandParameters">Arguments for output command</param>
        /// <param name="displayCommandOutput">Output stream for output command</param>
        /// <returns>Output command</returns>
        private string ExecuteOutputCommand(object[] displayCommandParameters, out string[] displayCommandOutput)
        {
            string outputCommand = "output";

            if (!GlobalProperties.FileLoaded)
            {
                throw new ApplicationException("No symbol table is loaded. Use the file command.");
            }

            if (displayCommandParameters == null)
            {
                throw new InsufficientArgumentsException("display command requires an argument.");
            }

            string varName = displayCommandParameters[0] as string;
            displayCommandOutput = new string[1];
            string[] t = (string[])displayCommandParameters;

            PrintValueDisplayMode printValueDisplayMode = PrintValueDisplayMode.SignedDecimal;

            // A leading /x, /d or /t selects hexadecimal, signed decimal or binary and is dropped
            // from the expression. Otherwise every token forms the expression, printed in signed
            // decimal; "/x count" shows count in hex.
            if (t[0] == "/x")
            {
                varName = String.Join(" ", t, 1, t.Length-1);
                printValueDisplayMode = PrintValueDisplayMode.Hexadecimal;
            }
            else if (t[0] == "/d")
            {
                varName = String.Join(" ", t, 1, t.Length - 1);
                printValueDisplayMode = PrintValueDisplayMode.SignedDecimal;
            }
            else if (t[0] == "/t")
            {
                varName = String.Join(" ", t, 1, t.Length - 1);
                printValueDisplayMode = PrintValueDisplayMode.Binary;
            }
            else
            {
                varName = String.Join(" ", t, 0, t.Length);
            }

            displayCommandOutput[0] = GetVarValueTextOrThis(varName, m_dllInterface.InvokeGetAppPC(), printValueDisplayMode);

            return outputCommand;
        }

		/// <summary>
		/// Prints the value of variable
		/// </summary>
		/// <param name="displayCommandParameters">Arguments for display command</param>
		/// <param name="displayCommandOutput">Output stream for display command</param>
		/// <returns>Display command</returns>
		private string ExecuteDisplayCommand(object[] displayCommandParameters, out string[] displayCommandOutput)
		{
			string displayCommand = "display";
			
			if (!GlobalProperties.FileLoaded)
			{
				throw new ApplicationException("No symbol table is loaded. Use the file command.");
			}
			
			if (displayCommandParameters == null)
			{
				throw new InsufficientArgumentsException("display command requires an argument.");
			}
			
			// Only the first argument is used as the variable name.
			string varName = displayCommandParameters[0] as string;
			
			GlobalProperties.VariableInfo varInfo = new GlobalProperties.VariableInfo();
			varInfo.Name = varName;
			// Registered first, passed by ref so AddDisplayVariable can update varInfo, then
			// printed once in signed decimal.
			AddDisplayVariable (ref varInfo);
			DisplayVarValue (varInfo, PrintValueDisplayMode.SignedDecimal, out displayCommandOutput);			
			
			return displayCommand;
		}

		/// <summary>
		/// Removes one or all variables from the display list
		/// </summary>
		/// <param name="undisplayCommandParameters">Arguments for undisplay command</param>
		/// <param name="undisplayCommandOutput">Output stream for undisplay command</param>
		/// <returns>Undisplay command</returns>
		private string ExecuteUndisplayCommand(object[] undisplayCommandParameters, out string[] undisplayCommandOutput)
		{
			string displayCommand = "undisplay";
			
			if (!GlobalProperties.FileLoaded)
			{
				throw new ApplicationException("No symbol table is loaded. Use the file command.");
			}
			
			int varNo;
			
			if (undisplayCommandParameters == null)
			{
				// No argument passes -1, which stands for all variables as the summary above
				// describes.
				varNo = -1;				
			}
			else
			{
				if (undisplayCommandParameters.Length > 1)
				{
					throw new TooManyParametersException("display command requires only one argument.");
				}
				
				int varNoLocVar;
				
				// Convert.ToInt32 accepts both a boxed number and numeric text such as "3". Other
				// text throws FormatException to the caller.
				varNoLocVar = Convert.ToInt32 (undisplayCommandParameters[0]);
				varNo = varNoLocVar;
			}
			
			DeleteDisplayVariable (varNo);
			
			undisplayCommandOutput = null;
			
			return displayCommand;
		}
		
		/// <summary>
		/// Executes the Clear command of the debugger
		/// </summary>
		/// <param name="clearCommandParameters">Arguments for clear command</param>
		/// <param name="clearCommandOutput">Output stream for clear command</param>
		/// <returns>Clear command</returns>
		private string ExecuteClearCommand(object[] clearCommandParameters, out string[] clearCommandOutput)
		{
			string command = "clear";
			
			if (!GlobalProperties.FileLoaded)
			{
				throw new ApplicationException("No symbol table is loaded. Use the file command.");
			}
			
			int lineNo;
			
			if (clearCommandParameters == null)
			{
				clearCommandOutput = new string[]
				{
					"All breakpoints are to be cleared."
				};
				
				// -1 is passed for the all-breakpoints case that the reply announces.
				PerformBreakpointOperation (-1, BreakpointOperation.ClearBreakpoint);
			}
			else
			{
				if (clearCommandParameters.Length > 1)
				{
					throw new TooManyParametersException("Clear can take at most one arguments.");
				}
				
				// The argument is a source line number, not a breakpoint number.
				lineNo = (int) clearCommandParameters[0];
				
				clearCommandOutput = new string[]
				{
					"Breakpoint at line no. " + lineNo + " is to be cleared."
				};
				
				// Queries the m_breakpointInfo table by its LineNo column. Only the first matching
				// row is cleared, and its Index value minus one is passed, so Index 3 passes 2.
				DataRow [] breakpointRows = m_breakpointInfo.Select ("LineNo = " + lineNo);
				if (breakpointRows.Length == 0)
				{
					throw new InvalidArgumentsException ("No breakpoint found at line " + lineNo);
				}
				
				PerformBreakpointOperation ((int) (breakpointRows[0]["Index"])-1, BreakpointOperation.ClearBreakpoint);
			}
			
			return command;
		}
		
		/// <summary>
		/// Executes the delete command of the debugger
		/// </summary>
		/// <param name="deleteCommandParameters">Arguments for delete command</param>
		/// <param name="deleteCommandOutput">Output stream for delete command</param>
		/// <returns>Delete command</returns>
		private string ExecuteDeleteCommand(object[] deleteCommandParameters, out string[] deleteCommandOutput)
		{
			string command = "delete";
			
			if (!GlobalProperties.FileLoaded)
			{
				throw new ApplicationException("No symbol table is loaded. Use the file command.");
			}
			
			int breakpointNo;
			
			if (deleteCommandParameters == null)
			{
				deleteCommandOutput = new string[]
				{
					"All breakpoints are to be deleted."
				};
				
				PerformBreakpointOperation (-1, BreakpointOperation.DeleteBreakpoint);
			}
			else
			{
				if (deleteCommandParameters.Length > 1)
				{
					throw new TooManyParametersException("Delete can take at most one arguments.");
				}
				
				// The breakpoint number is passed unchanged. The reply is built only after the
				// operation returns without throwing.
				breakpointNo = (int) deleteCommandParameters[0];
				
				PerformBreakpointOperation (breakpointNo, BreakpointOperation.DeleteBreakpoint);
				
				deleteCommandOutput = new string[]
				{
					"Breakpoint no. " + breakpointNo + " is deleted."
				};
			}
			
			return command;
		}
		
		/// <summary>
		/// Executes the enable command of debugger
		/// </summary>
		/// <param name="enableCommandParameters">Arguments of enable command</param>
		/// <param name="enableCommandOutput">Output stream of enable command</param>
		/// <returns>Enable command</returns>
		private string ExecuteEnableCommand(object[] enableCommandParameters, out string[] enableCommandOutput)
		{
			string command = "enable";
			
			if (!GlobalProperties.FileLoaded)
			{
				throw new ApplicationException("No symbol table is loaded. Use the file command.");
			}
			
			int breakpointIndex;
			string stCommand;
			
			if (enableCommandParameters == null)
			{
				enableCommandOutput = new string[]
				{
					"Breakpoints are to be enabled."
				};
				
				PerformBreakpointOperation (-1, BreakpointOperation.EnableBreakpoint);
			}
			else
			{
				// Accepts "breakpoints" or "break", case-insensitive, optionally followed by a
				// number such as "enable break 2". The word alone enables all breakpoints.
				if (enableCommandParameters.Length > 2)
				{
					throw new TooManyParametersException("Enable command requires at most two parameter.");
				}

				stCommand = (enableCommandParameters[0] as string);
				if (stCommand.Equals ("breakpoints", StringComparison.CurrentCultureIgnoreCase) || stCommand.Equals ("break", StringComparison.CurrentCultureIgnoreCase))
				{
					enableCommandOutput = new string[]
					{
						"Breakpoints are to be enabled"
					};
					
					if (enableCommandParameters.Length == 1)
					{
						PerformBreakpointOperation (-1, BreakpointOperation.EnableBreakpoint);
					}
					else
					{
						try
						{
							// Any parse failure, including a missing or non-string second
							// argument, becomes the same InvalidArgumentsException.
							breakpointIndex = int.Parse (enableCommandParameters[1] as string);
						}
						catch
						{
							throw new InvalidArgumentsException ("Second argument must be positive integer breakpoint no.");
						}
						
						if (breakpointIndex <= 0)
						{
							throw new InvalidArgumentsException ("Second argument must be positive integer breakpoint no.");
						}
						
						// Valid numbers run from 1 to BreakpointCount; with 3 breakpoints set, 4
						// is rejected.
						if (breakpointIndex > BreakpointCount)
						{
							throw new InvalidArgumentsException ("Only " + BreakpointCount + " are set in currently loaded file.");
						}
						
						PerformBreakpointOperation (breakpointIndex, BreakpointOperation.EnableBreakpoint);
					}
				}
				else
				{
					throw new InvalidArgumentsException("only breakpoints can be enabled using this command.");
				}
			}
			
			return command;
		}
		
		/// <summary>
		/// Executes the disable command of debugger.
		/// </summary>
		/// <param name="disableCommandParameters">Arguments for disable command</param>
		/// <param name="disableCommandOutput">Output stream for disable command</param>
		/// <returns>Disable command</returns>
		private string ExecuteDisableCommand(object[] disableCommandParameters, out string[] disableCommandOutput)
		{
			string command = "disable";
			
			if (!GlobalProperties.FileLoaded)
			{
				throw new ApplicationException("No symbol table is loaded. Use the file command.");
			}
			
			int breakpointIndex;
			string stCmd;
			
			if (disableCommandParameters == null)
			{
				disableCommandOutput = new string[]
				{
					"Breakpoints are to be disabled."
				};
				
				PerformBreakpointOperation (-1, BreakpointOperation.DisableBreakpoint);
			}
			else
			{
				// Same form as enable: "breakpoints" or "break" plus an optional breakpoint
				// number.
				if (disableCommandParameters.Length > 2)
				{
					throw new TooManyParametersException("Disable command requires at most two parameter.");
				}
				
				stCmd = (disableCommandParameters[0] as string);
				if (stCmd.Equals ("breakpoints", StringComparison.CurrentCultureIgnoreCase) || stCmd.Equals ("break", StringComparison.CurrentCultureIgnoreCase))
				{
					disableCommandOutput = new string[]
					{
						"Breakpoints are to be disabled"
					};
					
					if (disableCommandParameters.Length == 1)
					{
						PerformBreakpointOperation (-1, BreakpointOperation.DisableBreakpoint);
					}
					else
					{
						try
						{
							// Any parse failure, including a non-string second argument, becomes
							// InvalidArgumentsException.
							breakpointIndex = int.Parse (disableCommandParameters[1] as string);
						}
						catch
						{
							throw new InvalidArgumentsException ("Second argument must be positive integer breakpoint no.");
						}
						
						if (breakpointIndex <= 0)
						{
							throw new InvalidArgumentsException ("Second argument must be positive integer breakpoint no.");
						}
						
						// Numbers above BreakpointCount are rejected; with 3 set, "disable break
						// 4" fails here.
						if (breakpointIndex > BreakpointCount)
						{
							throw new InvalidArgumentsException ("Only " + BreakpointCount + " are set in currently loaded file.");
						}
						
						PerformBreakpointOperation (breakpointIndex, BreakpointOperation.DisableBreakpoint);
					}
				}
				else
				{
					throw new InvalidArgumentsException("only breakpoints can be disabled using this command.");
				}
			}
			
			return command;
		}
		
		/// <summary>
		/// Executes the breakpoint command of debugger.
		/// </summary>
		/// <param name="breakpointCommandParameters">Arguments for breakpoint command</param>
		/// <param name="breakpointCommandOutput">Output stream for breakpoint command</param>
		/// <returns>Breakpoint command</returns>
		private string ExecuteBreakpointCommand(object [] breakpointCommandParameters, out string[] breakpointCommandOutput)
		{
			string command = "breakpoint";
			
			breakpointCommandOutput = new string [1];
			
			// Only the three-argument form of type, file name and line is handled. Two arguments,
			// any other count and any other type all throw, and one argument reaches the
			// "Undefined error" branch.
			if (breakpointCommandParameters.Length > 3)
			{throw new TooManyParametersException("unknown error in parsing. cannot execute the breakpoint command.");}
			
			int lineNo;
			string filename;
			int iCodeAddress;
			BreakpointCommandType type;
			
			if (breakpointCommandParameters.Length == 2)
			{
				throw new InvalidArgumentsException("Unsupported breakpoint mode");
			}
			
			if (breakpointCommandParameters.Length == 3)
			{
				type = (BreakpointCommandType) breakpointCommandParameters[0];
				
				if (type == BreakpointCommandType.FileNameWithAbsoluteLineNo)
				{
					filename = (string) breakpointCommandParameters[1];
					lineNo = (int) breakpointCommandParameters[2];
					
					GlobalProperties.SourceLineInstructionInfo sourceLineInfo;
					sourceLineInfo = new GlobalProperties.SourceLineInstructionInfo();
					sourceLineInfo.CodeAddress = 0x00;

					// Every handler is searched, not just the first match. Each handler whose
					// lookup gives a nonzero SrcRow gets a breakpoint through SetBreakpoint, and
					// breakpointCommandOutput[0] keeps the message of the last one.
					for (int i = 0; i < m_XmlHandlers.Length; i++)
					{
						sourceLineInfo = m_XmlHandlers[i].GetSourceLineInstructionInfo (lineNo, filename);
						if (sourceLineInfo.SrcRow != 0x00)
						{
							breakpointCommandOutput[0] = SetBreakpoint (m_XmlHandlers[i].TaskID, sourceLineInfo, m_XmlHandlers[i].SrcPath);
						}
					}
					
					// A null message means no handler knew this file and line; the -1 marker then
					// leads to the error below.
					if (breakpointCommandOutput[0] == null)
					{
						iCodeAddress = -1;	
					}
					else
					{
						iCodeAddress = sourceLineInfo.CodeAddress;
					}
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
			
			if (iCodeAddress == -1)
			{
				GlobalProperties.PrintError("Cannot set break point since file/source line is not present");
				// On failure the out array is null, so the caller prints only the error. On
				// success it holds SetBreakpoint's message.
				breakpointCommandOutput = null;
				return command;
			}
			
			return command;
		}
		
		/// <summary>
		/// set a breakpoint at given specifier
		/// </summary>
		/// <param name="iThreadID">Task owning the source line</param>
		/// <param name="sourceLineInfo">Source line information</param>
		/// <param name="AbsPath">Path put in front of relative file names</param>
		/// <returns>Breakpoint description, an error message, or null if there is no source line</returns>
		private string SetBreakpoint (int iThreadID, GlobalProperties.SourceLineInstructionInfo sourceLineInfo, string AbsPath)
		{
			// SrcRow 0 means the lookup found no such source line.
			if (sourceLineInfo.SrcRow == 0x00)
			{
				return null;
			}
			
			int line = sourceLineInfo.SrcRow;
			string file = sourceLineInfo.SrcFileName;
			
			// A negative index means no further breakpoint could be added, as the message below
			// states.
			long breakpointIndex = AddBreakpoint (iThreadID, sourceLineInfo.CodeAddress, sourceLineInfo.MethodName, file, line);
			
			if (breakpointIndex < 0)
			{
				return "Cannot set break point because no more are allowed. Disable or remove one breakpoint to add another one.";
			}
			
			string filename = file;
			// A name without a colon has AbsPath prepended as-is, with no separator added, and
			// backslashes then become slashes. AbsPath "C:\src\" with "main.c" gives
			// "C:/src/main.c".
			if (file.IndexOf(":") < 0)
			{
				filename = AbsPath + filename;
			}
			filename = filename.Replace ("\\", "/");
			
			// The address prints as "0x00" followed by uppercase hex, so CodeAddress 0x1A4 gives
			// "0x001A4".
			return "Breakpoint " + breakpointIndex + " at 0x00" + sourceLineInfo.CodeAddress.ToString("X") + ":" + filename + ", line " + line + ".";
		}
		
		/// <summary>
		/// Executes the temporary breakpoint command of debugger.
		/// </summary>
		/// <param name="breakpointCommandParameters">Arguments for tbreak command</param>
		/// <param name="breakpointCommandOutput">Output stream for tbreak command</param>
		/// <returns>Tbreak command</returns>
		private string ExecuteTBreakCommand(object [] breakpointCommandParameters, out string[] breakpointCommandOutput)
		{
			string command = "tbreak";
			
			breakpointCommandOutput = new string [1];
			
			// Requires exactly three arguments: type, file name and line.
			if (breakpointCommandParameters.Length != 3)
			{throw new TooManyParametersException("unknown error in parsing. cannot execute the breakpoint command.");}
			
			int lineNo;
			string filename;
			int iCodeAddress;
			BreakpointCommandType type;
			GlobalProperties.SourceLineInstructionInfo sourceLineInfo;

			type = ((BreakpointCommandType) breakpointCommandParameters[0]);

			if (type == BreakpointCommandType.FileNameWithAbsoluteLineNo)
			{
				filename = (string) breakpointCommandParameters[1];
				lineNo = (int) breakpointCommandParameters[2];
				
				sourceLineInfo = new GlobalProperties.SourceLineInstructionInfo();
				// Unlike break, the search stops at the first handler that knows the line.
				for (int i = 0; i < m_XmlHandlers.Length && sourceLineInfo.SrcRow == 0x00; i++)
				{
					sourceLineInfo = m_XmlHandlers[i].GetSourceLineInstructionInfo (lineNo, filename);
				}
				
				if (sourceLineInfo.SrcRow == 0x00)
				{
					iCodeAddress = -1;	
				}
				else
				{
					iCodeAddress = sourceLineInfo.CodeAddress;
				}
			}
			else
			{
				throw new InvalidArgumentsException("Undefined error occurred.");
			}
			
			if (iCodeAddress == -1)
			{
				GlobalProperties.PrintError("Cannot set break point since file is not present");
				return command;
			}
			
			// No breakpoint is added and nothing is run here. The line's address and code size are
			// only stored in GlobalProperties.RunToAddr and RunToSize.
			GlobalProperties.RunToAddr = iCodeAddress;
			GlobalProperties.RunToSize = sourceLineInfo.CodeSize;
			
			return command;
		}

		/// <summary>
		/// Executes the until command of debugger.
		/// </summary>
		/// <param name="breakpointCommandParameters">Arguments for until command</param>
		/// <param name="breakpointCommandOutput">Output stream for until command</param>
		/// <returns>Until command</returns>
		private string ExecuteUntilCommand(object [] breakpointCommandParameters, out string[] breakpointCommandOutput)
		{
			string command = "until";
			
			breakpointCommandOutput = new string [1];
			
			if (breakpointCommandParameters.Length != 3)
			{throw new TooManyParametersException("unknown error in parsing. cannot execute the breakpoint command.");}
			
			int lineNo;
			string filename;
			int iCodeAddress;
			BreakpointCommandType type;
			GlobalProperties.SourceLineInstructionInfo sourceLineInfo;

			type = ((BreakpointCommandType) breakpointCommandParameters[0]);

			if (type == BreakpointCommandType.FileNameWithAbsoluteLineNo)
			{
				filename = (string) breakpointCommandParameters[1];
				lineNo = (int) breakpointCommandParameters[2];
				
				sourceLineInfo = new GlobalProperties.SourceLineInstructionInfo();
				for (int i = 0; i < m_XmlHandlers.Length && sourceLineInfo.SrcRow == 0x00; i++)
				{
					sourceLineInfo = m_XmlHandlers[i].GetSourceLineInstructionInfo (lineNo, filename);
				}
				
				if (sourceLineInfo.SrcRow == 0x00)
				{
					iCodeAddress = -1;	
				}
				else
				{
					iCodeAddress = sourceLineInfo.CodeAddress;
				}
			}
			else
			{
				throw new InvalidArgumentsException("Undefined error occurred.");
			}
			
			if (iCodeAddress == -1)
			{
				GlobalProperties.PrintError("Cannot set break point since file is not present");
				return command;
			}

			// A program that is not running is first marked running and reset, so until also
			// starts a fresh run.
			if (!GlobalProperties.IsProgramRunning)
			{
				GlobalProperties.IsProgramRunning = true;
				m_dllInterface.InvokeReset ();
			}

			// Runs to the line's address, covering its code size: a 6-byte line at 0x200 gives
			// InvokeRun(NVM_RUNTO, 0x200, 6).
			m_dllInterface.InvokeRun (RunMode.NVM_RUNTO, iCodeAddress, sourceLineInfo.CodeSize);

			return command;
		}

		/// <summary>
		/// Executes the Info command of debugger
		/// </summary>
		/// <param name="infoCommandParameters">Arguments for info command</param>
		/// <param name="infoCommandOutput">Output stream for info command</param>
		/// <returns>Info command</returns>
		private string ExecuteInfoCommand(object[] infoCommandParameters, out string[] infoCommandOutput)
		{
			string infoCommand = "info";
			
			if (!GlobalProperties.FileLoaded)
			{
				throw new ApplicationException("No symbol table is loaded. Use the file command.");
			}
			
			// Always two arguments: the info type and an optional detail, where null means all.
			if (infoCommandParameters.Length !=2)
			{
				throw new InvalidArgumentsException("undefined error occurred.Cannot process info command.");
			}
			
			short breakpointNumber;
			string registerName;
			InfoCommandType type = (InfoCommandType) infoCommandParameters [0];
			
			switch (type)
			{
				case InfoCommandType.BreakPoints:
				case InfoCommandType.Breaks:
					if (infoCommandParameters[1] == null)
					{
						// -1 asks GetInfoForBreakpoint for every breakpoint. A number must arrive
						// boxed as exactly short for the unboxing cast below.
						infoCommandOutput = GetInfoForBreakpoint (-1);
					}
					else
					{
						breakpointNumber = (short) infoCommandParameters[1];
						infoCommandOutput = GetInfoForBreakpoint (breakpointNumber);
					}
				break;

				// Watchpoint info only returns a fixed reply naming all watchpoints or the given
				// number.
				case InfoCommandType.WatchPoints:
					if (infoCommandParameters[1] == null)
					{
						infoCommandOutput = new string[]
						{
							"all watchpoints information is to be displayed."
						};
					}
					else
					{
						breakpointNumber = (short) infoCommandParameters[1];
						infoCommandOutput = new string[]
						{
							"information for watchpoint " + breakpointNumber + " is to be displayed."
						};
					}	
				break;

				case InfoCommandType.Registers:
					if (infoCommandParameters[1] == null)
					{
						// Four slots, but only the first is filled, with the PC in hex after
						// "0x00" and in decimal, for example "PC 0x001A4 420".
						infoCommandOutput = new string [4];
						
						long programCounter = m_dllInterface.InvokeGetAppPC ();

                        infoCommandOutput[0] = "PC\t0x00" + programCounter.ToString("X") + "\t" + programCounter;
					}
					else
					{
						registerName = (string) infoCommandParameters[1];
						// ToUpper makes the name match without regard to case. Only "$PC" is
						// recognised; any other register yields null output.
						registerName = registerName.ToUpper ();
						switch (registerName)
						{
							case "$PC":
								long programCounter = m_dllInterface.InvokeGetAppPC ();
								
								infoCommandOutput = new string []
								{
                                    "PC\t0x00" + programCounter.ToString ("X") + "\t" + programCounter
								};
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
						infoCommandOutput = GetInfoForThreads (-1);
					}
					else
					{
						breakpointNumber = (short) infoCommandParameters[1];
						infoCommandOutput = new string[]
						{
							"Undefined Error occurred."
						};
					}
				break;

				default:
					infoCommandOutput = new string[]
					{
						"Undefined Error occurred."
					};
				break;
			}
			
			return infoCommand;
		}

		/// <summary>
		/// Executes the Show command of the debugger.
		/// </summary>
		/// <param name="aCommandParameters">Arguments for show command</param>
		/// <param name="aCommandOutput">Output stream for show command</param>
		/// <returns>Show command</returns>
		private string ExecuteShowCommand(object[] aCommandParameters, out string[] aCommandOutput)
		{
			string command = "show";
			aCommandOutput = new string [1];
			
			// Exactly one word is accepted. "version" returns AppVersion and "prompt" the current
			// prompt; anything else prints an error and leaves a one-slot array holding null.
			if (aCommandParameters.Length != 1)
			{
				throw new TooManyParametersException("unknown error in parsing. cannot execute command.");
			}
			
			if ((string)aCommandParameters[0] == "version")
			{
                aCommandOutput[0] = AppVersion;
			}
            else if ((string)aCommandParameters[0] == "prompt")
            {
                aCommandOutput[0] = GlobalProperties.DebuggerPrompt;
            }
			else
			{
				GlobalProperties.PrintError ("unknown command.");
			}
			return command;
		}
		
        /// <summary>
        /// Executes the Set command of debugger
        /// </summary>
        /// <param name="setCommandParameters">Arguments for set command</param>
        /// <param name="setCommandOutput">Output stream for set command</param>
        /// <returns>Set command</returns>
        private string ExecuteSetCommand(object[] setCommandParameters, out string[] setCommandOutput)
        {
            string command = "set";

            // Unboxed before the prompt check, so the first argument must be a SetCommandType even
            // for "set prompt".
            SetCommandType type = (SetCommandType)setCommandParameters[0];

            if (setCommandParameters.Length >= 2)
            {
                // "set prompt X" is recognised by its second token and needs a third; it returns
                // before the type switch.
                if ((setCommandParameters[1] as string) == "prompt")
                {
                    GlobalProperties.DebuggerPrompt = (string) setCommandParameters[2];
                    setCommandOutput = null;

                    return command;
                }
            }

            int annotationLevel;
            string choice;
            string logFilename;

            switch (type)
            {
                case SetCommandType.None:
                    setCommandOutput = new string[]
                    {
                        "Invalid option set.Undefined error occurred."
                    };
                    break;

                case SetCommandType.AnnotatationLevel:
                    // The level must arrive as a boxed int.
                    annotationLevel = (int)(setCommandParameters[1]);
                    GlobalProperties.AnnotationLevel = annotationLevel;
                    setCommandOutput = null;
                    break;

                case SetCommandType.Args:
                    string programArguments = (string)setCommandParameters[1];
                    setCommandOutput = null;
                    break;

                case SetCommandType.ConfirmMode:
                case SetCommandType.NewConsoleMode:
                    choice = (string)setCommandParameters[1];
                    setCommandOutput = null;
                    break;

                case SetCommandType.DisassemblyFlavor:
                    string flavor = (string)setCommandParameters[1];
                    setCommandOutput = null;
                    break;

                case SetCommandType.LoggingMode:
                    choice = (string)setCommandParameters[1];
                    // Case-sensitive: only "ON" enables logging, and any other text, including
                    // "on", turns it off.
                    if (choice.Equals("ON"))
					{
                        GlobalProperties.LoggingMode = true;
                        setCommandOutput = new string[]
                        {
                            "log enabled"
                        };
					}
                    else
					{
                        GlobalProperties.LoggingMode = false;
                        setCommandOutput = null;
					}
                    break;

                case SetCommandType.LoggingWithFileName:
                    logFilename = (string)setCommandParameters[1];
                    try
					{
                        // Create empties an existing file. The stream is closed at once, so the
                        // call only checks the file can be written before logging switches to it.
                        FileStream fs = File.Create(logFilename);
                        fs.Close();
					}
                    catch 
					{
                        throw new InvalidArgumentsException("Specified log file cannot be created or opened.");
					}
                    GlobalProperties.LoggingMode = true;
                    GlobalProperties.SetLogFile(logFilename);
                    setCommandOutput = new string[]
                    {
                        "log enabled"
                    };
                    break;

                case SetCommandType.SetVariableValue:
                    // Blanking the type slot lets the string foreach below run without an invalid
                    // cast on the enum value.
                    setCommandParameters[0] = "";
                    string outputs = "";
                    foreach (string parameter in setCommandParameters)
                    {
                        outputs += parameter + " ";
                    }

                    setCommandOutput = new string[1];
                    string varName = (string)setCommandParameters[1];
                    // ".[" becomes "[", so "s.[2]" turns into "s[2]". The assignment "name=value"
                    // is then evaluated at the current PC in SetValue mode.
                    varName = varName.Replace(".[", "[");
                    setCommandOutput[0] = EvaluateExpr(varName + "=" + setCommandParameters[2], m_dllInterface.InvokeGetAppPC(), PrintValueDisplayMode.SetValue);

                    break;

                default:
                    setCommandOutput = new string[]
                    {
                        " Undefined error occurred."
                    };
                    break;
			}
			
			return command;
		}

		/// <summary>
		/// Executes the x command of debugger.
		/// </summary>
		/// <param name="xCommandParameters">Array of arguments to be passed to x command</param>
		/// <param name="xCommandOutput">Output of x command</param>
		/// <returns>String representing X command</returns>
		private string ExecuteXCommand (object[] xCommandParameters, out string[] xCommandOutput)
		{
			string command = "x";
			int count;
			DisplayUnitSize size;
            PrintValueDisplayMode format;
			int startAddress;
			byte[] data;

            int unitSize = 1;
			
			if (!GlobalProperties.FileLoaded)
			{
				throw new ApplicationException("No symbol table is loaded. Use the file command.");
			}
			
			if (!GlobalProperties.IsProgramRunning)
			{
				throw new ApplicationException("No program is currently running. Use the run command.");
			}
			
            // Exactly four arguments, in order: count, unit size, format and start address.
            if (xCommandParameters.Length < 4)
			{
				throw new InsufficientArgumentsException("Undefined error occurred during processing of x command.");
			}
			
			if (xCommandParameters.Length > 4)
			{
				throw new TooManyParametersException("Undefined error occurred during processing of x command.");
			}

            count = (int)xCommandParameters[0];
            size = (DisplayUnitSize)xCommandParameters[1];
            format = (PrintValueDisplayMode)xCommandParameters[2];
            startAddress = (int)xCommandParameters[3];

            int result;
            uint unsignedResult;
            int areaSize;
            string binaryText;

            // Unit size in bytes; a size not listed keeps 1.
            switch (size)
            {
                case DisplayUnitSize.Byte:
                    unitSize = 1;
                    break;

                case DisplayUnitSize.TwoBytes:
                    unitSize = 2;
                    break;

                case DisplayUnitSize.FourBytes:
                    unitSize = 4;
                    break;

                case DisplayUnitSize.EightBytes:
                    unitSize = 8;
                    break;
            }

            // Bytes read from RAM = count × unit size, so count 4 with FourBytes reads 16 bytes.
            areaSize = count * unitSize;
            data = new byte[areaSize];
            m_dllInterface.InvokeReadMemory(MemoryType.NVM_MEMRAM, startAddress, areaSize, data);

            if (data == null)
            {
                throw new UndefinedErrorException("Address cannot be read.");
            }

            switch (format)
            {
                case PrintValueDisplayMode.Binary:
                    try
                    {
                        binaryText = string.Empty;
                        foreach (byte dataByte in data)
                        {
                            // Each byte becomes 8 binary digits, concatenated in memory order:
                            // bytes 05 FF give 0000010111111111.
                            binaryText += Convert.ToString(dataByte, 2).PadLeft(8, '0');
                        }
                        GlobalProperties.PrintOutputWithoutAnnotation(binaryText);
                        xCommandOutput = null;
                    }
                    catch
                    {
                        throw new UndefinedErrorException("Value at address " + startAddress + " cannot be displayed in binary format.");
                    }
                    break;

                case PrintValueDisplayMode.Hexadecimal:
                    try
                    {
                        // The hex, signed and unsigned forms all convert the buffer as one
                        // signed_long through GetVariableValueFromByteArray, whatever count was
                        // requested.
                        result = GetVariableValueFromByteArray("signed_long", data);
                        GlobalProperties.PrintOutputWithoutAnnotation(result.ToString("X"));
                        xCommandOutput = null;
                    }
                    catch
                    {
                        throw new UndefinedErrorException("Value at address " + startAddress + " cannot be displayed in hexadecimal format.");
                    }
                    break;

                case PrintValueDisplayMode.SignedDecimal:
                    result = GetVariableValueFromByteArray("signed_long", data);
                    GlobalProperties.PrintOutputWithoutAnnotation(result.ToString());
                    xCommandOutput = null;
                    break;

                case PrintValueDisplayMode.UnsignedDecimal:
                    try
                    {
                        result = GetVariableValueFromByteArray("signed_long", data);
                        // unchecked reinterprets the same bits, so -1 prints as 4294967295.
                        unsignedResult = unchecked((uint)result);
                        GlobalProperties.PrintOutputWithoutAnnotation(unsignedResult.ToString());
                        xCommandOutput = null;
                    }
                    catch
                    {
                        throw new UndefinedErrorException("Value at address " + startAddress + " cannot be displayed in unsigned decimal format.");
                    }
                    break;

                default:
                    // Any other format prints nothing and returns no output.
                    xCommandOutput = null;
                    break;
            }
			
			return command;
		}
		#endregion
	}
}
