/*
 * Translates GDB/MI commands from a front end into plain console debugger commands, then turns the
 * plain output back into MI result records such as `^done,...` or `^error,...`. TranslateMICommand
 * strips the numeric token, expands short aliases and records the command and its arguments. It
 * then either rewrites the line into a console equivalent or substitutes the no-op `set confirm
 * off` and does the work itself (variable objects, frame selection). TranslateMICommandOutput then
 * uses the recorded command, token and `lastVarObject` to build the reply, parsing backtrace text
 * into frame records where needed. TranslateMIErrorCommandOutput, if called in between, stores an
 * error that the output step repeats. Everything passes through instance fields, so each command
 * call must be followed by its own output call before the next command.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows.Forms;
using System.Diagnostics;
using System.Security.Policy;

namespace NVMDebugger
{
    partial class NVMDebugger
    {
        /// <summary>
        /// File name constants for the debugger's own log and the DLL-side log.
        /// </summary>
        public const String NVMDebuggerLog = "nvmdebugger.log";
        public const String NVMDebugDLLLog = "nvmdebugdll.log";
        /// <summary>
        /// Cap on the length of an output string, in characters.
        /// </summary>
        public const int    MaxOutputStringLength = 2000;
        public const int    MaxOutputDeept = 3;
        const int           ALL_ELEMENTS = -1;
        const int           INVALID_CODEADDRESS = -1;
        const int           INVALID_CODESIZE = -1;
        const int           INVALID_LINE_NO = -1;
        const int           INVALID_VALUE = -1;

        /// <summary>
        /// Numeric MI token split off the current command and put in front of every reply line,
        /// e.g. "12" for "12-exec-run", so the front end can match answers to requests; empty when
        /// the command has none.
        /// </summary>
        private String gdbmi_token;
        /// <summary>
        /// First word of the translated command, e.g. "-stack-list-frames";
        /// TranslateMICommandOutput chooses its reply format by comparing against this.
        /// </summary>
        private string LastGDBMICommand;
        /// <summary>
        /// Everything after the command word, still with its leading space; parseArguments trims
        /// and splits it.
        /// </summary>
        private String LastGDBMIArguments;
        /// <summary>
        /// Parallel arrays indexed by frame level, all rebuilt together by parseStackTrace from the
        /// last backtrace: full frame records, argument lists without values, and argument lists
        /// with values.
        /// </summary>
        private string[] stackTraceAsGDBFrames;
        private string[] stackArgumensAsGDBFrames;
        private string[] stackArgumensAsGDBFramesVal;
        /// <summary>
        /// Parsed argument trees per frame; parseStackTrace refills this but does not clear it when
        /// parsing fails.
        /// </summary>
        private VariableValueTree[] stackArgumensAsTreeStructure;
        /// <summary>
        /// Tokens of LastGDBMIArguments with surrounding quotes removed; the int array holds the
        /// same tokens parsed as numbers, with 0 for any token that is not a number.
        /// </summary>
        private String[] LastGDBMIArgumentsArray;
        private int[] LastGDBMIArgumentsAsIntArray;

        /// <summary>
        /// Variable object touched by the most recent create, lookup or evaluate; the output step
        /// reads it to build the reply.
        /// </summary>
        private VariableObjectElm lastVarObject;
        
        public AppStatusEvent CurrAppStatus;
        public static String AppVersion;
        private XmlHandler m_XmlHandler;
        private XmlHandler[] m_XmlHandlers;
        public LandeTec.TIniFile ini;
        static TSimulateUI SimulatorUI;

        public static NVMDebugger nvmDebugger;
    
        public String m_RunningProgram;        // The file name of the application being debugged

        public AllaNexInterface m_dllInterface;
        /// <summary>
        /// Shared by all instances, like the breakpoint counter and watch list below.
        /// </summary>
        private static DataTable m_breakpointInfo = null;
        public static int BreakpointCount = 0;

        private static int WatchIndex = 0;
        /// <summary>
        /// Fixed-size watch table; WatchIndex is the shared position into it.
        /// </summary>
        private static GlobalProperties.VariableInfo[] WatchList = new GlobalProperties.VariableInfo[GlobalProperties.MAX_WATCH_LIST_NUMBER];


        /// <summary>
        /// Turns one incoming line into the command actually sent to the debugger, and records
        /// token, command and arguments for the output step. It returns the line unchanged outside
        /// MI mode, and throws InvalidArgumentsException or InsufficientArgumentsException for
        /// rejected variable-object or argument-count cases.
        /// </summary>
        public String TranslateMICommand(String commandString) {
            // Clear state left by the previous command so a stale token or error is not replayed
            // in this reply.
            gdbmi_token = "";
            error_occurred = false;
            error_msg = "";
            // Outside MI mode nothing is recorded, so the output translation also passes data
            // through unchanged.
            if (!GlobalProperties.GDB_MI_Mode)
                return commandString;
            {
                // The token ends at the first '-', or at the first space when there is none.
                // Example: "7-exec-next" gives token "7" and command "-exec-next"; "7 info
                // threads" gives token "7" and command " info threads". That leading space is why
                // several checks below compare against " info ..." or " kill".
                int i = commandString.IndexOf("-");
                if (i < 0)
                    i = commandString.IndexOf(" ");
                if (i < 0)
                    i = commandString.Length;
                // A token is split off only when the line starts with a digit and the split point
                // is past position 0.
                if ((i > 0) && ("0123456789".IndexOf(commandString.Substring(0, 1)) >= 0)) {
                    gdbmi_token = commandString.Substring(0, i);
                    commandString = commandString.Substring(i);
                }
            }
            // Short aliases are expanded to full MI names first, so every later check only needs
            // to match full names.
            if (commandString.StartsWith("-bi "))
                commandString = commandString.Replace("-bi ", "-break-insert ");
            if (commandString.StartsWith("-slf"))
                commandString = commandString.Replace("-slf", "-stack-list-frames");
            if (commandString.StartsWith("-sll"))
                commandString = commandString.Replace("-sll", "-stack-list-locals");
            if (commandString.StartsWith("-ssf "))
                commandString = commandString.Replace("-ssf ", "-stack-select-frame ");
            if (commandString.StartsWith("-vc "))
                commandString = commandString.Replace("-vc ", "-var-create ");
            if (commandString.StartsWith("-vee "))
                commandString = commandString.Replace("-vee ", "-var-evaluate-expression ");
            if (commandString.StartsWith("-dee "))
                commandString = commandString.Replace("-dee ", "-data-evaluate-expression ");

            // The appended space lets Split return the whole line as the first word when there are
            // no arguments, e.g. "-exec-run" leads to command "-exec-run" with arguments "".
            LastGDBMICommand = (commandString + " ").Split(' ')[0];
            // Example: "-break-insert main.c:10" gives LastGDBMICommand "-break-insert" and
            // LastGDBMIArguments " main.c:10".
            if (commandString.Length > LastGDBMICommand.Length) {
                LastGDBMIArguments = commandString.Substring(LastGDBMICommand.Length);
            }
            else
                LastGDBMIArguments = "";

            // Commands in this chain are either not supported by the back end or answered locally
            // from LastGDBMICommand. Each is replaced by the harmless "set confirm off" so the
            // debugger still runs something and produces output. Specific prefixes must stay above
            // general ones: "-gdb-set width" before "-gdb-set", "-break-insert -t main" before
            // "-break-insert -t", and that before the plain "-break-insert".
            if (commandString == "")
                commandString = "set confirm off";
            else if (commandString.StartsWith("-gdb-set width"))
                commandString = "set confirm off";
            else if (commandString.StartsWith("-gdb-set height"))
                commandString = "set confirm off";
            else if (commandString.StartsWith("-gdb-set stop-on-solib-events"))
                commandString = "set confirm off";
            else if (commandString.StartsWith("-gdb-set new-console"))
                commandString = "set confirm off";
            else if (commandString.StartsWith("-interpreter-exec console echo"))
                commandString = "set confirm off";
            else if (commandString.StartsWith("-exec-arguments"))
                commandString = "set confirm off";
            else if (commandString.StartsWith("-environment-cd"))
                commandString = "set confirm off";
            else if (commandString.StartsWith("-break-insert -t main"))
                commandString = "set confirm off";
            else if (commandString.StartsWith("-environment-directory"))
                commandString = "set confirm off";
            else if (commandString.StartsWith(" info threads"))
                commandString = "set confirm off";
            else if (commandString.StartsWith(" info program"))
                commandString = "set confirm off";
            else if (commandString.StartsWith(" info proc"))
                commandString = "set confirm off";
            else if (commandString.StartsWith(" info signals"))
                commandString = "set confirm off";
            else if (commandString.StartsWith("-data-disassemble"))
                commandString = "set confirm off";
            else if (commandString.StartsWith(" kill"))
                commandString = "set confirm off";
            else if (commandString.StartsWith(" jump"))
                commandString = "set confirm off";
            else if (commandString.StartsWith(" info sharedlibrary"))
                commandString = "set confirm off";
            else if (commandString.StartsWith("-gdb-exit"))
                commandString = "set confirm off";
            else if (commandString.StartsWith("-var-update"))
                commandString = "set confirm off";
            else if (commandString.StartsWith(" ptype"))
                commandString = "set confirm off";
            else if (commandString.StartsWith("-var-set-format"))
                commandString = "set confirm off";
            else if (commandString.StartsWith("-data-list-changed-registers"))
                commandString = "set confirm off";
            else if (commandString.StartsWith("-data-list-register-names"))
                commandString = "set confirm off";
            else if (commandString.StartsWith("-stack-list-locals"))
                commandString = "set confirm off";
            else if (commandString.StartsWith("-var-show-attributes"))
                commandString = "set confirm off";
            else if (commandString.StartsWith("-data-evaluate-expression $_exitcode")) {
                // Eclipse sometimes tries to get exitcode just after -exec-run ... important is "void" value, that means "still running"
                currentVarname = "$_exitcode";
                // The `void` reply itself is produced in TranslateMICommandOutput, keyed on
                // currentVarname.
                commandString = "set confirm off";
            }
            else if (commandString.StartsWith("-gdb-set"))
                commandString = commandString.Replace("-gdb-set", "set");
            else if (commandString.StartsWith("-gdb-exit"))
                commandString = commandString.Replace("-gdb-exit", "quit");
            else if (commandString.StartsWith("-interpreter-exec console "))
                commandString = commandString.Replace("-interpreter-exec console ", "");
            else if (commandString.StartsWith("-gdb-show"))
                commandString = commandString.Replace("-gdb-show", "show");
            else if (commandString.StartsWith("-exec-run"))
                commandString = commandString.Replace("-exec-run", "run");
            else if (commandString.StartsWith("-exec-until"))
                commandString = commandString.Replace("-exec-until", "until");
            else if (commandString.StartsWith("-exec-finish"))
                commandString = commandString.Replace("-exec-finish", "finish");
            else if (commandString.StartsWith("-exec-continue"))
                commandString = commandString.Replace("-exec-continue", "continue");
            else if (commandString.StartsWith("-exec-step"))
                commandString = commandString.Replace("-exec-step", "step");
            else if (commandString.StartsWith("-exec-next"))
                commandString = commandString.Replace("-exec-next", "next");
            else if (commandString.StartsWith("-break-watch"))
                commandString = commandString.Replace("-break-watch", "watch");
            else if (commandString.StartsWith("-stack-info-depth")) {
                // All three stack queries run a plain backtrace; the output step counts its lines
                // for the depth or parses them into frame or argument records.
                commandString = "backtrace";
            }
            else if (commandString.StartsWith("-stack-list-frames")) {
                commandString = "backtrace";
            }
            else if (commandString.StartsWith("-stack-list-arguments")) {
                commandString = "backtrace";
            }
            else if (commandString.StartsWith("-stack-select-frame")) {
                // Exactly one argument is required; a non-numeric frame becomes 0 through
                // parseArguments.
                parseArguments();
                checkNumArguments(1, "-stack-select-frame");
                // The selected frame is only remembered here; it is used by -stack-list-locals and
                // by variable objects created with frame "*".
                currentStackFramenumber = LastGDBMIArgumentsAsIntArray[0];
                commandString = "set confirm off";
            }
            else if (commandString.StartsWith("-break-disable")) {
                // Example: "-break-disable 3" becomes "disable break 3"; any argument count other
                // than one throws.
                parseArguments();
                checkNumArguments(1, "-break-disable");
                int breakpointNo = LastGDBMIArgumentsAsIntArray[0];
                commandString="disable break " + breakpointNo;
            }
            else if (commandString.StartsWith("-break-enable")) {
                parseArguments();
                checkNumArguments(1, "-break-enable");
                int breakpointNo = LastGDBMIArgumentsAsIntArray[0];
                commandString = "enable break " + breakpointNo;
            }
            else if (commandString.StartsWith("-break-delete"))
                commandString = commandString.Replace("-break-delete", "delete");
            else if (commandString.StartsWith("-break-insert -t"))
                commandString = commandString.Replace("-break-insert -t", "tbreak");
            else
            {
                // Checked before the generic -break-insert rewrite, which would otherwise pass the
                // condition through.
                if (commandString.StartsWith("-break-insert -c")) {
                    throw new InvalidArgumentsException("Conditional breakpoints not allowed.");
                }
                if (commandString.StartsWith("-break-insert"))
                    commandString = commandString.Replace("-break-insert", "break");
                else if (commandString.StartsWith("-var-create"))
                {
                    // "-var-create name frame expr" builds and registers the object immediately;
                    // its reply is produced from lastVarObject in the output step.
                    createVarObject(commandString);
                    commandString = "set confirm off";
                }
                else if (commandString.StartsWith("-var-delete"))
                {
                    // Throws when the name is not registered, so an unknown name yields an
                    // exception rather than an MI reply.
                    deleteVarObject(commandString);
                    commandString = "set confirm off";
                }
                else if (commandString.StartsWith("-var-evaluate-expression"))
                {
                    // Resolves "varN.field" to the underlying variable path and makes
                    // lastVarObject the referenced object.
                    currentVarname = lookupVarObject(commandString);
                    commandString = "set confirm off";
                }
                else if (commandString.StartsWith("-data-evaluate-expression"))
                {
                    createVarObject(commandString, "-", "*");
                    currentVarname = lastVarObject.varName;
                    commandString = "set confirm off";
                }
                else if (commandString.StartsWith("-var-list-children"))
                {
                    // The children reply is built later from lastVarObject, after evaluating it
                    // again against the current frames.
                    currentVarname = lookupVarObject(commandString);
                    commandString = "set confirm off";
                }
                else if (commandString.StartsWith("-var-info-expression"))
                {
                    currentVarname = lookupVarObject(commandString);
                    commandString = "set confirm off";
                }
            }

            return commandString;
        }


        /// <summary>
        /// Builds the MI reply for the last command from the console output lines. The branch is
        /// chosen from LastGDBMICommand, and every reply line starts with gdbmi_token.
        /// </summary>
        public String[] TranslateMICommandOutput(String[] commandExecutionOutput) {
            if (!GlobalProperties.GDB_MI_Mode)
                return commandExecutionOutput;

            // An error recorded by TranslateMIErrorCommandOutput since the last TranslateMICommand
            // replaces whatever output arrived.
            if (error_occurred) {
                commandExecutionOutput = new String[] { gdbmi_token + error_msg };
                return commandExecutionOutput;
            }

            if (LastGDBMICommand == "-break-insert")
                commandExecutionOutput = convertBreakpointOutput(commandExecutionOutput, gdbmi_token);
            else if (LastGDBMICommand == "-var-show-attributes") {
                // Fixed replies for queries that are not really supported: variables are reported
                // non-editable, and update and register lists come back empty.
                commandExecutionOutput = new String[] {gdbmi_token + "^done,status=noneditable" };
            }
            else if (LastGDBMICommand == "-stack-info-depth") {
                // One backtrace line per frame, so three lines become `^done,depth="3"`.
                int depth = commandExecutionOutput.Length;
                commandExecutionOutput = new String[] { gdbmi_token + "^done,depth=\"" + depth + "\"" };
            }
            else if (LastGDBMICommand == "-stack-list-frames") {
                commandExecutionOutput = convertStackFramesToFramesOutput(commandExecutionOutput, gdbmi_token);
            }
            else if (LastGDBMICommand == "-stack-list-arguments") {
                commandExecutionOutput = convertStackFramesToArgumentsOutput(commandExecutionOutput, gdbmi_token);
            }
            else if (LastGDBMICommand == "-stack-list-locals") {
                // Locals come from the frame chosen by the last -stack-select-frame, or whatever
                // currentStackFramenumber holds otherwise.
                String locVars = getLocalVarsFromFrame(currentStackFramenumber);
                commandExecutionOutput = new String[] { gdbmi_token + "^done,locals=[" + locVars + "]" };
            }
            else if (LastGDBMICommand == "-var-create") {
                // lastVarObject was created and evaluated during TranslateMICommand.
                commandExecutionOutput = new String[] { gdbmi_token + "^done," + lastVarObject.ToString() };
            } 
            else if (LastGDBMICommand == "-var-delete") {
                commandExecutionOutput = new String[] { gdbmi_token + "^done,ndeleted=\"1\"" };
            }
            else if (LastGDBMICommand == "-var-evaluate-expression") {
                // currentVarname may carry a ".field" tail beyond the object's own variable name.
                commandExecutionOutput = getVariableValueFromVarObject(lastVarObject, currentVarname);
            }
            else if (LastGDBMICommand == "-data-evaluate-expression") {
                // The marker set during command translation answers `void` without looking
                // anything up.
                if (currentVarname.Equals("$_exitcode")) {
                    commandExecutionOutput = new String[] { gdbmi_token + "^done,value=\"void\"" };
                }
                else {
                    commandExecutionOutput = getVariableValueFromVarObject(lastVarObject, currentVarname);
                    // The temporary object from -data-evaluate-expression is dropped so repeated
                    // evaluations do not fill the dictionary.
                    varDictionary.Remove(lastVarObject.varObjectName);
                }
            }
            else if (LastGDBMICommand == "-var-update") {
                commandExecutionOutput = new String[] { gdbmi_token + "^done,changelist=[]" };
            }
            else if (LastGDBMICommand == "-data-list-changed-registers") {
                commandExecutionOutput = new String[] { gdbmi_token + "^done,changed-registers=[]" };
            }
            else if (LastGDBMICommand == "-data-list-register-names") {
                commandExecutionOutput = new String[] { gdbmi_token + "^done,register-names=[]" };
            }
            else if (LastGDBMICommand == "-var-list-children") {
                // Evaluated again so numChilds and the value reflect the current stop before the
                // children are listed.
                evaluateVarObject(lastVarObject);
                // The first argument of the command is passed through to the object's own
                // formatting.
                String childInfo = lastVarObject.getVarListChildrenString(LastGDBMIArgumentsArray[0]);
                commandExecutionOutput = new String[] { gdbmi_token + "^done," + childInfo};
            }
            else if (LastGDBMICommand == "-var-info-expression") {
                String exprInfo = lastVarObject.getInfoExpressionString(LastGDBMIArgumentsArray[0]);
                commandExecutionOutput = new String[] { gdbmi_token + "^done," + exprInfo };
            }
            else if (commandExecutionOutput == null || commandExecutionOutput[0] == null) {
                commandExecutionOutput = new String[] { gdbmi_token + "^done" };
            }
            else if (commandExecutionOutput != null) {
                commandExecutionOutput = new String[]  { gdbmi_token + "^done,msg=\"" + commandExecutionOutput[0].Replace("\"", "\\\"").Replace("\n", "\\n") + "\"" };
            }
            return commandExecutionOutput;
        }


        /// <summary>
        /// Formats a debugger error as an MI error record and stores it in error_msg. The following
        /// TranslateMICommandOutput then returns that same record instead of normal output. Outside
        /// MI mode the text passes through unchanged.
        /// </summary>
        public String TranslateMIErrorCommandOutput(String commandExecutionOutput) {
            if (!GlobalProperties.GDB_MI_Mode)
                return commandExecutionOutput;
            // Set before formatting so the output step sees the error even when the message is
            // null.
            error_occurred = true;
            if (commandExecutionOutput == null) {
                error_msg = "^error";
                commandExecutionOutput = gdbmi_token + error_msg;
            }
            else if (commandExecutionOutput != null) {
                // Only double quotes are escaped here; newlines pass through unchanged, unlike the
                // `^done,msg` case.
                error_msg = "^error,msg=\"" + commandExecutionOutput.Replace("\"", "\\\"") + "\"";
                commandExecutionOutput = gdbmi_token + error_msg;
            }
            return commandExecutionOutput;
        }


        /// <summary>
        /// Maps application state changes to MI async records: errNVMOk reports running,
        /// errNVMTerminated a normal exit, and any other state a plain `*stopped` with no reason.
        /// </summary>
        public void AppStatusChanged(AppStatusEvent appEvent) {
            if (appEvent==AppStatusEvent.errNVMOk)
                GlobalProperties.PrintOutput("^running");
            else if (appEvent==AppStatusEvent.errNVMTerminated)
                GlobalProperties.PrintOutput("*stopped,reason=\"exited-normally\"");
            else
                GlobalProperties.PrintOutput("*stopped");
        }


        /// <summary>
        /// Parses backtrace lines of the shape `#1  0x0040 in foo (a=1) at main.c:42` into the
        /// three frame arrays. Level is the line index, address follows " 0x", the function sits
        /// between " in " and '(', and arguments run from '(' to the last ')'. File and line come
        /// after ") at " and are split at a colon. Any line that does not fit throws inside the
        /// loop, which empties the string arrays.
        /// </summary>
        private void parseStackTrace(String[] btOutput) {
            try {
                int nFrames = btOutput.Length;
                int k, j;
                int s;
                int e;
                // All arrays are sized to the line count, so their index equals the MI frame
                // level.
                stackTraceAsGDBFrames = new string[nFrames];
                stackArgumensAsGDBFrames = new string[nFrames];
                stackArgumensAsGDBFramesVal = new string[nFrames];
                stackArgumensAsTreeStructure = new VariableValueTree[nFrames];
                for (k = 0; k < nFrames; k++) {
                    e = 0;
                    String frame = "";
                    String argFrame = "";
                    String argFrameVal = "";
                    frame += "frame={level=\"";
                    frame += k;
                    argFrame = argFrameVal = frame;
                    // The address is sliced out but not placed in the frame record.
                    s = btOutput[k].IndexOf(" 0x", e);
                    e = btOutput[k].IndexOf(" in ", s);
                    String address = btOutput[k].Substring(s + 1, e - s - 1);
                    s = e;
                    e = btOutput[k].IndexOf("(", s);
                    frame += "\",func=\"";
                    // Starts 4 past " in " and stops one before '(' to drop the space. For "in foo
                    // (" this yields "foo".
                    String funcName = btOutput[k].Substring(s + 4, e - 1 - s - 4); // delete " in " argument name
                    frame += funcName;
                    s = e;
                    // The tree gets the rest of the line from '(' onward; both argument renderings
                    // below come from it.
                    VariableValueTree VVT = new VariableValueTree(btOutput[k].Substring(s), "");
                    stackArgumensAsTreeStructure[k] = VVT;
                    // The last ')' marks the end of the argument list, so parentheses inside
                    // argument values do not end it early.
                    e = btOutput[k].LastIndexOf(')');
                    argFrame += "\",args=[";
                    argFrameVal += "\",args=[";
                    argFrame += VVT.ToStringNamesOnly();
                    argFrameVal += VVT.ToString();
                    argFrame += "]}";
                    argFrameVal += "]}";
                    s = e;
                    // If a second colon follows the first, it is taken as the file/line separator,
                    // so a file path holding one colon (such as a drive letter) stays whole.
                    e = btOutput[k].IndexOf(":", s);
                    int e2 = btOutput[k].IndexOf(":", e + 1);
                    if (e2 > 0)
                        e = e2;
                    frame += "\",file=\"";
                    // Skips the five characters of ") at ", so ") at main.c:42" gives file
                    // "main.c".
                    String fileName = btOutput[k].Substring(s + 5, e - s - 5);
                    frame += fileName;
                    frame += "\",fullname=\"";
                    frame += fileName;
                    s = e;
                    frame += "\",line=\"";
                    // Everything after the separator colon is used as the line number text, e.g.
                    // "42".
                    frame += btOutput[k].Substring(s + 1);
                    frame += "\"}";
                    stackTraceAsGDBFrames[k] = frame;
                    stackArgumensAsGDBFrames[k] = argFrame;
                    stackArgumensAsGDBFramesVal[k] = argFrameVal;
                }
            }
            catch (Exception x) {
                GlobalProperties.PrintError(x.Message);
                stackTraceAsGDBFrames = new string[0];
                stackArgumensAsGDBFrames = new string[0];
                stackArgumensAsGDBFramesVal = new string[0];
            }
        }


        /// <summary>
        /// Answers -stack-list-arguments with arguments "print-values [low high]" from a fresh
        /// backtrace. The default is print-values 1 with all frames. A range is honoured only when
        /// all three numbers are given.
        /// </summary>
        private String[] convertStackFramesToArgumentsOutput(String[] commandExecutionOutput, String gdbmi_token) {
            parseArguments();
            parseStackTrace(commandExecutionOutput);
            int stackSize = stackArgumensAsGDBFrames.Length;
            // print-values 0 selects the names-only rendering; any other number selects names with
            // values.
            int printValues = 1;
            int topFrame = 0;
            int bottomFrame = stackSize - 1;
            if (LastGDBMIArgumentsAsIntArray.Length > 0) {
                printValues = LastGDBMIArgumentsAsIntArray[0];
            }
            // Clamping example with 4 frames and arguments "1 2 9": bottom becomes 3 and top stays
            // 2, so frames 2 and 3 are listed. A top past the bottom is pulled down to it, and a
            // negative top is raised to 0.
            if (LastGDBMIArgumentsAsIntArray.Length > 2) {
                topFrame = LastGDBMIArgumentsAsIntArray[1];
                bottomFrame = LastGDBMIArgumentsAsIntArray[2];
                if (bottomFrame > stackSize - 1)
                    bottomFrame = stackSize - 1;
                if (topFrame > bottomFrame)
                    topFrame = bottomFrame;
                if (topFrame < 0)
                    topFrame = 0;
            }
            commandExecutionOutput = new String[1];
            int i;
            commandExecutionOutput[0] += gdbmi_token + "^done,stack-args=[";
            for (i = topFrame; i <= bottomFrame; i++) {
                if (i > topFrame) {
                    commandExecutionOutput[0] += ",";
                }
                // An empty stack gives bottomFrame -1, the loop does nothing, and the reply is
                // `stack-args=[]`.
                if (0 == printValues) {
                    commandExecutionOutput[0] += stackArgumensAsGDBFrames[i];
                }
                else {
                    commandExecutionOutput[0] += stackArgumensAsGDBFramesVal[i];
                }
            }
            commandExecutionOutput[0] += "]";
            return commandExecutionOutput;
        }
        

        /// <summary>
        /// Answers -stack-list-frames with optional "low high" arguments, clamped the same way as
        /// the argument listing. A single argument is ignored, so all frames are listed.
        /// </summary>
        private String[] convertStackFramesToFramesOutput(String[] commandExecutionOutput, String gdbmi_token) {
            parseArguments();
            parseStackTrace(commandExecutionOutput);
            int stackSize = stackTraceAsGDBFrames.Length;
            int topFrame = 0;
            int bottomFrame = stackSize - 1;
            // Example with 5 frames and arguments "2 10": bottom clamps to 4, so frames 2 to 4 are
            // returned.
            if (LastGDBMIArgumentsAsIntArray.Length > 1) {
                topFrame = LastGDBMIArgumentsAsIntArray[0];
                bottomFrame = LastGDBMIArgumentsAsIntArray[1];
                if (bottomFrame > stackSize - 1)
                    bottomFrame = stackSize - 1;
                if (topFrame > bottomFrame)
                    topFrame = bottomFrame;
                if (topFrame < 0)
                    topFrame = 0;
            }
            commandExecutionOutput = new String[1];
            int i;
            commandExecutionOutput[0] += gdbmi_token + "^done,stack=[";
            for (i = topFrame; i <= bottomFrame; i++) {
                if (i > topFrame) {
                    commandExecutionOutput[0] += ",";
                }
                commandExecutionOutput[0] += stackTraceAsGDBFrames[i];
            }
            commandExecutionOutput[0] += "]";
            return commandExecutionOutput;
        }


        /// <summary>
        /// Splits LastGDBMIArguments into string and integer token arrays; both arrays are rebuilt
        /// on every call, and each command handler calls this before reading them.
        /// </summary>
        private void parseArguments() {
            LastGDBMIArguments = LastGDBMIArguments.Trim();
            // Splitting is on spaces only, so a quoted "a b" becomes the two tokens `"a` and `b"`.
            // Variable-object creation joins expression tokens back together afterwards.
            LastGDBMIArgumentsArray = LastGDBMIArguments.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < LastGDBMIArgumentsArray.Length; i++) {
                // Quotes are trimmed from both ends of a token that starts or ends with one, so
                // `"a` becomes "a" and `"x"` becomes "x".
                if (LastGDBMIArgumentsArray[i].StartsWith("\"") || LastGDBMIArgumentsArray[i].EndsWith("\"")) {
                    LastGDBMIArgumentsArray[i] = LastGDBMIArgumentsArray[i].Trim('"').Trim();
                }
            }
            LastGDBMIArgumentsAsIntArray = new int[LastGDBMIArgumentsArray.Length];
            for (int i = 0; i < LastGDBMIArgumentsArray.Length; i++) {
                try {
                    LastGDBMIArgumentsAsIntArray[i] = Int32.Parse(LastGDBMIArgumentsArray[i]);
                }
                catch (Exception) {
                    // Non-numeric tokens such as "--all-values" or "main.c:10" become 0, so a
                    // numeric read of them cannot tell them apart from a literal 0.
                    LastGDBMIArgumentsAsIntArray[i] = 0;
                }
            }
        }

        /// <summary>
        /// Requires exactly expectedArgs tokens; both too few and too many throw
        /// InsufficientArgumentsException.
        /// </summary>
        private void checkNumArguments(int expectedArgs, String cmdName) {
            if (LastGDBMIArgumentsArray.Length < expectedArgs) {
                throw new InsufficientArgumentsException(cmdName + " command require " + expectedArgs + " argument(s).");
            }
            if (LastGDBMIArgumentsArray.Length > expectedArgs) {
                throw new InsufficientArgumentsException(cmdName + " command require " + expectedArgs + " argument(s).");
            }
        }

        /// <summary>
        /// Requires at least expectedArgs tokens; extra tokens are allowed.
        /// </summary>
        private void checkMinNumArguments(int expectedArgs, String cmdName) {
            if (LastGDBMIArgumentsArray.Length < expectedArgs) {
                throw new InsufficientArgumentsException(cmdName + " command require minimum " + expectedArgs + " argument(s).");
            }
        }

        /// <summary>
        /// Argument handling for -data-evaluate-expression: all tokens are joined with single
        /// spaces into one expression, then created under the given name and frame.
        /// </summary>
        private void createVarObject(String commandString, string varObjName, String frame) {
            parseArguments();
            checkMinNumArguments(1, "-data-evaluate-expression");
            // Re-joining restores expressions split on spaces, e.g. tokens "(unsigned",
            // "char*)buf" become "(unsigned char*)buf". Runs of spaces collapse to one.
            if (LastGDBMIArgumentsArray.Length > 1) {
                for (int i = 1; i < LastGDBMIArgumentsArray.Length; i++) {
                    LastGDBMIArgumentsArray[0] += " " + LastGDBMIArgumentsArray[i];
                }
            }
            commonCreateVarObj(varObjName, frame, LastGDBMIArgumentsArray[0]);
        }
        /// <summary>
        /// Argument handling for "-var-create name frame expression"; the third and later tokens
        /// are joined back into the expression.
        /// </summary>
        private void createVarObject(String commandString) {
            parseArguments();
            checkMinNumArguments(3, "-var-create");
            if (LastGDBMIArgumentsArray.Length > 3) {
                for (int i = 3; i < LastGDBMIArgumentsArray.Length; i++) {
                    LastGDBMIArgumentsArray[2] += " " + LastGDBMIArgumentsArray[i];
                }
            }
            commonCreateVarObj(LastGDBMIArgumentsArray[0], LastGDBMIArgumentsArray[1], LastGDBMIArgumentsArray[2]);
        }


        /// <summary>
        /// Registers a variable object under a unique name. Name "-" gets an automatic name "varN"
        /// from a running counter, e.g. var0, var1. Frame "*" means the selected frame, and any
        /// other non-numeric frame becomes 0. A name that fails isVariableName still gets an object
        /// so the reply can be built, but it carries a fixed error text as its value.
        /// </summary>
        private void commonCreateVarObj(String varObjectName, String frame, String varName) {
            int varFrame;
            // Duplicate explicit names throw before anything is created or changed.
            if (varObjectName != "-") {
                if (varDictionary.ContainsKey(varObjectName))
                    throw new InvalidArgumentsException("-var-create requires object names to be unique.");
            }
            else {
                // create new name ...
                varObjectName = "var" + lastVarObjectNumber++;
            }
            // A frame given as a number is used as is; "*" follows the last -stack-select-frame.
            if (frame == "*")
                varFrame = currentStackFramenumber;
            else {
                try {
                    varFrame = Int32.Parse(frame);
                }
                catch (Exception) {
                    varFrame = 0;
                }
            }
            // delete annotations like "(unsigned char**)" or "Mylibrary::carrayUint8_t" from name, to get only variable name
            varName = truncateVarName(varName);
            // After truncation the name must not contain spaces, parentheses or colons.
            if (!isVariableName(varName)) {
                // the variable may not be defined ... anyway it is needed for the return value ...
                lastVarObject = new VariableObjectElm(varObjectName, varName, varFrame, stackArgumensAsGDBFrames.Length, "- Illegal expression, only variable names are allowed.");
            }
            else {
                // The current frame count from the last parsed backtrace is passed along with the
                // object's frame.
                lastVarObject = new VariableObjectElm(varObjectName, varName, varFrame, stackArgumensAsGDBFrames.Length);
            }
            // It seems, that the "value of variable object" is the same as "value of this variable" ...
            evaluateVarObject(lastVarObject);
            // Registered only after evaluation, so an exception during evaluation leaves no entry
            // behind.
            varDictionary.Add(varObjectName, lastVarObject);
        }

        // delete annotations like "(unsigned char**)" or "Mylibrary::carrayUint8_t" from name, to get only variable name
        private String truncateVarName(String name) {
            // Strips the first balanced parenthesised prefix and repeats while the result changes,
            // then keeps only the text after the first "::". Examples: "(unsigned char**)buf"
            // gives "buf"; "(s).field" keeps the inner text and gives "s.field"; "Lib::x" gives
            // "x". An unclosed "(" is simply dropped: "(abc" gives "abc".
            if (name.Length < 1)
                return name;
            String before = name;
            int i = name.IndexOf('(');
            if (i >= 0) {
                int matching = matchOpenBracket(i, name);
                // A group that closes on the last character, as in "foo(x)", is left in place;
                // isVariableName then rejects the name.
                if (matching <= name.Length - 2) {
                    // A group followed by '.' is member access, so the parentheses are removed but
                    // their content is kept.
                    if (name[matching + 1] == '.') {
                        name = name.Substring(0, i) + name.Substring(i + 1, matching - i - 1) + name.Substring(matching + 1);
                    }
                    else {
                        name = name.Substring(matching + 1);
                    }
                }
            }
            // Recursion needs a change in this pass, which guarantees it ends; "(a)(b)c" gives
            // "(b)c" and then "c".
            if (name.IndexOf('(') >= 0 && name != before)
                name = truncateVarName(name);
            // Only the first "::" is cut, so "a::b::c" gives "b::c", which isVariableName then
            // rejects.
            i = name.IndexOf("::");
            if (i >= 0) {
                name = name.Substring(i+2);
            }
            name = name.Trim();
            return name;
        }

        /// <summary>
        /// Returns the index of the ')' that closes the '(' at idx by counting nesting depth. For
        /// "(a(b))c" and idx 0 the result is 5.
        /// </summary>
        private int matchOpenBracket(int idx, String name) {
            int brackets = 1;
            for (int i = idx + 1; i < name.Length; i++) {
                if (name[i] == '(')
                    brackets++;
                else if (name[i] == ')')
                    brackets--;
                if (brackets == 0)
                    return i;
            }
            // An unclosed bracket returns idx itself, which callers treat as a group of length
            // zero.
            return idx;
        }

        /// <summary>
        /// Resolves an object reference such as "var1.field.sub" for evaluate, list-children and
        /// info-expression. The head "var1" must be a registered object, and it becomes
        /// lastVarObject. The returned path is that object's variable name plus the tail, e.g.
        /// "s.field.sub". Exactly one argument is accepted.
        /// </summary>
        private String lookupVarObject(String commandString) {
            parseArguments();
            checkNumArguments(1, "-var-evaluate-expression");
            String varObj = getHeadOfVarName(LastGDBMIArgumentsArray[0]);
            String tail = getTailOfVarName(LastGDBMIArgumentsArray[0]);
            if (!varDictionary.ContainsKey(varObj)) {
                throw new InvalidArgumentsException("variable " + varObj + " is unknown.");
            }
            lastVarObject = varDictionary[varObj];
            String name;
            if (tail.Length > 0)
                name = lastVarObject.varName + "." + tail;
            else
                name = lastVarObject.varName;
            return name;
        }

        /// <summary>
        /// Removes one registered object by exact name; the reply always reports one deleted
        /// object.
        /// </summary>
        private void deleteVarObject(String commandString) {
            parseArguments();
            checkNumArguments(1, "-var-delete");
            String varObjName = LastGDBMIArgumentsArray[0];
            if (!varDictionary.Remove(varObjName)) {
                throw new InvalidArgumentsException("Object name does not exist.");
            }
        }
        
        /// <summary>
        /// Fetches the object's current value and stores its parsed value node, type name and child
        /// count. Invalid objects and failed lookups leave the object unchanged.
        /// </summary>
        private void evaluateVarObject(VariableObjectElm varObject) {
            if (varObject.valid) {
                String value;
                // The object's frame is resolved against the frame count of the last parsed
                // backtrace.
                int frameTop = varObject.getFrameNumTop(stackArgumensAsGDBFrames.Length);
                if (getVarValueFromFrame(frameTop, varObject.varName, out value)) {
                    // The value is wrapped as "(name = value)" so the same tree parser used for
                    // backtrace argument lists can parse it, e.g. "(s = {a = 1, b = 2})".
                    string args = "(" + varObject.varName + " = " + value + ")";
                    VariableValueTree VVT = new VariableValueTree(args, varObject.varObjectName);
                    varObject.varValue = VVT.m_argDic[varObject.varName];
                    varObject.type = varObject.varValue.type.ToString();
                    // Numbers and strings have no children; a struct has one per member. Any other
                    // type leaves numChilds as it was.
                    switch (varObject.varValue.type) {
                        case VariableValueTree.VarType.Number:
                            varObject.numChilds = 0;
                            break;
                        case VariableValueTree.VarType.String:
                            varObject.numChilds = 0;
                            break;
                        case VariableValueTree.VarType.Struct:
                            varObject.numChilds = varObject.varValue.structValue.Length;
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds the `^done,value=...` reply for a path that may include a ".field" tail. Invalid
        /// objects answer with their fixed error text instead.
        /// </summary>
        private String[] getVariableValueFromVarObject(VariableObjectElm varObject, string varName) {
            String[] res;
            String value;
            int stackSize=0;
            if (varObject.valid) {
                stackSize = varObject.getFrameNumTop(stackArgumensAsGDBFrames.Length);
                // The success flag is not checked; the value text is used as returned.
                getVarValueFromFrame(stackSize, varName, out value);
                // The value is re-rendered through the tree parser before escaping, so arrays and
                // structs use the tree's display form.
                value = convertArrayDisplay(varName, value);
                value = addEscape(value);
                if (value.StartsWith("\"")) {
                    res = new String[] { gdbmi_token + "^done,value=" + value };
                }
                else {
                    res = new String[] { gdbmi_token + "^done,value=\"" + value + "\"" };
                }
            }
            else {
                // Objects created from rejected expressions answer with their stored message, so
                // the front end still gets a `^done` reply.
                res = new String[] { gdbmi_token + "^done,value=\"" + varObject.fixedValue + "\"" };
            }
            return res;
        }
        
        /// <summary>
        /// Re-renders a raw value through VariableValueTree. The parser must return a node keyed by
        /// exactly varName, since the lookup uses that key.
        /// </summary>
        private string convertArrayDisplay(string varName, String value) {
            String args = "(" + varName + " = " + value + ")";
            VariableValueTree VVT = new VariableValueTree(args, "");
            VariableValueTree.VariableValueNode varValue = VVT.m_argDic[varName];
            return varValue.ToString();
        }
        
        /// <summary>
        /// Prepares a value for embedding in a quoted MI string. When the text starts with a quote,
        /// its first and last characters are dropped; then backslashes are doubled and quotes
        /// escaped, in that order so the added backslashes are not doubled again. Example:
        /// "\"a\\b\"" becomes a\\\\b.
        /// </summary>
        private String addEscape(String txt) {
            // Text shorter than two characters is returned unescaped.
            if (txt.Length < 2)
                return txt;
            if (txt[0] == '"')
                txt = txt.Substring(1, txt.Length - 2);
            txt = txt.Replace("\\", "\\\\");
            txt = txt.Replace("\"", "\\\"");
            return txt;
        }


        private String[] convertBreakpointOutput(String[] commandExecutionOutput, String token) {
            int breakpointStart;
            int breakpointEnd;
            String[] result = new String[1];
            try {
                // The prefix length is used without checking that the line really starts with
                // "Breakpoint ".
                breakpointStart = "Breakpoint ".Length;
                breakpointEnd = commandExecutionOutput[0].IndexOf(" at ", breakpointStart);
                // A missing marker gives IndexOf -1 and Substring then throws, which drops into
                // the catch below.
                String breakpointNo = commandExecutionOutput[0].Substring(breakpointStart, breakpointEnd - breakpointStart);
                breakpointStart = breakpointEnd + 4;
                breakpointEnd = commandExecutionOutput[0].IndexOf(":", breakpointStart);
                String breakpointAddress = commandExecutionOutput[0].Substring(breakpointStart, breakpointEnd - breakpointStart);
                breakpointStart = breakpointEnd + 1;
                breakpointEnd = commandExecutionOutput[0].IndexOf(", line", breakpointStart);
                String breakpointFile = commandExecutionOutput[0].Substring(breakpointStart, breakpointEnd - breakpointStart);
                // Seven characters skip ", line " so the slice starts at the digits.
                breakpointStart = breakpointEnd + 7;
                breakpointEnd = commandExecutionOutput[0].IndexOf(".", breakpointStart);
                String breakpointLine = commandExecutionOutput[0].Substring(breakpointStart, breakpointEnd - breakpointStart);
                
                result[0] = token + "^done,bkpt={number=\"";
                result[0] += breakpointNo;
                result[0] += "\",addr=\"";
                result[0] += breakpointAddress;
                result[0] += "\",file=\"";
                result[0] += breakpointFile;
                result[0] += "\",fullname=\"";
                result[0] += breakpointFile;
                result[0] += "\",line=\"";
                result[0] += breakpointLine;
                result[0] += "\",times=\"0\"}";
            }
            catch (Exception) {
                // No output at all (null, empty or a blank first line) is answered with a bare
                // `^done`. Any other unparsable text is treated as an error message, which also
                // sets the error state for the output step.
                if (commandExecutionOutput == null || commandExecutionOutput.Length == 0 || commandExecutionOutput[0] == "")
                    result[0] = token + "^done"; // -break-insert -t main is ignored, another temporary breakpoint is set without a number
                else
                    result[0] = TranslateMIErrorCommandOutput(commandExecutionOutput[0]);
            }
            return result;
        }

        /// <summary>
        /// Tests membership by looking for the exact `name="x"` text in the locals listing, so "x"
        /// does not match a local named "xy".
        /// </summary>
        private bool isLocalVar(String varName) {
            String locals = getLocalVars();
            if (locals.IndexOf("name=\"" + varName + "\"") < 0)
                return false;
            return true;
        }

        /// <summary>
        /// Frame-specific form: true when the frame lookup finds the name; the fetched value is
        /// discarded.
        /// </summary>
        private bool isLocalVar(int frame, String varName) {
            String value;
            return getLocalVariableFromFrame(frame, varName, out value);
        }
        
        /// <summary>
        /// Accepts any name with no space, parenthesis or colon, so member paths like "s.a" and
        /// indexed names like "arr[2]" pass.
        /// </summary>
        private bool isVariableName(String name) {
            if (name.IndexOf(' ')>=0)
                return false;
            if (name.IndexOf('(')>=0)
                return false;
            if (name.IndexOf(')')>=0)
                return false;
		    if (name.IndexOf(':')>=0)
                return false;
            return true;
        }

        /// <summary>
        /// Part before the first '.', or the whole name: "var1.a.b" gives "var1".
        /// </summary>
        public static String getHeadOfVarName(String varName) {
            int i = varName.IndexOf('.');
            if (i >= 0)
                return varName.Substring(0, i);
            else
                return varName;
        }
        /// <summary>
        /// Part after the first '.', or "" when there is no dot or it is last: "var1.a.b" gives
        /// "a.b", "var1." gives "".
        /// </summary>
        public static String getTailOfVarName(String varName) {
            int i = varName.IndexOf('.');
            if (i >= 0 && i+1 < varName.Length)
                return varName.Substring(i+1);
            else
                return "";
        }
        /// <summary>
        /// Part after the last '.': "var1.a.b" gives "b". Without a dot, or with a trailing dot,
        /// the whole name is returned, so "var1." stays "var1.".
        /// </summary>
        public static String getEndOfVarName(String varName) {
            int i = varName.LastIndexOf('.');
            if (i >= 0 && i + 1 < varName.Length)
                return varName.Substring(i + 1);
            else
                return varName;
        }
   }
}
