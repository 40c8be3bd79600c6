/*
 * Translates GDB/MI commands into console-style debugger commands, then rewrites the debugger's
 * results back into MI result records. TranslateMICommand runs first: it strips the numeric token,
 * expands short aliases and stores the command name and arguments in shared fields. It then either
 * maps the command to a console command or handles it locally and sends the harmless "set confirm
 * off" instead. TranslateMICommandOutput, or TranslateMIErrorCommandOutput when execution fails,
 * reads LastGDBMICommand, gdbmi_token and the var-object state left by that first call, so each
 * command must pass through both calls in that order. Backtrace lines are parsed into cached
 * per-frame MI strings, and variable objects live in varDictionary keyed by their object name.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GarneTra;

namespace GarneTra
{
    partial class NVMDebugger
    {
        /// <summary>
        /// Called before a command executes; it fills the fields that TranslateMICommandOutput
        /// later uses to build the reply. When MI mode is off it still resets the per-command state
        /// but returns the text unchanged.
        /// </summary>
        public string TranslateMICommand(String commandString)
        {
            // Resets per-command state so a token, or an error from the previous command, cannot
            // leak into this command's reply. TranslateMICommandOutput checks error_occurred
            // before anything else.
            gdbmi_token = "";
            error_occurred = false;
            error_msg = "";
            if (!GlobalProperties.GDB_MI_Mode)
                return commandString;

            // The token ends at the first '-', or at the first space if there is none, or at the
            // end of the string. For "12-exec-next" j is 2, giving token "12" and command
            // "-exec-next". For "7 info threads" j is 1, giving token "7" and command " info
            // threads" with a leading space, which is why some branches below match prefixes that
            // start with a space.
            int j = commandString.IndexOf("-");

            if (j < 0)
                j = commandString.IndexOf(" ");

            if (j < 0)
                j = commandString.Length;

            // A token is taken only when the text starts with a digit and the split point is not
            // at position 0, so "-exec-run" (j is 0) keeps an empty token.
            if ((j > 0) && ("0123456789".IndexOf(commandString.Substring(0, 1)) >= 0))
            {
                gdbmi_token = commandString.Substring(0, j);
                commandString = commandString.Substring(j);
            }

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

            // The name is the text up to the first space, taken after alias expansion but before
            // translation, so the output step sees the full MI name. "-break-insert main.c:10"
            // gives "-break-insert" and the arguments " main.c:10", leading space kept;
            // parseArguments trims it. For " info threads" the leading space makes the name empty.
            LastGDBMICommand = (commandString + " ").Split(' ')[0];
            if (commandString.Length > LastGDBMICommand.Length)
                LastGDBMIArguments = commandString.Substring(LastGDBMICommand.Length);
            else
                LastGDBMIArguments = "";

            // From here on a command is either rewritten to a console command or replaced by "set
            // confirm off", so the backend still runs something and the reply is built later from
            // LastGDBMICommand. The first else-if that matches wins. The specific prefixes are
            // therefore tested before the generic ones: "-gdb-set width" is swallowed before
            // "-gdb-set" would become "set", and "-break-insert -t main" before "-break-insert -t"
            // becomes "tbreak". The stack-depth, frame-list and argument-list commands all become
            // "backtrace", whose lines the output step parses.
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
            else if (commandString.StartsWith("-data-evaluate-expression $_exitcode"))
            {
                // Remembered so the output step answers with value "void" instead of looking up a
                // variable object.
                currentVarname = "$_exitcode";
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
            else if (commandString.StartsWith("-stack-info-depth"))
                commandString = "backtrace";
            else if (commandString.StartsWith("-stack-list-frames"))
                commandString = "backtrace";
            else if (commandString.StartsWith("-stack-list-arguments"))
                commandString = "backtrace";
            else if (commandString.StartsWith("-stack-select-frame"))
            {
                // Exactly one argument is required. The frame number is kept for the later
                // -stack-list-locals reply and for var objects created with frame "*". A
                // non-numeric argument parses as frame 0.
                parseArguments();
                checkNumArguments(1, "-stack-select-frame");
                currentStackFramenumber = LastGDBMIArgumentsAsIntArray[0];
                commandString = "set confirm off";
            }
            else if (commandString.StartsWith("-break-disable"))
            {
                // "-break-disable 3" becomes "disable break 3". A non-numeric argument becomes
                // breakpoint 0 because parseArguments stores 0 when parsing fails.
                int bkptNum;
                parseArguments();
                checkNumArguments(1, "-break-disable");
                bkptNum = LastGDBMIArgumentsAsIntArray[0];
                commandString = "disable break " + bkptNum;
            }
            else if (commandString.StartsWith("-break-enable"))
            {
                // Same shape as disable: "-break-enable 3" becomes "enable break 3".
                int bkptNum;
                parseArguments();
                checkNumArguments(1, "-break-enable");
                bkptNum = LastGDBMIArgumentsAsIntArray[0];
                commandString = "enable break " + bkptNum;
            }
            else if (commandString.StartsWith("-break-delete"))
                commandString = commandString.Replace("-break-delete", "delete");
            else if (commandString.StartsWith("-break-insert -t"))
                commandString = commandString.Replace("-break-insert -t", "tbreak");
            else if (commandString.StartsWith("-break-insert -c"))
                throw new InvalidArgumentsException("Conditional breakpoints not allowed.");
            else if (commandString.StartsWith("-break-insert"))
                commandString = commandString.Replace("-break-insert", "break");
            else if (commandString.StartsWith("-var-create"))
            {
                // The var object is created and evaluated here, before the backend runs, so the
                // output step only formats lastVarObject.
                createVarObject(commandString);
                commandString = "set confirm off";
            }
            else if (commandString.StartsWith("-var-delete"))
            {
                // Removes the object at once; an unknown name throws, and the command is not run.
                deleteVarObject(commandString);
                commandString = "set confirm off";
            }
            else if (commandString.StartsWith("-var-evaluate-expression"))
            {
                // Resolves "varN.field" to the underlying variable path and sets lastVarObject as
                // a side effect; the value itself is read in the output step.
                currentVarname = lookupVarObject(commandString);
                commandString = "set confirm off";
            }
            else if (commandString.StartsWith("-data-evaluate-expression"))
            {
                // Creates a temporary, auto-named ("-") var object in the current frame ("*").
                // TranslateMICommandOutput reads its value and then removes it from varDictionary.
                createVarObject(commandString, "-", "*");
                currentVarname = lastVarObject.varName;
                commandString = "set confirm off";
            }
            else if (commandString.StartsWith("-var-list-children"))
            {
                // Only resolves the object here; the output step re-evaluates it before listing
                // children.
                currentVarname = lookupVarObject(commandString);
                commandString = "set confirm off";
            }
            else if (commandString.StartsWith("-var-info-expression"))
            {
                currentVarname = lookupVarObject(commandString);
                commandString = "set confirm off";
            }
            return commandString;
        }
        /// <summary>
        /// Builds a one-line MI result record, prefixed with the saved token, for the command
        /// recorded by TranslateMICommand. The branch is chosen by LastGDBMICommand, not by the
        /// backend output.
        /// </summary>
        public string[] TranslateMICommandOutput(string[] commandExecutionOutput)
        {
            if (!GlobalProperties.GDB_MI_Mode)
                return commandExecutionOutput;

            // error_msg was set by TranslateMIErrorCommandOutput for this same command, so the
            // reply repeats that error record with the token in front.
            if (error_occurred)
            {
                commandExecutionOutput = new string[1] { gdbmi_token + error_msg };
                return commandExecutionOutput;
            }
            else if (LastGDBMICommand == "-break-insert")
                commandExecutionOutput = convertBreakpointOutput(commandExecutionOutput, gdbmi_token);
            else if (LastGDBMICommand == "-var-show-attributes")
                commandExecutionOutput = new string[1] { gdbmi_token + "^done,status=noneditable" };
            else if (LastGDBMICommand == "-stack-info-depth")
            {
                // Each backtrace line counts as one frame: three output lines give depth="3".
                int depth = commandExecutionOutput.Length;
                commandExecutionOutput = new string[1] { gdbmi_token + "^done,depth=\"" + depth + "\"" };
            }
            else if (LastGDBMICommand == "-stack-list-frames")
                commandExecutionOutput = convertStackFramesToFramesOutput(commandExecutionOutput, gdbmi_token);
            else if (LastGDBMICommand == "-stack-list-arguments")
                commandExecutionOutput = convertStackFramesToArgumentsOutput(commandExecutionOutput, gdbmi_token);
            else if (LastGDBMICommand == "-stack-list-locals")
            {
                // Uses the frame chosen by the last -stack-select-frame, which defaults to
                // whatever currentStackFramenumber already holds.
                string locals = getLocalVarsFromFrame(currentStackFramenumber);
                commandExecutionOutput = new string[1] { gdbmi_token + "^done,locals=[" + locals + "]" };
            }
            else if (LastGDBMICommand == "-var-create")
                commandExecutionOutput = new string[1] { gdbmi_token + "^done," + lastVarObject.ToString() };
            else if (LastGDBMICommand == "-var-delete")
                commandExecutionOutput = new string[1] { gdbmi_token + "^done,ndeleted=\"1\"" };
            else if (LastGDBMICommand == "-var-evaluate-expression")
                commandExecutionOutput = getVariableValueFromVarObject(lastVarObject, currentVarname);
            else if (LastGDBMICommand == "-data-evaluate-expression")
            {
                // $_exitcode has no var object, so a fixed "void" is returned. Otherwise the
                // temporary object made by TranslateMICommand is read and then dropped so it does
                // not pile up in varDictionary.
                if (currentVarname.Equals("$_exitcode"))
                    commandExecutionOutput = new string[1] { gdbmi_token + "^done,value=\"void\"" };
                else
                {
                    commandExecutionOutput = getVariableValueFromVarObject(lastVarObject, currentVarname);
                    varDictionary.Remove(lastVarObject.varObjectName);
                }
            }
            else if (LastGDBMICommand == "-var-update")
                commandExecutionOutput = new string[1] { gdbmi_token + "^done,changelist=[]" };
            else if (LastGDBMICommand == "-data-list-changed-registers")
                commandExecutionOutput = new string[1] { gdbmi_token + "^done,changed-registers=[]" };
            else if (LastGDBMICommand == "-data-list-register-names")
                commandExecutionOutput = new string[1] { gdbmi_token + "^done,register-names=[]" };
            else if (LastGDBMICommand == "-var-list-children")
            {
                string children;
                // Re-evaluated first so the child count and values match the program's current
                // state. Argument 0 is the var object path given to the command.
                evaluateVarObject(lastVarObject);
                children = lastVarObject.getVarListChildrenString(LastGDBMIArgumentsArray[0]);
                commandExecutionOutput = new string[1] { gdbmi_token + "^done," + children };
            }
            else if (LastGDBMICommand == "-var-info-expression")
            {
                // Argument 0 is the object path, for example "var1.a", passed to the object to
                // build its expression record.
                string expression = lastVarObject.getInfoExpressionString(LastGDBMIArgumentsArray[0]);
                commandExecutionOutput = new string[1] { gdbmi_token + "^done," + expression };
            }
            else if ((commandExecutionOutput == null) || (commandExecutionOutput[0] == null))
                commandExecutionOutput = new string[1] { gdbmi_token + "^done" };
            else if (commandExecutionOutput != null)
                commandExecutionOutput = new string[1] { gdbmi_token + "^done,msg=\"" + commandExecutionOutput[0].Replace("\"", "\\\"").Replace("\n", "\\n") + "\"" };
            // Commands not matched above reach one of the final branches. Null output, or a null
            // first line, gives a bare "^done". Otherwise only the first line is kept as msg, with
            // quotes and newlines escaped: output He said "hi" becomes ^done,msg="He said \"hi\"".
            return commandExecutionOutput;
        }

        /// <summary>
        /// Called when execution fails. It sets error_occurred and error_msg so the following
        /// TranslateMICommandOutput returns the same error record. A message a "b" becomes
        /// ^error,msg="a \"b\"", prefixed with the token.
        /// </summary>
        public string TranslateMIErrorCommandOutput(string commandExecutionOutput)
        {
            if (!GlobalProperties.GDB_MI_Mode)
                return commandExecutionOutput;

            error_occurred = true;
            if (commandExecutionOutput == null)
            {
                error_msg = "^error";
                commandExecutionOutput = gdbmi_token + error_msg;
            }
            else if (commandExecutionOutput != null)
            {
                error_msg = "^error,msg=\"" + commandExecutionOutput.Replace("\"", "\\\"") + "\"";
                commandExecutionOutput = gdbmi_token + error_msg;
            }
            return commandExecutionOutput;
        }


        /// <summary>
        /// Maps application status events to MI async records: running gives "^running", NVM
        /// termination gives a normal-exit stop, and any other event gives a bare "*stopped".
        /// </summary>
        public void AppStatusChanged(AllaNex.AppStatusEvent appEvent)
        {
            if (appEvent == AllaNex.AppStatusEvent.appRunning)
                GlobalProperties.PrintOutput("^running");
            else if (appEvent == AllaNex.AppStatusEvent.errNVMTerminated)
                GlobalProperties.PrintOutput("*stopped,reason=\"exited-normally\"");
            else
                GlobalProperties.PrintOutput("*stopped");
        }

        /// <summary>
        /// Parses backtrace lines into three cached strings per frame. stackTraceAsGDBFrames holds
        /// the frame record with function, file and line; stackArgumensAsGDBFrames holds the
        /// argument names only; stackArgumensAsGDBFramesVal holds names with values. The argument
        /// tree is also kept per frame. Each line is expected to contain " 0x", then " in ", the
        /// function name, a parenthesised argument list, then a file path and ":" plus the line
        /// number after the last ')'.
        /// </summary>
        private void parseStackTrace(string[] btOutput)
        {
            int stackFrameNum;
            try
            {
                stackFrameNum = btOutput.Length;
                stackTraceAsGDBFrames = new string[stackFrameNum];
                stackArgumensAsGDBFrames = new string[stackFrameNum];
                stackArgumensAsGDBFramesVal = new string[stackFrameNum];
                stackArgumensAsTreeStructure = new VariableValueTree[stackFrameNum];
                for (int i = 0; i < stackFrameNum; i++)
                {
                    int ex_start = 0;
                    int br_start;
                    string stackframe = "";
                    string que = "";
                    string valu = "";

                    stackframe += "frame={level=\"";
                    stackframe += i;
                    que = valu = stackframe;
                    // The address is located only to anchor the search for " in "; it is not
                    // copied into the frame record.
                    br_start = btOutput[i].IndexOf(" 0x", ex_start); // Address
                    ex_start = btOutput[i].IndexOf(" in ", br_start);
                    br_start = ex_start;

                    ex_start = btOutput[i].IndexOf("(", br_start); // Function
                    stackframe += "\",func=\"";
                    // Takes the text between " in " and the '(' minus one character, so "0x1234 in
                    // foo (a=1)" yields "foo", assuming one space before the bracket.
                    stackframe += btOutput[i].Substring(br_start + 4, (ex_start - 1) - br_start - 4);
                    br_start = ex_start;
                    // The text from '(' to the end of the line is parsed into a tree of names and
                    // values. The tree is stored per frame and is used for both argument strings.
                    VariableValueTree tree = new VariableValueTree (btOutput[i].Substring(br_start), "");
                    stackArgumensAsTreeStructure[i] = tree;
                    ex_start = btOutput[i].LastIndexOf(')');
                    que += "\",args=[";
                    valu += "\",args=[";
                    que += tree.ToStringNamesOnly();
                    valu += tree.ToString();
                    que += "]}";
                    valu += "]}";
                    br_start = ex_start;

                    // Searches for ':' after the last ')'. The file text starts five characters
                    // past the ')', which skips ") at ".
                    ex_start = btOutput[i].IndexOf(":", br_start); // File
                    // For "C:/src/main.c:12" the first ':' belongs to the drive letter, so a
                    // second ':' is used when one exists; the file is then "C:/src/main.c".
                    int testpos = btOutput[i].IndexOf(":", ex_start+1); // Windows drive letter, skip that
                    if (testpos > 0)
                        ex_start = testpos;
                    stackframe += "\",file=\"";
                    string s = btOutput[i].Substring(br_start + 5, (ex_start - br_start) - 5);
                    stackframe += s;
                    stackframe += "\",fullname=\"";
                    stackframe += s;
                    br_start = ex_start;

                    stackframe += "\",line=\"";
                    // Everything after the chosen ':' is the line number, for example "12".
                    stackframe += btOutput[i].Substring(br_start + 1);
                    stackframe += "\"}";
                    stackTraceAsGDBFrames[i] = stackframe;
                    stackArgumensAsGDBFrames[i] = que;
                    stackArgumensAsGDBFramesVal[i] = valu;
                }
            }
            catch (Exception e)
            {
                // On any parse failure the three string arrays are emptied, so callers see zero
                // frames and produce empty lists.
                GlobalProperties.PrintError(e.Message);
                stackTraceAsGDBFrames = new string[0];
                stackArgumensAsGDBFrames = new string[0];
                stackArgumensAsGDBFramesVal = new string[0];
            }

        }
        /// <summary>
        /// Answers -stack-list-arguments from a backtrace. The first argument picks names only (0)
        /// or names with values (anything else, default 1). Optional second and third arguments
        /// give a frame range. With 5 frames, "1 0 2" returns frames 0 to 2 with values.
        /// </summary>
        private string[] convertStackFramesToArgumentsOutput(string[] commandExecutionOutput, string gdbmi_token)
        {
            int numStackFrames = commandExecutionOutput.Length;
            int noValues = 1;
            int idxFrom = 0;
            int idxTo = numStackFrames-1;

            parseArguments();
            parseStackTrace(commandExecutionOutput);
            // Counts come from the parsed arrays, not the raw lines, so a failed parse yields an
            // empty list.
            numStackFrames = stackArgumensAsGDBFrames.Length;
            idxTo = numStackFrames-1;

            if (LastGDBMIArgumentsAsIntArray.Length > 0)
            {
                noValues = LastGDBMIArgumentsAsIntArray[0];
            }
            // The range is clamped: the high end to the last frame, the low end to at most the
            // high end and then to at least 0. With no frames idxTo stays -1 and the loop emits
            // nothing.
            if (LastGDBMIArgumentsAsIntArray.Length > 2)
            {
                idxFrom = LastGDBMIArgumentsAsIntArray[1];
                idxTo = LastGDBMIArgumentsAsIntArray[2];
                if (idxTo > numStackFrames-1)
                    idxTo = numStackFrames-1;
                if (idxFrom > idxTo)
                    idxFrom = idxTo;
                if (idxFrom < 0)
                    idxFrom = 0;
            }

            commandExecutionOutput = new string[1];
            // The new array element starts as null; string += treats that as empty.
            commandExecutionOutput[0] += gdbmi_token + "^done,stack-args=[";
            for (int i = idxFrom; i <= idxTo; i++)
            {
                if (i > idxFrom)
                    commandExecutionOutput[0] += ",";

                if (noValues == 0)
                    commandExecutionOutput[0] += stackArgumensAsGDBFrames[i];
                else
                    commandExecutionOutput[0] += stackArgumensAsGDBFramesVal[i];
            }
            commandExecutionOutput[0] += "]";
            return commandExecutionOutput;
        }

        /// <summary>
        /// Answers -stack-list-frames with the same clamping as the argument list, but the optional
        /// low and high frame numbers are arguments 0 and 1, since there is no print-values flag.
        /// </summary>
        private string[] convertStackFramesToFramesOutput(string[] commandExecutionOutput, string gdbmi_token)
        {
            int numStackFrames = commandExecutionOutput.Length;
            int idxFrom = 0;
            int idxTo = numStackFrames - 1;

            parseArguments();
            parseStackTrace(commandExecutionOutput);
            numStackFrames = stackTraceAsGDBFrames.Length;
            idxTo = numStackFrames - 1;

            if (LastGDBMIArgumentsAsIntArray.Length > 1)
            {
                idxFrom = LastGDBMIArgumentsAsIntArray[0];
                idxTo = LastGDBMIArgumentsAsIntArray[1];
                if (idxTo > numStackFrames - 1)
                    idxTo = numStackFrames - 1;
                if (idxFrom > idxTo)
                    idxFrom = idxTo;
                if (idxFrom < 0)
                    idxFrom = 0;
            }

            commandExecutionOutput = new string[1];
            commandExecutionOutput[0] += gdbmi_token + "^done,stack=[";
            for (int i = idxFrom; i <= idxTo; i++)
            {
                if (i > idxFrom)
                    commandExecutionOutput[0] += ",";

                commandExecutionOutput[0] += stackTraceAsGDBFrames[i];
            }
            commandExecutionOutput[0] += "]";
            return commandExecutionOutput;
        }

        /// <summary>
        /// Splits LastGDBMIArguments on spaces and strips one leading and one trailing quote from
        /// each token. It then fills a parallel int array, using 0 for tokens that are not numbers.
        /// The args "x" 2 foo give ["x","2","foo"] and [0,2,0]. A quoted phrase with spaces is
        /// split into separate tokens.
        /// </summary>
        private void parseArguments()
        {
            LastGDBMIArguments = LastGDBMIArguments.Trim();
            LastGDBMIArgumentsArray = LastGDBMIArguments.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < LastGDBMIArgumentsArray.Length; i++)
            {
                if (LastGDBMIArgumentsArray[i].StartsWith("\""))
                    LastGDBMIArgumentsArray[i] = LastGDBMIArgumentsArray[i].Substring(1, LastGDBMIArgumentsArray[i].Length - 1).Trim();
                if (LastGDBMIArgumentsArray[i].EndsWith("\""))
                    LastGDBMIArgumentsArray[i] = LastGDBMIArgumentsArray[i].Substring(0, LastGDBMIArgumentsArray[i].Length - 1).Trim();
            }
            LastGDBMIArgumentsAsIntArray = new int[LastGDBMIArgumentsArray.Length];
            for (int i = 0; i < LastGDBMIArgumentsArray.Length; i++)
            {
                try
                {
                    LastGDBMIArgumentsAsIntArray[i] = Int32.Parse(LastGDBMIArgumentsArray[i]);
                }
                catch (Exception)
                {
                    LastGDBMIArgumentsAsIntArray[i] = 0;
                }
            }
        }

        /// <summary>
        /// Requires exactly expectedArgs tokens; both too few and too many throw.
        /// </summary>
        private void checkNumArguments(int expectedArgs, string cmdName)
        {
            if (LastGDBMIArgumentsArray.Length < expectedArgs)
                throw new InsufficientArgumentsException( cmdName + " command require "+expectedArgs+" argument(s).");
            if (LastGDBMIArgumentsArray.Length > expectedArgs)
                throw new InsufficientArgumentsException(cmdName + " command require " + expectedArgs + " argument(s).");
        }

        /// <summary>
        /// Only a lower bound; extra tokens are allowed and joined by the callers.
        /// </summary>
        private void checkMinNumArguments(int expectedArgs, string cmdName)
        {
            if (LastGDBMIArgumentsArray.Length < expectedArgs)
                throw new InsufficientArgumentsException(cmdName + " command require minimum " + expectedArgs + " argument(s).");
        }

        /// <summary>
        /// Form used by -data-evaluate-expression: every token is rejoined with single spaces into
        /// one expression, so "a  +  b" becomes "a + b". The caller passes "-" for an auto name and
        /// "*" for the current frame.
        /// </summary>
        private void createVarObject(string commandString, string varObjName, string frame)
        {
            parseArguments();
            checkMinNumArguments(1, "-data-evaluate-expression");
            if (LastGDBMIArgumentsArray.Length > 1)
            {
                for (int i = 1; i < LastGDBMIArgumentsArray.Length; i++)
                    LastGDBMIArgumentsArray[0] += " " + LastGDBMIArgumentsArray[i];
            }
            commonCreateVarObj(varObjName, frame, LastGDBMIArgumentsArray[0]);
        }

        /// <summary>
        /// Form used by -var-create: name, frame, expression. Tokens after the third are joined
        /// into the expression, so "v1 * x.y" gives name "v1", frame "*" and expression "x.y".
        /// </summary>
        private void createVarObject(string commandString)
        {
            parseArguments();
            checkMinNumArguments(3, "-var-create");
            if (LastGDBMIArgumentsArray.Length > 3)
            {
                for (int i = 3; i < LastGDBMIArgumentsArray.Length; i++)
                    LastGDBMIArgumentsArray[2] += " " + LastGDBMIArgumentsArray[i];
            }
            commonCreateVarObj(LastGDBMIArgumentsArray[0], LastGDBMIArgumentsArray[1], LastGDBMIArgumentsArray[2]);
        }

        /// <summary>
        /// Shared by both create paths. A given name must not already be in varDictionary. The name
        /// "-" takes the next "varN" from lastVarObjectNumber (var0, var1, ...). Frame "*" means
        /// the selected frame; any other text is parsed, with 0 on failure. Names that fail
        /// isVariableName still get an object carrying a fixed message instead of throwing. The
        /// object is evaluated before it is stored.
        /// </summary>
        private void commonCreateVarObj(string varObjectName, string frame, string varName)
        {
            int frameNum;
            if (varObjectName != "-")
            {
                if (varDictionary.ContainsKey(varObjectName))
                    throw new InvalidArgumentsException("-var-create requires object names to be unique.");
            }
            else
                varObjectName = "var" + (lastVarObjectNumber++);
            if (frame == "*")
                frameNum = currentStackFramenumber;
            else
            {
                try
                {
                    frameNum = Int32.Parse(frame);
                }
                catch (Exception)
                {
                    frameNum = 0;
                }
            }
            varName = truncateVarName(varName);
            if (!isVariableName(varName))
                lastVarObject = new VariableObjectElm(varObjectName, varName, frameNum, stackArgumensAsGDBFrames.Length, "- Illegal expression, only variable names are allowed.");
            else
                lastVarObject = new VariableObjectElm(varObjectName, varName, frameNum, stackArgumensAsGDBFrames.Length);
            evaluateVarObject(lastVarObject);
            varDictionary.Add(varObjectName, lastVarObject);
        }

        /// <summary>
        /// Strips casts, brackets and scope so only a plain variable path is left. "(*p).x" becomes
        /// "*p.x" because a '.' follows the ')', and "(int)x" becomes "x" because everything up to
        /// the ')' is dropped. Remaining brackets are handled recursively. When the matching ')' is
        /// the last character, as in "f(x)", the name is left as is and isVariableName later
        /// rejects it. Only the part after the first "::" is kept.
        /// </summary>
        private string truncateVarName(string name)
        {
            if (name.Length < 1)
                return name;
            int b1 = name.IndexOf('(');
            if (b1 >= 0)
            {
                int b2 = matchOpenBracket(b1, name);
                if (b2 <= name.Length - 2)
                {
                    if (name[b2 + 1] == '.')
                    {
                        name = name.Substring(0, b1) + name.Substring(b1 + 1, (b2 - 1) - (b1 + 1) + 1) + name.Substring(b2 + 1);
                    }
                    else
                    {
                        name = name.Substring(b2 + 1);
                    }
                    if (name.IndexOf('(') >= 0)
                        name = truncateVarName(name);
                }
            }
            // Remove scope
            b1 = name.IndexOf("::");
            if (b1 >= 0)
                name = name.Substring(b1 + 2);
            name = name.Trim();
            return name;
        }

        /// <summary>
        /// Counts depth from 1 at the opening bracket and returns the index where it reaches 0. It
        /// returns idx itself when no match is found.
        /// </summary>
        private int matchOpenBracket(int idx, string name)
        {
            int num = 1;
            int i;
            for (i = idx+1; i < name.Length; i++)
            {
                if (name[i] == '(')
                    num++;
                else if (name[i] == ')')
                    num--;
                if (num == 0)
                    return i;
            }
            return idx;
        }

        /// <summary>
        /// Takes exactly one "object.path" argument. The head must name a stored object, and the
        /// tail is appended to that object's variable name. "var1.a.b", where var1 holds "s",
        /// resolves to "s.a.b".
        /// </summary>
        private string lookupVarObject(string commandString)
        {
            parseArguments();
            checkNumArguments(1, "-var-evaluate-expression");
            string varObjectName = getHeadOfVarName(LastGDBMIArgumentsArray[0]);
            string varName = getTailOfVarName(LastGDBMIArgumentsArray[0]);

            if (!varDictionary.ContainsKey(varObjectName))
                throw new InvalidArgumentsException("variable " + varObjectName+" is unknown.");
            lastVarObject = varDictionary[varObjectName];
            string s;
            if (varName.Length > 0)
                s = lastVarObject.varName + "." + varName;
            else
                s = lastVarObject.varName;
            return s;
        }

        /// <summary>
        /// Exactly one argument; Dictionary.Remove returns false for an unknown name, which is
        /// turned into an error.
        /// </summary>
        private void deleteVarObject(string commandString)
        {
            parseArguments();
            checkNumArguments(1, "-var-delete");
            string varObjectName = LastGDBMIArgumentsArray[0];
            if (!varDictionary.Remove(varObjectName))
                throw new InvalidArgumentsException("Object name does not exist.");
        }

        /// <summary>
        /// Only valid objects are read. The value text is wrapped as "(name = value)" so the same
        /// tree parser used for backtrace arguments can type it. Numbers and strings get 0
        /// children, and structs get one child per member. If the frame lookup fails, the object
        /// keeps its previous value, type and child count.
        /// </summary>
        private void evaluateVarObject(VariableObjectElm varObject)
        {
            if (varObject.valid)
            {
                string s;
                int topFrame = varObject.getFrameNumTop((stackArgumensAsGDBFrames).Length);
                if (getVarValueFromFrame(topFrame, varObject.varName, out s))
                {
                    string s2 = "(" + varObject.varName + " = " + s + ")";
                    VariableValueTree tree = new VariableValueTree(s2, varObject.varObjectName);
                    varObject.varValue = tree.m_argDic[varObject.varName];
                    varObject.type = varObject.varValue.type.ToString();
                    switch (varObject.varValue.type)
                    {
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
        /// Invalid objects answer with their fixed message. Valid ones are read from their frame,
        /// reformatted by convertArrayDisplay and escaped. A value that still starts with a quote
        /// is used as is; any other is wrapped in quotes.
        /// </summary>
        private string[] getVariableValueFromVarObject (VariableObjectElm varObject, string varName)
        {
            string[] s;
            string value;
            int topFrame;
            if (!varObject.valid)
            {
                s = new string[1] { gdbmi_token + "^done,value=\"" + varObject.fixedValue + "\""};
            }
            else
            {
                topFrame = varObject.getFrameNumTop((stackArgumensAsGDBFrames).Length);
                getVarValueFromFrame(topFrame, varName, out value);
                value = convertArrayDisplay(varName, value);
                value = addEscape(value);
                if (value.StartsWith("\""))
                    s = new string[1] { gdbmi_token + "^done,value=" + value };
                else
                    s = new string[1] { gdbmi_token + "^done,value=\"" + value + "\"" };
            }
            return s;
        }

        /// <summary>
        /// Runs the value through the same "(name = value)" tree parse and returns that node's
        /// string form, so values are shown the way the tree formats them.
        /// </summary>
        private string convertArrayDisplay(string varName, string value)
        {
            string s2 = "(" + varName + " = " + value + ")";

            VariableValueTree tree = new VariableValueTree(s2, "");
            VariableValueTree.VariableValueNode node = tree.m_argDic[varName];
            return node.ToString();
        }

        /// <summary>
        /// Text shorter than two characters is returned unchanged. A leading quote removes the
        /// first and last characters. Backslashes are doubled before quotes are escaped, so the
        /// backslashes added for quotes are not doubled again: "say "hi"" in outer quotes becomes
        /// say \"hi\".
        /// </summary>
        private string addEscape(string txt)
        {
            if (txt.Length < 2)
                return txt;
            if (txt[0] == '\"')
                txt = txt.Substring(1, txt.Length - 2);
            txt = txt.Replace("\\", "\\\\");
            txt = txt.Replace("\"", "\\\"");
            return txt;
        }

        private string[] convertBreakpointOutput(string[] commandExecutionOutput, string token)
        {
            int idx, lastidx;
            string[] s = new string[1];
            try
            {
                idx = "Breakpoint ".Length;
                lastidx = commandExecutionOutput[0].IndexOf(" at ", idx);
                string bkptnr = commandExecutionOutput[0].Substring(idx, lastidx - idx);

                idx = lastidx + 4;
                lastidx = commandExecutionOutput[0].IndexOf(":", idx);
                string adr = commandExecutionOutput[0].Substring(idx, lastidx - idx);

                idx = lastidx + 1;
                lastidx = commandExecutionOutput[0].IndexOf(", line", idx);
                string file = commandExecutionOutput[0].Substring(idx, lastidx - idx);

                idx = lastidx + 7;
                lastidx = commandExecutionOutput[0].IndexOf(".", idx);
                string line = commandExecutionOutput[0].Substring(idx, lastidx - idx);
                s[0] =  token + "^done,bkpt={number=\"";
                s[0] += bkptnr;
                s[0] += "\",addr=\"";
                s[0] += adr;
                s[0] += "\",file=\"";
                s[0] += file;
                s[0] += "\",fullname=\"";
                s[0] += file;
                s[0] += "\",line=\"";
                s[0] += line;
                s[0] += "\",times=\"0\"}";
            }
            catch (Exception)
            {
                // If any marker is missing, a Substring call throws and this fixed bkpt record is
                // returned instead; it carries no token or ^done prefix.
                s[0] = "bkpt={number=\"1\",type=\"breakpoint\",disp=\"del\",enabled=\"y\",addr=\"0x004012c7\",func=\"main\",file=\"E:/Normerio/Projects/NVMDebugDLL/SoftwareExamples2/TestCB//mylib.c\",fullname=\"/cygdrive/e/Normerio/Projects/NVMDebugDLL/SoftwareExamples2/TestCB/mylib.c\",line=\"56\",times=\"0\"}";
            }
            return (s);
        }

        /// <summary>
        /// True when getLocalVars() text contains the exact entry name="varName", so "ab" does not
        /// match a local named "abc".
        /// </summary>
        private bool isLocalVar (string varName)
        {
            string vars = getLocalVars();
            if (vars.IndexOf("name=\"" + varName + "\"") >= 0)
                return true;
            return false;
        }

        /// <summary>
        /// Frame-specific form: true when the local lookup in that frame succeeds; the found value
        /// is discarded.
        /// </summary>
        private bool isLocalVar(int frame, string varName)
        {
            string s;
            return getLocalVariableFromFrame(frame, varName, out s);
        }
        /// <summary>
        /// Accepts dotted paths and pointer forms such as "a.b" or "*p", and rejects anything
        /// containing a space, bracket or colon, such as "a + b" or "ns::v".
        /// </summary>
        private bool isVariableName(string name)
        {
            if (name.IndexOf(' ') >= 0)
                return false;
            if (name.IndexOf('(') >= 0)
                return false;
            if (name.IndexOf(')') >= 0)
                return false;
            if (name.IndexOf(':') >= 0)
                return false;
            return true;
        }
        /// <summary>
        /// "var1.a.b" gives "var1"; a name without '.' is returned whole.
        /// </summary>
        public static string getHeadOfVarName(string varName)
        {
            int point = varName.IndexOf ('.');

            if (point >= 0)
                return varName.Substring(0,point);
            return varName;
        }
        /// <summary>
        /// "var1.a.b" gives "a.b"; no '.' or a trailing '.' gives "".
        /// </summary>
        public static string getTailOfVarName(string varName)
        {
            int point = varName.IndexOf('.');

            if ((point >= 0) && (point + 1 < varName.Length))
                return varName.Substring(point + 1);
            return "";
        }
        /// <summary>
        /// Uses the last '.', so "var1.a.b" gives "b"; no '.' or a trailing '.' returns the whole
        /// name.
        /// </summary>
        public static string getEndOfVarName(string varName)
        {
            int point = varName.LastIndexOf('.');

            if ((point >= 0) && (point + 1 < varName.Length))
                return varName.Substring(point + 1);
            return  varName;
        }

        /// <summary>
        /// Reads the value at the application's current PC in signed decimal. The backend's
        /// not-found message with an empty symbol name is rewritten to name varName, and the method
        /// returns false.
        /// </summary>
        private bool getVarValue(string varName,out string value)
        {
            value = GetVarValueTextOrThis(varName, m_dllInterface.InvokeGetAppPC(), PrintValueDisplayMode.SignedDecimal);
            if (value.Equals("No symbol \"\" in current context."))
            {
                value = "No symbol \"" + varName + "\" in current context";
                return false;
            }
            return true;
        }
    }
}
