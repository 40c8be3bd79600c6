/*
 * Starts a gdb-style console debugger. Main fixes the thread culture to en-US, resets the global
 * settings and registers each command word with a parser and an executor. It then reads the
 * command-line options, opens the session INI file and creates either a remote or a local DLL
 * interface. It can launch a separate UI process, load a program named on the command line, and
 * for simulator-started sessions reset and run that program straight away. A web server configured
 * from the INI file runs while a read-parse-execute loop consumes standard input, and cleanup
 * follows on quit, end of input or failure. The Parse* methods split the typed line, check
 * argument counts and numbers, and return the array (or null for none) that the command processor
 * passes to the paired Execute* method.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Diagnostics;
using System.Reflection;

using ValraNo;

namespace GarneTra
{
    partial class NVMDebugger
    {
        /// <summary>
        /// Must run before ProcessCommandLineArguments, because it writes the defaults that the
        /// option parser then overrides. It must also run before any input is read, because it
        /// fills the command table that ProcessInputCommands dispatches through. Several command
        /// words share one executor and differ only in their parser, so the parser alone decides
        /// which argument shapes a word accepts.
        /// </summary>
        public void InitDebugger()
        {
            int esc = 26;
            // Records the startup directory before a later -cd option can change the process
            // directory.
            GlobalProperties.WorkingDirectory = System.Environment.CurrentDirectory;
            GlobalProperties.FileLoaded = false;
            GlobalProperties.LineCount = 10;
            char cFin = Convert.ToChar(esc);
            // AnnotationString is two copies of the character with code 26; ProcessInputCommands
            // writes it in front of annotation markers such as "post-prompt".
            GlobalProperties.AnnotationString = cFin.ToString() + Convert.ToChar(esc).ToString();
            GlobalProperties.AnnotationLevel = 0;
            GlobalProperties.LoggingMode = false;
            GlobalProperties.GDB_MI_Mode = false;
            GlobalProperties.DebuggerPrompt = "(gdb) ";
            GlobalProperties.NoUserInterface = false;
            GlobalProperties.UseLikeOperator = true;
            // Zero selects the local DLL interface in InitDebuggerInterface. Any non-zero value
            // set later by -mcxremotedbg or the INI file selects the remote one.
            GlobalProperties.CALTATRARemoteDebugging = 0;
            GlobalProperties.RunToAddr = 0;
            GlobalProperties.RunToSize = 0;
            GlobalProperties.StartedBySim = false;
            GlobalProperties.SessionID = 1;

            // Logs left by an earlier run are removed here, so each session writes fresh files
            // from the start.
            if (File.Exists(NVMDebugDLLLog))
            {
                File.Delete(NVMDebugDLLLog);
            }
            if (File.Exists(NVMDebuggerLog))
            {
                File.Delete(NVMDebuggerLog);
            }
            if (File.Exists("nvmdebugger2.log"))
            {
                File.Delete("nvmdebugger2.log");
            }

            m_XmlHandler = new XmlHandler();
            // Each AddCommand pairs a command word with a parse delegate, which turns the whole
            // typed line into an argument array, and an execute delegate that receives that array.
            m_CommandProcessor.AddCommand("run", ParseCommandWithNoArguments, ExecuteRunCommand);
            m_CommandProcessor.AddCommand("r", ParseCommandWithNoArguments, ExecuteRunCommand);
            // The short forms "n" and "s" go through the no-argument parser, so "n 3" raises an
            // error. "next 3" and "step 3" are accepted through the generic parser and reach the
            // same executors.
            m_CommandProcessor.AddCommand("n", ParseCommandWithNoArguments, ExecuteNextCommand);
            m_CommandProcessor.AddCommand("next", ParseGenericCommand, ExecuteNextCommand);
            m_CommandProcessor.AddCommand("q", ParseCommandWithNoArguments, ExecuteQuitCommand);
            m_CommandProcessor.AddCommand("quit", ParseCommandWithNoArguments, ExecuteQuitCommand);
            m_CommandProcessor.AddCommand("s", ParseCommandWithNoArguments, ExecuteStepCommand);
            m_CommandProcessor.AddCommand("step", ParseGenericCommand, ExecuteStepCommand);
            // nexti and stepi reuse ExecuteNextCommand and ExecuteStepCommand with generic
            // parsing, so the executors only see the remaining words.
            m_CommandProcessor.AddCommand("nexti", ParseGenericCommand, ExecuteNextCommand);
            m_CommandProcessor.AddCommand("stepi", ParseGenericCommand, ExecuteStepCommand);
            m_CommandProcessor.AddCommand("finish", ParseCommandWithNoArguments, ExecuteFinishCommand);
            m_CommandProcessor.AddCommand("c", ParseCommandWithNoArguments, ExecuteContinueCommand);
            m_CommandProcessor.AddCommand("continue", ParseCommandWithNoArguments, ExecuteContinueCommand);
            m_CommandProcessor.AddCommand("cont", ParseCommandWithNoArguments, ExecuteContinueCommand);
            // bt and backtrace accept one optional numeric word, which ParseBtCommand checks.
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
            // break, breakpoint, tbreak and until all share ParseBreakpointCommand and differ only
            // in the executor they reach.
            m_CommandProcessor.AddCommand("tbreak", ParseBreakpointCommand, ExecuteTBreakCommand);
            m_CommandProcessor.AddCommand("break", ParseBreakpointCommand, ExecuteBreakpointCommand);
            m_CommandProcessor.AddCommand("info", ParseInfoCommand, ExecuteInfoCommand);
            m_CommandProcessor.AddCommand("set", ParseSetCommand, ExecuteSetCommand);
            // p and print reach the same executor as output but are split by ParsePrintCommand
            // rather than ParseOutputCommand.
            m_CommandProcessor.AddCommand("p", ParsePrintCommand, ExecuteOutputCommand);
            m_CommandProcessor.AddCommand("print", ParsePrintCommand, ExecuteOutputCommand);
            m_CommandProcessor.AddCommand("x", ParseXCommand, ExecuteXCommand);
            m_CommandProcessor.AddCommand("until", ParseBreakpointCommand, ExecuteUntilCommand);
            m_CommandProcessor.AddCommand("show", ParseGenericCommand, ExecuteShowCommand);

            InitBreakpointInfo();
            InitVarDisplayInfo();
            // The application status starts at errNVMInit once initialisation is complete.
            CurrAppStatus=AllaNex.AppStatusEvent.errNVMInit;
        }

        /// <summary>
        /// Runs after ProcessCommandLineArguments, because CALTATRARemoteDebugging and SessionID
        /// are only final once the options and the INI override have been read. A missing native
        /// DLL is rethrown as ApplicationException, which Main's catch prints before it exits.
        /// </summary>
        public void InitDebuggerInterface()
        {
            try
            {
                if (GlobalProperties.CALTATRARemoteDebugging != 0)
                {
                    m_dllInterface = new RemoteDebuggerInterface(GlobalProperties.SessionID, DllLogWrite);
                }
                else
                {
                    m_dllInterface = new AllaNex.AllaNexInterface(GlobalProperties.SessionID, DllLogWrite);
                }
                // The DLL log path is built from the directory of the debugger log, so both logs
                // end up in the current directory, including after a -cd option.
                FileInfo fileInfo = new FileInfo(NVMDebuggerLog);
                m_dllInterface.InvokeSetLog(fileInfo.DirectoryName + "\\" + NVMDebugDLLLog, 80);
                // The interface is reset before WaitForStatusChange is subscribed to status
                // events.
                m_dllInterface.InvokeReset();
                m_dllInterface.statusChangedHandler += new AllaNex.AllaNexInterface.DllEventHandler(WaitForStatusChange);
            }
            catch (DllNotFoundException)
            {
                throw new ApplicationException("Dll NVMDebugDLL.dll not found. Closing the application.");
            }
        }

        /// <summary>
        /// Fits the DLL's logging callback signature. iDetails is not used; each message is written
        /// to the software log with the prefix "DLL: ".
        /// </summary>
        public static void DllLogWrite(string cMsg, int iDetails)
        {
            GlobalProperties.WriteToSoftwareLogFile("DLL: " + cMsg);
        }


        /// <summary>
        /// Reads options written as "name" or "name=value", with one leading dash of a "--" form
        /// removed, so "--annotate=2" is handled like "-annotate=2". An InvalidArgumentsException
        /// stops the loop and is only reported, so later options are ignored. Other exceptions,
        /// such as a non-numeric session ID, propagate to Main. The session INI file is opened
        /// after the try block in every case.
        /// </summary>
        public void ProcessCommandLineArguments(string[] commandLineArguments)
        {
            try
            {
                bool fileSpecified = false;
                int parseSessionID = 0;

                GlobalProperties.WriteToSoftwareLogFile(AppVersion);
                GlobalProperties.WriteToSoftwareLogFile("Command line arguments are : " + String.Join(" ", commandLineArguments));


                if (commandLineArguments.Length > 0)
                {
                    // If the last argument contains embedded options, they are split off and
                    // appended. For example, "prog.elf -i mi2" becomes "prog.elf", "-i" and "mi2".
                    // The check pos > 0 leaves alone an argument whose text begins with " -".
                    string lastArg = commandLineArguments[commandLineArguments.Length - 1];
                    int pos = lastArg.IndexOf(" -");
                    if (pos > 0)
                    {
                        string[] args2 = (lastArg.Substring(pos + 1)).Split(' ');
                        commandLineArguments[commandLineArguments.Length - 1] = lastArg.Substring(0, pos);
                        commandLineArguments = (string[])Utils.ArrayMerge(commandLineArguments, args2);
                    }
                }

                foreach (string arg in commandLineArguments)
                {
                    // Each part after splitting on '=' loses one pair of surrounding quotes, so
                    // -exefile="my prog.elf" yields the value my prog.elf.
                    string[] split = arg.Split('=');
                    for (int i = 0; i < split.Length; i++)
                    {
                        if (split[i].StartsWith("\"") && split[i].EndsWith("\""))
                        {
                            split[i] = split[i].Substring(1, split[i].Length - 2);
                        }
                    }

                    if (split.Length > 0)
                    {
                        if (split[0].StartsWith("--"))
                        {
                            split[0] = split[0].Substring(1);
                        }
                        if (split[0] == "-debug_debugger")
                        {
                            GlobalProperties.LoggingMode = true;
                        }
                        else if (split[0] == "-h" || split[0] == "-help")
                        {
                            string[] helpOutput;
                            ExecuteHelpCommand(null, out helpOutput);
                        }
                        else if (split[0] == "-annotate" && split.Length >= 2)
                        {
                            try
                            {
                                // A non-numeric level raises InvalidArgumentsException, which ends
                                // option processing through the outer catch.
                                GlobalProperties.AnnotationLevel = Convert.ToInt32(split[1]);
                            }
                            catch
                            {
                                throw new InvalidArgumentsException("Invalid argument " + split[1] + " in command line arguments.");
                            }
                        }
                        else if (split[0] == "-fullname")
                        {
                            // -fullname has the same effect as -annotate=1.
                            GlobalProperties.AnnotationLevel = 1;
                        }
                        else if (split[0] == "-args") // could be used to indicate command line options
                        {
                        }
                        else if (split[0] == "-startedbysim")
                        {
                            // A simulator-started session runs without the UI process, and Main
                            // runs the loaded program immediately.
                            GlobalProperties.StartedBySim = true;
                            GlobalProperties.NoUserInterface = true;
                        }
                        else if (split[0] == "-session")
                        {
                            // -session only sets a flag. The next argument that does not start
                            // with a dash is then parsed as the session ID, so "-session 3" sets
                            // SessionID to 3.
                            parseSessionID = 1;
                        }
                        else if (split[0] == "-mcxremotedbg")
                        {
                            // Remote mode also suppresses the UI. The INI value read at the end of
                            // this method can still override the flag.
                            GlobalProperties.CALTATRARemoteDebugging = 1;
                            GlobalProperties.NoUserInterface = true;
                        }
                        else if (split[0] == "-exefile" && split.Length >= 2)
                        {
                            // Once -exefile is seen, later bare names no longer replace the file
                            // name. A bare name that comes before -exefile is overwritten by it.
                            GlobalProperties.FileName = split[1];
                            fileSpecified = true;
                        }
                        else if (split[0] == "-cd" && split.Length >= 2)
                        {
                            // Changing directory moves the relative log files as well, so the
                            // debugger log in the new directory is deleted and the version and
                            // arguments are logged again there.
                            Directory.SetCurrentDirectory(split[1]);
                            if (File.Exists(NVMDebuggerLog))
                            {
                                File.Delete(NVMDebuggerLog);
                            }
                            GlobalProperties.WriteToSoftwareLogFile("");
                            GlobalProperties.WriteToSoftwareLogFile(AppVersion);
                            GlobalProperties.WriteToSoftwareLogFile("Command line arguments are : " + String.Join(" ", commandLineArguments));
                        }
                        else if (split[0] == "-i" && split.Length >= 2 && split[1] == "mi2")
                        {
                            GlobalProperties.GDB_MI_Mode = true;
                        }
                        else if (split[0] == "-i" || split[0] == "mi2")
                        {
                            GlobalProperties.GDB_MI_Mode = true;
                        }
                        else if (!(split[0].StartsWith("-")))
                        {
                            // A bare argument is the session ID when -session came just before it.
                            // Otherwise it is the program file, unless -exefile was given; a later
                            // bare name replaces an earlier one.
                            if (parseSessionID == 1)
                            {
                                GlobalProperties.SessionID = int.Parse(split[0]);
                                parseSessionID = 0;
                            }
                            else
                            {
                                if (!fileSpecified)
                                {
                                    GlobalProperties.FileName = split[0];
                                }
                            }
                        }
                    }
                }
                if (GlobalProperties.GDB_MI_Mode)
                {
                    // In MI mode the prompt ends with a newline instead of a trailing space.
                    GlobalProperties.DebuggerPrompt = "(gdb)\n";
                }
            }
            catch (InvalidArgumentsException e1)
            {
                GlobalProperties.PrintError("Invalid command line option");
                GlobalProperties.PrintError(e1.Message);
            }
            // The INI file name depends on the final session ID, for example "Simulation_3.dat"
            // for session 3. StartWebServer later reads from this same ini object.
            ini = new TIniFile();
            ini.OpenFile("Simulation_" + GlobalProperties.SessionID + ".dat");
            // The INI RemoteDebugging entry takes precedence, and the command-line value is used
            // only as its default.
            GlobalProperties.CALTATRARemoteDebugging = ini.GetINIInt("Simulator", "RemoteDebugging", GlobalProperties.CALTATRARemoteDebugging);
        }

        /// <summary>
        /// Reached on quit, on end of input, on UI exit and from Main's error path. If
        /// m_dllInterface was never created, the exception raised here is swallowed by Main's
        /// catch.
        /// </summary>
        private void CloseApplication()
        {
            m_dllInterface.InvokeDone();
        }

        /// <summary>
        /// The steps run in a fixed order: init, option parsing, interface creation, optional UI,
        /// file load, optional auto-run, then the input loop with the web server running around it.
        /// </summary>
        private static void Main(string[] args)
        {
            try
            {
                Console.WriteLine(AppVersion);
                // A fixed en-US culture keeps number formatting stable, for example the decimal
                // point in the BIOS version line.
                Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US", false);
                Thread.CurrentThread.CurrentUICulture = Thread.CurrentThread.CurrentCulture;

                nvmDebugger = new NVMDebugger();

                nvmDebugger.InitDebugger();
                nvmDebugger.ProcessCommandLineArguments(args);
                nvmDebugger.InitDebuggerInterface();

                // The BIOS version integer is divided by 100 and shown with two decimals, so 123
                // prints as "1.23" and 5 as "0.05".
                string cBiosVer = "bios version: " + (nvmDebugger.m_dllInterface.InvokeGetBiosVer() / 100.0).ToString("##0.00");
                
                Console.WriteLine(cBiosVer);
                GlobalProperties.WriteToSoftwareLogFile(cBiosVer);
                
                if (GlobalProperties.CALTATRARemoteDebugging != 0)
                {
                    Console.WriteLine("Remote debugging mode");
                    GlobalProperties.WriteToSoftwareLogFile("Remote debugging mode");
                }

                if (!GlobalProperties.NoUserInterface)
                {
                    nvmDebugger.StartUI();
                    Thread.Sleep(100);
                }
                // A file named on the command line is loaded through the same executor as the file
                // command. This bypasses ParseFileCommand, and the executor's output is printed
                // directly.
                if (GlobalProperties.FileName != null)
                {
                    object[] argFile = new object[] { GlobalProperties.FileName };
                    string[] output3;
                    nvmDebugger.ExecuteFileCommand(argFile, out output3);
                    GlobalProperties.PrintOutput(output3);
                }
                
                // Auto-run happens only if the load succeeded, as shown by FileLoaded.
                // IsProgramRunning is set before InvokeRun starts the program.
                if (GlobalProperties.StartedBySim && GlobalProperties.FileLoaded)
                {
                    nvmDebugger.m_dllInterface.InvokeReset();
                    GlobalProperties.IsProgramRunning = true;
                    nvmDebugger.m_dllInterface.InvokeRun(AllaNex.RunMode.NVM_RUN, 0, 0);
                }
                // The web server runs only as long as the input loop.
                StartWebServer();
                nvmDebugger.ProcessInputCommands();
                StopWebServer();
                nvmDebugger.CloseApplication();
            }
            catch (Exception e)
            {
                GlobalProperties.PrintOutput(e.Message);
                GlobalProperties.PrintOutput(e.StackTrace);
                try
                {
                   StopWebServer();
                }
                catch
                {
                }
                try
                {
                    nvmDebugger.CloseApplication();
                }
                catch
                {
                }
            }

            // Runs after both normal and failed runs. Events are switched off first, so closing
            // the UI does not fire UIProcess_Exited, which would call Environment.Exit before the
            // rest of this cleanup. The catch covers the case where the UI process was never
            // started.
            try
            {
                nvmDebugger.UIProcess.EnableRaisingEvents = false;
                nvmDebugger.UIProcess.CloseMainWindow();
            }
            catch (Exception)
            {
                //ignore any exception at this point.
            }
            if (nvmDebugger.m_dllInterface != null)
            {
                nvmDebugger.m_dllInterface.InvokeDone();
            }
            try
            {
                // The debugger log is kept only when -debug_debugger turned logging mode on.
                if (!GlobalProperties.LoggingMode)
                {
                    File.Delete(NVMDebuggerLog);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Starts NSimulator.exe from the directory of the executing assembly and passes the
        /// session ID, so the UI attaches to the same session number. Raising events is enabled so
        /// that closing the UI ends the debugger.
        /// </summary>
        private void StartUI()
        {
            Assembly a = Assembly.GetExecutingAssembly();
            FileInfo fi = new FileInfo(a.Location);

            UIProcess.StartInfo.FileName = fi.DirectoryName+"\\NSimulator.exe";
            string[] args = Environment.GetCommandLineArgs();
            args[0] = "";
            UIProcess.StartInfo.Arguments = "-debuggerui -session " + GlobalProperties.SessionID;
            UIProcess.StartInfo.WorkingDirectory = Environment.CurrentDirectory;
            UIProcess.StartInfo.WindowStyle = ProcessWindowStyle.Normal;
            UIProcess.Exited += new EventHandler(UIProcess_Exited);
            UIProcess.EnableRaisingEvents = true;
            UIProcess.Start();
        }

        /// <summary>
        /// Runs when the UI process exits. It ends the whole debugger process with code 0, which
        /// skips the remaining steps in Main such as stopping the web server.
        /// </summary>
        void UIProcess_Exited(object sender, EventArgs e)
        {
            GlobalProperties.WriteToSoftwareLogFile("UI have been closed");
            CloseApplication();
            Environment.Exit(0);
        }

        /// <summary>
        /// Exceptions from parsing or executing a command are printed and the loop carries on, so a
        /// bad command never ends the session. The loop ends only when standard input returns null
        /// or a quit command succeeds.
        /// </summary>
        private void ProcessInputCommands()
        {

            while (true)
            {
                try
                {
                    GlobalProperties.ShowDebuggerPrompt();

                    string inputCommand = Console.ReadLine();

                    // Console.ReadLine returns null once standard input is closed, which is
                    // treated like quit.
                    if (inputCommand == null)
                    {
                        GlobalProperties.WriteToSoftwareLogFile("StdIn have been closed, closing application.");
                        CloseApplication();
                        break;
                    }

                    // At annotation levels 2 and 3, the post-prompt marker is written after input
                    // is read and before the command runs.
                    if (GlobalProperties.AnnotationLevel == 2 || GlobalProperties.AnnotationLevel == 3)
                    {
                        Console.WriteLine(GlobalProperties.AnnotationString + "post-prompt");
                    }

                    inputCommand = inputCommand.Trim();
                    // Blank or whitespace-only lines only redisplay the prompt.
                    if (inputCommand.Length == 0)
                    {
                        continue;
                    }

                    GlobalProperties.WriteToSoftwareLogFile("Command is : " + inputCommand);

                    // ParseCommand returns the command name. After a successful execution that
                    // name is compared, ignoring case, with "quit" and "q" to decide whether to
                    // leave the loop.
                    string cmd = m_CommandProcessor.ParseCommand(inputCommand);
                    if (m_CommandProcessor.ExecuteCommand(cmd))
                    {
                        if (cmd.Equals("quit", StringComparison.OrdinalIgnoreCase) || cmd.Equals("q", StringComparison.OrdinalIgnoreCase))
                        {
                            CloseApplication();
                            break;
                        }
                    }
                }
                catch (Exception e2)
                {
                    GlobalProperties.PrintError(e2.Message);
                }

            }

            return;
        }

        /// <summary>
        /// Searches m_XmlHandlers in order and returns the base handler of the first entry whose
        /// TaskID matches. It returns null when the list is null or no entry matches.
        /// </summary>
        public XmlHandler GetXmlHandlerForThread(int iThreadID)
        {
            if (m_XmlHandlers != null)
            {
                foreach (XmlHandler xmlHandler in m_XmlHandlers)
                {
                    if (xmlHandler.TaskID == iThreadID)
                    {
                        return xmlHandler.GetBaseXmlHandler();
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Needs the ini object opened by ProcessCommandLineArguments. A port of 0, which is the
        /// INI default, keeps the server off.
        /// </summary>
        public static void StartWebServer()
        {
            CALTATRAWebServer.ServerName = "CALTATRAWeb/1.0";
            CALTATRAWebServer.ServerPort = nvmDebugger.ini.GetINIInt("Simulator", "CALTATRAWebPort", 0);
            CALTATRAWebServer.BaseDir = nvmDebugger.ini.GetINIString("Simulator", "CALTATRAWebHttp", ".\\CALTATRAWeb\\http");
            // With the default BaseDir ".\CALTATRAWeb\http", the file checked is
            // ".\CALTATRAWeb\http\..\config\authentication.xml". If it is missing, port 0 is also
            // written back to the INI, so later sessions read 0 from there.
            if(!System.IO.File.Exists(CALTATRAWebServer.BaseDir+"\\..\\config\\authentication.xml"))
            { 
                CALTATRAWebServer.ServerPort=0;
                nvmDebugger.ini.SetINIInt("Simulator", "CALTATRAWebPort", 0);
            }
            
            if (CALTATRAWebServer.ServerPort > 0)
            {
                // Authentication settings are read from BaseDir only after listening has started.
                CALTATRAWebServer.StartListening();
                TMyWebAuth.InitCheckSessID();
                TMyWebAuth.ReadAuthParams(CALTATRAWebServer.BaseDir);
            }
        }

        public static void StopWebServer()
        {
            // Called on every exit path from Main, including when the port was 0 and listening
            // never started.
            CALTATRAWebServer.StopListening();
        }

        /// <summary>
        /// Most parsers here split on single spaces, so each extra space inside a command adds an
        /// empty word and counts toward the argument total. Returning null tells the executor there
        /// are no arguments, and any word after the command name raises an error.
        /// </summary>
        private object[] ParseCommandWithNoArguments(string commandName)
        {
            string[] args = commandName.Split(' ');
            if (args.Length != 1)
            {
                throw new InvalidArgumentsException(args[0] + " command does not take any arguments.");
            }
            // no arguments to pass to command function. Hence send null.
            return null;
        }

        /// <summary>
        /// Every word after "cd" becomes its own argument, so "cd My Dir" yields "My" and "Dir" as
        /// separate entries.
        /// </summary>
        private object[] ParseCdCommand(string commandName)
        {
            string[] args = commandName.Split(' ');
            if (args.Length < 2)
            {
                throw new InsufficientArgumentsException("cd command required one argument.");
            }

            object[] arguments = new object[args.Length - 1];
            for (int i = 1; i < args.Length; i++)
            {
                arguments[i - 1] = args[i];
            }

            return arguments;
        }

        /// <summary>
        /// A second load is refused at parse time, before the executor runs. The file load done by
        /// Main does not pass through this check.
        /// </summary>
        private object[] ParseFileCommand(string commandName)
        {
            if (GlobalProperties.FileLoaded)
            {
                throw new ApplicationException("A file is already loaded for execution. Cannot load second file for execution.");
            }
            string[] args = commandName.Split(' ');
            if (args.Length < 2)
            {
                throw new InsufficientArgumentsException("No file specified for loading");
            }

            object[] arguments = new object[args.Length - 1];
            for (int i = 1; i < args.Length; i++)
            {
                arguments[i - 1] = args[i];
            }

            return arguments;
        }

        /// <summary>
        /// Accepts no word or one integer, which is returned as a boxed int. For example, "list 0"
        /// gives 0, while "list -5" and "list abc" raise InvalidArgumentsException.
        /// </summary>
        private object[] ParseListCommand(string commandName)
        {
            string[] args = commandName.Split(' ');
            if (args.Length > 2)
            {
                throw new TooManyParametersException("List command requires at most one parameter");
            }

            if (args.Length == 1)
            {
                return null;
            }
            else
            {
                object[] arguments = new object[1];
                
                try
                {
                    arguments[0] = int.Parse(args[1]);
                }
                catch
                {
                    throw new InvalidArgumentsException(args[1]);
                }

                if (int.Parse(args[1]) < 0)
                {
                    throw new InvalidArgumentsException("a positive argument is expected.");
                }
                return (arguments);
            }
        }

        /// <summary>
        /// The optional word must be a registered command name, so "help run" passes and "help foo"
        /// is rejected.
        /// </summary>
        private object[] ParseHelpCommand(string commandName)
        {
            string[] args = commandName.Split(' ');

            if (args.Length > 2)
            {
                throw new TooManyParametersException("Help command can take at most one argument as command name.");
            }

            object[] arguments;

            if (args.Length == 1)
            {
                arguments = null;
            }
            else
            {
                if (m_CommandProcessor.IsCommandExists(args[1]))
                {
                    arguments = new object[args.Length - 1];
                    for (int i = 1; i < args.Length; i++)
                    {
                        arguments[i - 1] = args[i];
                    }
                }
                else
                {
                    throw new InvalidArgumentsException("command specified does not exist. Try using help to get list of commands");
                }
            }

            return arguments;
        }

        /// <summary>
        /// Exactly one word must follow watch, so an expression containing spaces is rejected as
        /// too many parameters.
        /// </summary>
        private object[] ParseWatchCommand(string commandName)
        {
            string[] args = commandName.Split(' ');
            if (args.Length == 1)
            {
                throw new InsufficientArgumentsException("Watch command requires an argument");
            }

            if (args.Length > 2)
            {
                throw new TooManyParametersException("Watch command requires only one argument");
            }

            object[] arguments = new object[1];
            arguments[0] = args[1];
            return arguments;
        }

        /// <summary>
        /// Brackets act as separators and empty entries are dropped, so "display arr[10]" yields
        /// the name "arr" and the length 10, while "display x" yields only "x". A non-numeric
        /// length is rejected.
        /// </summary>
        private object[] ParseDisplayCommand(string commandName)
        {
            string[] args = commandName.Split(new char[] { ' ', '[', ']'}, StringSplitOptions.RemoveEmptyEntries);

            if (args.Length == 1)
            {
                throw new InsufficientArgumentsException("Display command requires an argument");
            }

            if (args.Length > 3)
            {
                throw new TooManyParametersException("Display command requires only one argument");
            }

            object[] arguments;

            if (args.Length == 2)
            {
                arguments = new object[1];
                arguments[0] = args[1];
            }
            else
            {
                int arrayLen;

                try
                {
                    arrayLen = Convert.ToInt32(args[2]);
                }
                catch
                {
                    throw new InvalidArgumentsException("Invalid argument " + args[2] + " specified.");
                }

                arguments = new object[2];
                arguments[0] = args[1];
                arguments[1] = arrayLen;
            }
            return arguments;
        }

        /// <summary>
        /// Drops the command word and returns the rest, which may be an empty array rather than
        /// null. For example, "next 3" gives ["3"] and "show a[1]" gives ["a", "1"].
        /// </summary>
        private object[] ParseGenericCommand(string commandName)
        {
            string[] args = commandName.Split(new char[] { ' ', '[', ']' }, StringSplitOptions.RemoveEmptyEntries);
            args = (string[])Utils.RemoveFromArray(args, 0,1);
            return args;
        }

        /// <summary>
        /// Splits only on spaces, so brackets stay inside words: "print a[2]" gives ["a[2]"].
        /// </summary>
        private object[] ParseOutputCommand(string commandName)
        {
            string[] args = commandName.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            args = (string[])Utils.RemoveFromArray(args, 0,1);
            return args;
        }

        /// <summary>
        /// The optional word must parse as an integer, but it is passed on as the original string.
        /// </summary>
        private object[] ParseUndisplayCommand(string commandName)
        {
            string[] args = commandName.Split(' ');
            if (args.Length > 2)
            {
                throw new TooManyParametersException("Display command requires only one argument");
            }

            object[] arguments;
            if (args.Length == 1)
            {
                arguments = null;
            }
            else
            {
                try
                {
                    Convert.ToInt32(args[1]);
                }
                catch
                {
                    throw new InvalidArgumentsException("Display command takes only interger arguments.");
                }
                arguments = new object[1];
                arguments[0] = args[1];
            }
            return arguments;
        }

        /// <summary>
        /// Like undisplay, this accepts one optional integer word, checks it, and passes it on as
        /// the original string.
        /// </summary>
        private object[] ParseBtCommand(string commandName)
        {
            string[] args = commandName.Split(' ');
            object[] arguments;
            if (args.Length > 2)
            {
                arguments = null;
                throw new TooManyParametersException("bt command requires only one optional argument");
            }

            if (args.Length == 1)
            {
                arguments = null;
            }
            else
            {
                try
                {
                    Convert.ToInt32(args[1]);
                }
                catch
                {
                    throw new InvalidArgumentsException("Display command takes only interger arguments.");
                }
                arguments = new object[1];
                arguments[0] = args[1];
            }
            return arguments;
        }

        /// <summary>
        /// Same rules as ParseListCommand: no word, or one integer of zero or more returned as a
        /// boxed int.
        /// </summary>
        private object[] ParseClearCommand(string commandName)
        {
            string[] args = commandName.Split(' ');

            if (args.Length > 2)
            {
                throw new TooManyParametersException("Clear command requires at most one parameter");
            }

            if (args.Length == 1)
            {
                return null;
            }
            else
            {
                object[] arguments = new object[1];
                try
                {
                    arguments[0] = int.Parse(args[1]);
                }
                catch
                {
                    throw new InvalidArgumentsException(args[1]);
                }

                if (int.Parse(args[1]) < 0)
                {
                    throw new InvalidArgumentsException("a positive argument is expected.");
                }
                return arguments;
            }
        }

        /// <summary>
        /// An optional "breakpoints" word is removed first, so "delete breakpoints 2" parses like
        /// "delete 2" and "delete breakpoints" like a bare "delete". The number then follows the
        /// same rules as list and clear.
        /// </summary>
        private object[] ParseDeleteCommand(string commandString)
        {
            string[] args = commandString.Split(' ');

            if (args.Length >= 2 && args[1]=="breakpoints")
            {
                args = (string[])Utils.RemoveFromArray(args, 1, 1);
            }

            if (args.Length > 2)
            {
                throw new TooManyParametersException("Delete command requires at most one parameter");
            }

            if (args.Length == 1)
            {
                return null;
            }
            else
            {
                object[] arguments = new object[1];
                try
                {
                    arguments[0] = int.Parse(args[1]);
                }
                catch
                {
                    throw new InvalidArgumentsException(args[1]);
                }

                if (int.Parse(args[1]) < 0)
                {
                    throw new InvalidArgumentsException("a positive argument is expected.");
                }
                return arguments;
            }
        }

        /// <summary>
        /// Returns up to two words as unchecked strings, for example "enable 1 2" gives ["1", "2"].
        /// With no words it returns null.
        /// </summary>
        private object[] ParseEnableCommand(string commandName)
        {
            string[] args = commandName.Split(' ');

            if (args.Length > 3)
            {
                throw new TooManyParametersException("enable command can take at most two parameters.");
            }

            if (args.Length == 1)
            {
                return null;
            }
            else if (args.Length == 2)
            {
                object[] arguments = new object[1];
                arguments[0] = args[1];
                return arguments;
            }
            else
            {
                object[] arguments = new object[2];
                arguments[0] = args[1];
                arguments[1] = args[2];
                return arguments;
            }
        }

        /// <summary>
        /// Uses the same rules as ParseEnableCommand: up to two unchecked words, or null when none
        /// are given.
        /// </summary>
        private object[] ParseDisableCommand(string commandName)
        {
            string[] args = commandName.Split(' ');

            if (args.Length > 3)
            {
                throw new TooManyParametersException("disable command can take at most two parameters.");
            }

            if (args.Length == 1)
            {
                return null;
            }
            else if (args.Length == 2)
            {
                object[] arguments = new object[1];
                arguments[0] = args[1];
                return arguments;
            }
            else
            {
                object[] arguments = new object[2];
                arguments[0] = args[1];
                arguments[1] = args[2];
                return arguments;
            }
        }
    }
}
