/*
 * Implements the debugger's console commands for loading a program and its symbol data, starting,
 * stepping and finishing execution, listing source, changing directories and reading variable
 * values, plus private helpers that resolve variables for a chosen call-stack frame. Most commands
 * first check the shared GlobalProperties flags FileLoaded and IsProgramRunning and their own
 * arguments, and throw on misuse. They then drive the target through m_dllInterface and query
 * symbols through m_XmlHandler. The file command has to succeed first: it sets FileLoaded and
 * picks m_XmlHandler from the handlers LoadSymbolFile builds. Run or continue then set
 * IsProgramRunning, which the frame, step, backtrace and list commands require. Each Execute
 * method returns its command name and passes extra lines through its output array, or null when it
 * printed them itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Xml;
using NVMDebugger.Properties;
using System.Collections;

namespace NVMDebugger
{
    #region NVMDebugger Class
    internal partial class NVMDebugger
    {
        #region Private Members

        /*
         * Method to get the value of a variable in current frame
         * in current context.
         * param varName - name of the variable whose value is to be fetched
         * param value   - receives the value of the variable
         */
        private bool getVarValue(string varName, out string value)
        {

            // Evaluates the name at the application's current PC in signed decimal. The returned
            // text is the only success signal: the sentinel with an empty symbol name marks a
            // failed lookup. That case is rewritten to name the variable, so an unknown x yields
            // 'No symbol "x" in current context' and false.
            value = GetVarValueTextOrThis(varName, m_dllInterface.InvokeGetAppPC(),PrintValueDisplayMode.SignedDecimal);
            if (value.Equals("No symbol \"\" in current context."))
            {
                value = "No symbol \"" + varName + "\" in current context";
                return false;
            }

            return true;
        }


        /*
         * Method to get the value of a variable accross particular frame
         * 
         * param varName - name of the variable whose value needs to be fetched
         * param frame - frame number accross which variable value needs to be
         *               fetched
         */
        private bool getVarValueFromFrame(int frame, string varName,
                                          out string value)
        {
            /*Sanity Checks */
            /*is symbol file loaded */
            if (false == GlobalProperties.FileLoaded)
            {
                // Both guards throw rather than return false. Callers therefore see misuse as an
                // exception, while an out-of-range frame or an unknown name comes back through the
                // false return.
                throw new ApplicationException("No symbol table is"
                                             + " loaded. Use the file"
                                             + " command.");
            }

            /*is the execution currently running */
            if (false == GlobalProperties.IsProgramRunning)
            {
                throw new ApplicationException("No program is currently"
                                             + " running. Use the run"
                                             + " command.");
            }

            // value starts empty so every early false return below still leaves a defined string
            // in the out parameter.
            value = "";
            if (frame < 0)
            {
                return false;
            }
            int numOfFrames;
            int[] programCounters;
            int[] stackFrames;
            // The backtrace fills parallel arrays indexed by frame number, with 0 the innermost
            // frame. The returned count bounds both arrays, so a frame at or beyond it is rejected
            // next; with three frames, frame 3 returns false.
            numOfFrames = m_dllInterface.InvokeGetBacktrace(out programCounters,
                                                            out stackFrames);

            if (numOfFrames <= frame)
            {
                return false;
            }
            GlobalProperties.SourceLineInstructionInfo currInst;

            if (0 < frame)
            {
                // For outer frames the lookup uses the counter minus one, so it lands on the
                // calling source line rather than the instruction after the call. Frame 0 uses its
                // counter unchanged because it is the actual stop point.
                currInst = m_XmlHandler.GetSourceLineFromPC(programCounters[frame] - 1);
            }
            else
            {
                currInst = m_XmlHandler.GetSourceLineFromPC(programCounters[frame]);
            }

            // only if current instruction is inside some
            // function.
            if (currInst.MethodName != null)
            {
                //  a variable may be of the form varName[(.)Identifier]*
                // get vinfo for current varName.
                string[] seperators = { " ", "[", "]", "." };
                // The expression is split on spaces, brackets and dots with empty pieces dropped,
                // so "obj.items[2]" becomes obj, items, 2. The first piece names the root
                // variable; the rest are member names or numeric indices walked in order.
                string[] varNames = varName.Split(seperators, StringSplitOptions.RemoveEmptyEntries);
                string initialChild = varNames[0];
                string[] remainingVars = new string[varNames.Length - 1];

                for (int i = 0; i < remainingVars.Length; i++)
                {
                    remainingVars[i] = varNames[i + 1];
                }
                GlobalProperties.VariableInfo vinfo =
                                m_XmlHandler.GetVarInfo(initialChild, currInst.CodeAddress);

                // When the root is not a visible variable at this code address, the whole path is
                // retried as members of this. A bare "count" thus becomes this, then count, which
                // lets field names resolve inside methods.
                if (vinfo.Name == null)
                {
                    initialChild = "this";
                    remainingVars = varNames;
                    vinfo = m_XmlHandler.GetVarInfo(initialChild, currInst.CodeAddress);
                }

                // walk to the member or array item as the expression evaluator does
                TMyExprEvaluator evaluator = new TMyExprEvaluator();
                evaluator.dbg = this;
                // The evaluator is given this debugger and the selected frame's stack frame value,
                // so member and index reads come from that frame rather than the innermost one.
                evaluator.StackFrame = stackFrames[frame];
                object member = vinfo;
                // The loop stops as soon as a step yields anything other than a VariableInfo, so
                // an unknown member ends the walk and the check after the loop turns it into the
                // not-found sentinel. Each step dereferences first. It then applies the "["
                // operator when the piece parses as an integer, or member lookup by name
                // otherwise.
                for (int i = 0; i < remainingVars.Length && member is GlobalProperties.VariableInfo; i++)
                {
                    vinfo = (GlobalProperties.VariableInfo)member;
                    evaluator.Dereference(ref vinfo);
                    int index;
                    if (Int32.TryParse(remainingVars[i], out index))
                        evaluator.EvaluateUserMeth(null, "[", new object[] { vinfo, index }, out member);
                    else
                        evaluator.EvaluateUserMeth(null, remainingVars[i], new object[] { vinfo }, out member);
                }

                if (member is GlobalProperties.VariableInfo)
                {
                    // Formatting works on a Clone of the resolved descriptor, in signed decimal,
                    // against the chosen frame's stack frame value.
                    GlobalProperties.VariableInfo vinfoClone = ((GlobalProperties.VariableInfo)member).Clone();
                    value = GetVarValueTextFromVInfo(vinfoClone, PrintValueDisplayMode.SignedDecimal, stackFrames[frame]);
                }
                else
                {
                    // Setting the sentinel here lets the single check below handle both a failed
                    // walk and any sentinel text the formatter returns.
                    value = "No symbol \"\" in current context.";
                }
            }

            /*value is "No symbol \"\" in current context."
             * if the required varName is notfound in the vinfo tree*/
            if (value.Equals("No symbol \"\" in current context."))
            {
                // The rebuilt message carries the user's full expression, not just the root, and
                // has no trailing period. When the frame's PC lies outside any method, value is
                // still empty at this point and the method returns true.
                value = "No symbol \"" + varName + "\" in current context";
                return false;
            }

            return true;
        }


        /// <summary>
        /// Looks up varName only among the plain locals of the given frame's function, by exact,
        /// case-sensitive name. There is no member or index walk and no fallback to this. The
        /// guards and the minus-one rule for outer frames match getVarValueFromFrame; a missing
        /// name or a frame outside any method returns false with value empty.
        /// </summary>
        private bool getLocalVariableFromFrame(int frame, string varName,
                                               out string value)
        {
            /*Sanity Checks */
            /*is symbol file loaded */
            if (false == GlobalProperties.FileLoaded)
            {
                throw new ApplicationException("No symbol table is loaded."
                                             + " Use the file command.");
            }

            /*is the execution currently running */
            if (false == GlobalProperties.IsProgramRunning)
            {
               throw new ApplicationException("No program is currently running."
                                            +" Use the run command.");
            }

            value = "";
            if (frame < 0)
            {
                return false;
            }
            int numOfFrames;
            int[] programCounters;
            int[] stackFrames;
            numOfFrames = m_dllInterface.InvokeGetBacktrace(out programCounters,
                                                            out stackFrames);

            if (numOfFrames <= frame)
            {
                return false;
            }
            GlobalProperties.SourceLineInstructionInfo currInst;

            if (0 < frame)
            {
                currInst = this.m_XmlHandler.GetSourceLineFromPC(programCounters[frame] - 1);
            }
            else
            {
                currInst = this.m_XmlHandler.GetSourceLineFromPC(programCounters[frame]);
            }

            // only if current instruction is inside some
            // function.
            if (currInst.MethodName != null)
            {
                /*list of local variables present in the current
                 * function */
                GlobalProperties.VariableInfo[] listLocalVars =
                            m_XmlHandler.GetLocalVariables(currInst.CodeAddress);

                GlobalProperties.VariableInfo vinfo;
                GlobalProperties.VariableInfo vinfoClone;

                // The first local whose name matches wins, so a duplicate name later in the list
                // is never shown. Each entry is cloned before its name is compared and before it
                // is formatted.
                foreach (GlobalProperties.VariableInfo localVar in listLocalVars)
                {
                    vinfo = localVar;
                    vinfoClone = vinfo.Clone();
                    if (vinfoClone.Name.Equals(varName))
                    {                        
                        // Formatting uses the selected frame's stack frame value, so the same
                        // local name gives the value it holds in that frame.
                        value = GetVarValueTextFromVInfo(vinfoClone,
                                                  PrintValueDisplayMode.SignedDecimal,
                                                  stackFrames[frame]);
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Lists the parameter names of the function at the current PC. Each name is followed by ",
        /// ", including the last, so parameters a and b give "a, b, "; no parameters give an empty
        /// string.
        /// </summary>
        private string getFunctionArgs()
        {
            string vars = "";
            GlobalProperties.VariableInfo[] functionParams
                                          = m_XmlHandler.GetFunctionParameters(
                                               m_dllInterface.InvokeGetAppPC());

            foreach (GlobalProperties.VariableInfo var in functionParams)
            {
                string varName = var.Name;

                vars = vars + varName + ", ";
            }

            return vars;
        }

        /// <summary>
        /// Same pattern as getFunctionArgs, applied to the class variables known at the current PC,
        /// and with the same trailing ", ".
        /// </summary>
        private string getClassVars()
        {
            string vars = "";
            GlobalProperties.VariableInfo[] classVars
                                          = m_XmlHandler.GetClassVariables(
                                             m_dllInterface.InvokeGetAppPC());

            foreach (GlobalProperties.VariableInfo var in classVars)
            {
                string varName = var.Name;

                vars = vars + varName + ", ";
            }

            return vars;
        }

        /// <summary>
        /// Same pattern again for the global variables known at the current PC; an empty list gives
        /// an empty string.
        /// </summary>
        private string getGlobalVars()
        {
            string vars = "";
            GlobalProperties.VariableInfo[] globalVars
                                          = m_XmlHandler.GetGlobalVariables(
                                               m_dllInterface.InvokeGetAppPC());

            foreach (GlobalProperties.VariableInfo var in globalVars)
            {
                string varName = var.Name;

                vars = vars + varName + ", ";
            }

            return vars;
        }


        /// <summary>
        /// Overload that resolves locals at the application's current PC rather than at a chosen
        /// frame.
        /// </summary>
        private string getLocalVars()
        {
            return getLocalVars(m_dllInterface.InvokeGetAppPC());
        }


        /// <summary>
        /// Formats the locals at codeAdr as name="..." entries joined by commas, so locals a and b
        /// give name="a",name="b".
        /// </summary>
        private string getLocalVars(int codeAdr)
        {
            string vars = "";

            GlobalProperties.VariableInfo[] localVars = m_XmlHandler.GetLocalVariables(codeAdr);

            foreach (GlobalProperties.VariableInfo var in localVars)
            {
                string varName = var.Name;

                vars = vars + "name=\"" + varName + "\",";
            }

            // The trailing comma is cut only when something was written, which keeps Substring
            // from getting a negative length when there are no locals.
            if (!(vars.Length < 1))
                vars = vars.Substring(0, vars.Length - 1);


            return vars;
        }

        /// <summary>
        /// Frame-aware variant of getLocalVars. The same guards and outer-frame PC adjustment as
        /// getVarValueFromFrame select the code address. A negative or too-large frame, or a PC
        /// outside any method, yields an empty string rather than an error.
        /// </summary>
        private string getLocalVarsFromFrame(int frame)
        {
            /*Sanity Checks */
            /*is symbol file loaded */
            if (false == GlobalProperties.FileLoaded)
            {
                throw new ApplicationException("No symbol table is loaded."
                                             + " Use the file command.");
            }

            /*is the execution currently running */
            if (false == GlobalProperties.IsProgramRunning)
            {
               throw new ApplicationException("No program is currently running."
                                            +" Use the run command.");
            }


            string vars = "";
            if (frame < 0)
            {
                return vars;
            }
            int numOfFrames;
            int[] programCounters;
            int[] stackFrames;
            numOfFrames = m_dllInterface.InvokeGetBacktrace(out programCounters,
                                                            out stackFrames);

            if (numOfFrames <= frame)
            {
                return vars;
            }
            GlobalProperties.SourceLineInstructionInfo currInst;

            if (0 < frame)
            {
                currInst = this.m_XmlHandler.GetSourceLineFromPC(programCounters[frame] - 1);
            }
            else
            {
                currInst = this.m_XmlHandler.GetSourceLineFromPC(programCounters[frame]);
            }

            // only if current instruction is inside some
            // function.
            if (currInst.MethodName != null)
            {
                vars = getLocalVars(currInst.CodeAddress);
            }
            return vars;
        }
        #endregion

        /// <summary>
        /// Executes Quit command
        /// </summary>
        ///  
        /// <param name="quitCommandParameters"> Parameters sent to the 
        /// command.Expected no parameters for this command</param>
        ///
        /// <param name="quitCommandOutput">out parameter containing output
        /// after execution of this command</param>
        ///  
        /// <returns>returns a string, which is exactly
        /// "quit" if the command ran successfully</returns>
        ///
        /// <exception cref="InvalidArgumentsException"> if parameters to Quit
        /// command is not empty.</exception>
        /// 
        /// <seealso cref="ExecuteRunCommand"/>
        /// 
        private string ExecuteQuitCommand(object[] quitCommandParameters, out string[] quitCommandOutput)
        {
            // Quit takes no parameters at all: any non-null array, even an empty one, is rejected.
            string quitStr = "quit";

            if (null != quitCommandParameters)
            {
                throw new InvalidArgumentsException("Quit command does not "
                                                   + "take any argument");
            }

            quitCommandOutput = null;

            /*Perform cleanup before quitting the dbg console */
            if (null != m_XmlHandler)
            {
                m_XmlHandler.ClearAllTables();
                DeleteDisplayVariable(-1);
                m_breakpointInfo.Clear();
            }

            m_dllInterface.InvokeDone();

            // Resetting both flags means that any later command needing a file or a running
            // program fails its guard until file and run are issued again.
            GlobalProperties.FileLoaded = false;
            GlobalProperties.IsProgramRunning = false;

            return quitStr;
        }

        private string ExecuteRunCommand(object[] runCommandParameters,
                                         out string[] runCommandOutput)
        {
            // Starts the loaded program. The target is reset before every run call and
            // IsProgramRunning is set before the run begins, so run always begins from a reset
            // target.
            string runStr = "run";

            /*Sanity Checks */
            /*is symbol file loaded */
            if (false == GlobalProperties.FileLoaded)
            {
                throw new ApplicationException("No symbol table is"
                                             + " loaded. Use the file"
                                             + " command.");
            }
            // Unlike backtrace, run refuses any non-null parameter array, even an empty one.
            if (null != runCommandParameters)
            {
                throw new InvalidArgumentsException("Run command does not"
                                                   + " take any argument");
            }

            runCommandOutput = null;

            GlobalProperties.PrintOutputWithoutAnnotation("Starting program: "
                                                         + m_RunningProgram);

            // Annotation levels 2 and 3 add a starting marker; the "Starting program" line above
            // is printed at every level.
            if ((GlobalProperties.AnnotationLevel == 2) ||
                (GlobalProperties.AnnotationLevel == 3))
            {
                GlobalProperties.PrintOutput("starting");
            }

            m_dllInterface.InvokeReset();
            GlobalProperties.IsProgramRunning = true;
            // A non-zero RunToAddr turns this run into NVM_RUNTO with RunToSize and is then
            // cleared, so it applies to one run only. Zero means a plain NVM_RUNB run with zero
            // address and size.
            if (GlobalProperties.RunToAddr != 0)
            {
                m_dllInterface.InvokeRun(RunMode.NVM_RUNTO,
                                         GlobalProperties.RunToAddr,
                                         GlobalProperties.RunToSize);
                GlobalProperties.RunToAddr = 0;
            }
            else
                m_dllInterface.InvokeRun(RunMode.NVM_RUNB, 0, 0);

            return runStr;
        }

        private string ExecuteNextCommand(object[] nextCommandParameters,
                                          out string[] nextCommandOutput)
        {
            // Steps over the current source line. The parameter array is never inspected, unlike
            // run and finish.
            string nextStr = "next";

            /*Sanity Checks */
            /*is symbol file loaded */
            if (false == GlobalProperties.FileLoaded)
            {
                throw new ApplicationException("No symbol table is"
                                             + " loaded. Use the file"
                                             + " command.");
            }

            /*is the execution currently running */
            if (false == GlobalProperties.IsProgramRunning)
            {
               throw new ApplicationException("No program is currently"
                                            + " running. Use the run"
                                            + " command.");
            }

            /*check whether application has ended */
            if (AppStatusEvent.errNVMBreakpoint != CurrAppStatus)
            {
                // Any status other than errNVMBreakpoint throws the running-application error, so
                // stepping requires the target to be halted at a breakpoint.
                throw new ApplicationException("Invalid command while"
                                             + " application is running.");
            }

            int pc;
            GlobalProperties.SourceLineInstructionInfo nextInstInfo;
            nextCommandOutput = new string[1] { "" };



            if ((GlobalProperties.AnnotationLevel == 2) ||
                (GlobalProperties.AnnotationLevel == 3))
            {
                GlobalProperties.PrintOutput("starting");
            }

            // The step is bounded by the code address and size of the source line that contains
            // the PC, and NVM_STEPOVER is handed that range.
            pc = m_dllInterface.InvokeGetAppPC();
            nextInstInfo = m_XmlHandler.GetSourceLineFromPC(pc);
            m_dllInterface.InvokeRun(RunMode.NVM_STEPOVER,
                                     nextInstInfo.CodeAddress,
                                     nextInstInfo.CodeSize);

            return nextStr;
        }

        private string ExecuteStepCommand(object[] nextCommandParameters,
                                          out string[] nextCommandOutput)
        {
            // Same guards as next, but NVM_STEPINSIDE gets the current line's range, and no
            // starting annotation is printed.
            string nextStr = "step";

            /*Sanity Checks */
            /*is symbol file loaded */
            if (false == GlobalProperties.FileLoaded)
            {
                throw new ApplicationException("No symbol table is"
                                             + " loaded. Use the file"
                                             + " command.");
            }

            /*is the execution currently running */
            if (false == GlobalProperties.IsProgramRunning)
            {
               throw new ApplicationException("No program is currently"
                                            + " running. Use the run"
                                            + " command.");
            }

            /*check whether application has ended */
            if (AppStatusEvent.errNVMBreakpoint != CurrAppStatus)
            {
                throw new ApplicationException("Invalid command while"
                                             + " application is running.");
            }

            int pc;
            GlobalProperties.SourceLineInstructionInfo stepInstInfo;
            nextCommandOutput = new string[1] { "" };

            pc = m_dllInterface.InvokeGetAppPC();
            stepInstInfo = m_XmlHandler.GetSourceLineFromPC(pc);
            m_dllInterface.InvokeRun(RunMode.NVM_STEPINSIDE,
                                     stepInstInfo.CodeAddress,
                                     stepInstInfo.CodeSize);

            return nextStr;
        }

        private string ExecuteFinishCommand(object[] finishCommandParameters,
                                            out string[] finishCommandOutput)
        {
            // Runs the current function to its end by passing the whole function's range instead
            // of a single line's.
            string finishStr = "finish";

            /*Sanity Checks */
            /*is symbol file loaded */
            if (false == GlobalProperties.FileLoaded)
            {
                throw new ApplicationException("No symbol table is"
                                             + " loaded. Use the file"
                                             + " command.");
            }

            /*is the execution currently running */
            if (false == GlobalProperties.IsProgramRunning)
            {
               throw new ApplicationException("No program is currently"
                                             + " running. Use the run"
                                             + " command.");
            }

            /*check for arguments */
            if (null != finishCommandParameters)
            {
                // Unlike next and step, finish checks its parameters but does not throw on a
                // non-breakpoint status; the pause branch below handles that case.
                throw new InvalidArgumentsException("finish command"
                                                   +" does not take any"
                                                   + " arguments.");
            }

            int pc;
            GlobalProperties.FunctionInfo[] funcDetails;
            finishCommandOutput = new string[1] { "" };

            pc = m_dllInterface.InvokeGetAppPC();
            funcDetails = m_XmlHandler.GetFunctionDetails(pc);

            // When the target is not halted at a breakpoint, or no function contains the PC, the
            // target is sent NVM_PAUSE. Otherwise NVM_STEPOVER receives the first matching
            // function's address and size, so the run is bounded by the whole function.
            if ((CurrAppStatus != AppStatusEvent.errNVMBreakpoint) ||
                (funcDetails.Length < 1))
            {
                m_dllInterface.InvokeRun(RunMode.NVM_PAUSE, 0, 0);
            }
            else
                m_dllInterface.InvokeRun(RunMode.NVM_STEPOVER,
                                     funcDetails[0].CodeAddress,
                                     funcDetails[0].CodeSize);

            return finishStr;
        }

        private string ExecuteContinueCommand(object[] continueCommandParameters,
                                              out string[] continueCommandOutput)
        {
            // Resumes the program, or starts it first when it is not running. On a fresh load,
            // continue therefore behaves like run, while an already running program is not reset.
            string continueStr = "continue";

            /*Sanity Checks */
            /*is symbol file loaded */
            if (false == GlobalProperties.FileLoaded)
            {
                throw new ApplicationException("No symbol table is"
                                             + " loaded. Use the file"
                                             + " command.");
            }

            if (null != continueCommandParameters)
            {
                throw new InvalidArgumentsException("Continue command does"
                                                   + " not take any argument");
            }

            continueCommandOutput = new string[1] { "" };

            // Only a program that is not running gets the start message, the reset and the running
            // flag; otherwise execution goes straight to the run call.
            if (false == GlobalProperties.IsProgramRunning)
            {
                GlobalProperties.PrintOutputWithoutAnnotation
                    ("Starting program: " + m_RunningProgram);

                if ((GlobalProperties.AnnotationLevel == 2) ||
                    (GlobalProperties.AnnotationLevel == 3))
                {
                    GlobalProperties.PrintOutput("starting");
                }
                m_dllInterface.InvokeReset();
                GlobalProperties.IsProgramRunning = true;
            }
            // RunToAddr is consumed exactly as in run: it is used once, then zeroed.
            if (GlobalProperties.RunToAddr != 0)
            {
                m_dllInterface.InvokeRun(RunMode.NVM_RUNTO,
                                         GlobalProperties.RunToAddr,
                                         GlobalProperties.RunToSize);
                GlobalProperties.RunToAddr = 0;
            }
            else
            {
                m_dllInterface.InvokeRun(RunMode.NVM_RUNB, 0, 0);
            }
            return continueStr;
        }

        private string ExecuteBacktraceCommand(object [] backtraceCommandParameters,
                                              out string[] backtraceCommandOutput)
        {
            // Builds one output string per stack frame, innermost first, each holding the function
            // name, its arguments with their values, and the source file and line.
            string backtraceStr = "backtrace";
            string outFrame = "";
            ArrayList backtrace = new ArrayList();

            /*Sanity Checks */
            /*is symbol file loaded */
            if (false == GlobalProperties.FileLoaded)
            {
                throw new ApplicationException("No symbol table is"
                                             + " loaded. Use the file"
                                             + " command.");
            }

            /*is the execution currently running */
            if (false == GlobalProperties.IsProgramRunning)
            {
               throw new ApplicationException("No program is currently"
                                            + " running. Use the run"
                                            + " command.");
            }

            /*check for arguments */
            if (null != backtraceCommandParameters &&  (1 < backtraceCommandParameters.Length))
            {
                // A null array or a single parameter is accepted; only two or more throw, so one
                // argument is tolerated and ignored.
                throw new InvalidArgumentsException("Backtrace command"
                                                   +" does not take any"
                                                   + " arguments.");
            }

            int numOfFrames;
            int[] programCounters;
            int[] stackFrames;

            numOfFrames = m_dllInterface.InvokeGetBacktrace(out programCounters,
                                                            out stackFrames);

            // Frame i uses programCounters[i] and stackFrames[i]. Outer frames look up the line at
            // the counter minus one, as the frame helpers do.
            for (int i = 0; i < numOfFrames; i++)
            {
                GlobalProperties.SourceLineInstructionInfo currInst;

                if (0 < i)
                {
                    currInst = m_XmlHandler.GetSourceLineFromPC(
                        programCounters[i] - 1);
                }
                else
                {
                    currInst = m_XmlHandler.GetSourceLineFromPC(
                        programCounters[i]);
                }

                // only if current instruction is inside some
                // function.
                if (null != currInst.MethodName)
                {
                    // Frames whose PC maps to no method are skipped entirely, but numbering still
                    // uses i, so printed frame numbers can have gaps, for example #0 then #2.
                    GlobalProperties.VariableInfo[] funcParams =
                                    m_XmlHandler.GetFunctionParameters(
                                        currInst.CodeAddress);

                    /*Display frame number for displayed output */
                    if (2 <= GlobalProperties.AnnotationLevel)
                    {
                        // At annotation level 2 or higher every field is wrapped in
                        // AnnotationString markers on separate lines. The PC is printed in
                        // uppercase hex here and in lowercase in the plain form.
                        outFrame = outFrame + GlobalProperties.AnnotationString + "frame-begin " 
                             + i.ToString() + " 0x" 
                             + programCounters[i].ToString("X") + "\n";
                        outFrame = outFrame + "#" + i;
                        outFrame = outFrame + "\n" + GlobalProperties.AnnotationString + "frame-function-name\n";
                        outFrame = outFrame + currInst.MethodName;
                        outFrame = outFrame + "\n" + GlobalProperties.AnnotationString + "frame-args\n";
                    }
                    else
                    {
                        outFrame = outFrame + "#" + i + " 0x"
                                                      + programCounters[i].ToString("x");
                        outFrame = outFrame + " in " + currInst.MethodName;
                    }

                    outFrame = outFrame + " (";
                    bool first = true;
                    foreach (GlobalProperties.VariableInfo funcParam in funcParams)
                    {
                        // RetVal and this appear as parameters in the symbol data but are left out
                        // of the shown argument list. The first flag ensures no separator precedes
                        // the first shown argument.
                        if (funcParam.Name != "RetVal" && funcParam.Name != "this")
                        {
                            GlobalProperties.VariableInfo vInfo = funcParam;
                            if (!first)
                                outFrame = outFrame + ", ";

                            first = false;
                            if (2 <= GlobalProperties.AnnotationLevel)
                            {
                                outFrame = outFrame + "\n" + GlobalProperties.AnnotationString + "arg-begin\n";
                                outFrame = outFrame + vInfo.Name;
                                outFrame = outFrame + "\n" + GlobalProperties.AnnotationString + "arg-name-end\n";
                                outFrame = outFrame + "=";
                                outFrame = outFrame + "\n" + GlobalProperties.AnnotationString + "arg-value -\n";
                                // Annotated output always includes the full value text, with no
                                // length limit.
                                outFrame = outFrame + GetVarValueTextFromVInfo(vInfo,
                                                      PrintValueDisplayMode.SignedDecimal, stackFrames[i]);
                                outFrame = outFrame + "\n" + GlobalProperties.AnnotationString + "arg-end\n";
                            }
                            else
                            {
                                outFrame = outFrame + vInfo.Name;
                                outFrame = outFrame + " = ";
                                string varValue = GetVarValueTextFromVInfo(vInfo, PrintValueDisplayMode.SignedDecimal, stackFrames[i]);
                                // Plain output shortens any value longer than 1000 characters to
                                // {...}; values of 1000 characters or fewer print in full.
                                if (varValue.Length > 1000)
                                    outFrame = outFrame + "{...}";
                                else
                                    outFrame = outFrame + varValue;
                            }                            
                        }
                    }

                    outFrame = outFrame + ")";

                    if (2 <= GlobalProperties.AnnotationLevel)
                    {

                        outFrame = outFrame + "\n" + GlobalProperties.AnnotationString + "frame-source-begin\n";
                        outFrame = outFrame + " at";
                        outFrame = outFrame + "\n" + GlobalProperties.AnnotationString + "frame-source-file\n";
                        outFrame = outFrame + currInst.SrcFileName;
                        outFrame = outFrame + "\n" + GlobalProperties.AnnotationString + "frame-source-file-end\n";
                        outFrame = outFrame + ":";
                        outFrame = outFrame + "\n" + GlobalProperties.AnnotationString + "frame-source-line\n";
                        outFrame = outFrame + currInst.SrcRow.ToString();
                        outFrame = outFrame + "\n" + GlobalProperties.AnnotationString + "frame-source-end\n";
                        outFrame = outFrame + "\n" + GlobalProperties.AnnotationString + "frame-end\n";
                    }
                    else
                    {
                        // A plain frame ends up like "#1 0x1a4 in foo (n = 3) at main.c:42".
                        outFrame = outFrame + " at " + currInst.SrcFileName + ":" + currInst.SrcRow;
                    }
                    backtrace.Add(outFrame);
                    // outFrame is cleared after each shown frame so the next frame starts a fresh
                    // entry.
                    outFrame = "";
                }


            }

            // The ArrayList of frame strings is copied into a typed array. When no frame lies
            // inside a method, the output is an empty array.
            backtraceCommandOutput = (string[])backtrace.ToArray(typeof(string));
            return backtraceStr;
        }

        private string ExecutePwdCommand(object[] pwdCommandParameters,
                                         out string[] pwdCommandOutput)
        {
            // Prints the working directory directly and returns null output; any non-null
            // parameter array is refused.
            string pwdString = "pwd";
            if (null != pwdCommandParameters)
            {
                throw new InvalidArgumentsException("pwd command does not" +
                                                    " take any arguments.");
            }

            GlobalProperties.PrintOutputWithoutAnnotation("Working directory " +
                                          GlobalProperties.WorkingDirectory);
            pwdCommandOutput = null;
            return pwdString;
        }

        private string ExecuteCdCommand(object[] cdCommandParameters,
                                        out string[] cdCommandOutput)
        {
            string cdString = "cd";
            // A loaded file blocks cd. The file command sets WorkingDirectory from the symbol path
            // and list opens sources relative to it, so a change afterwards would move where list
            // looks.
            if (GlobalProperties.FileLoaded)
            {
                throw new UndefinedErrorException
                    ("Working directory cannot be changed when a file is loaded for execution.");
            }


            if (null == cdCommandParameters || cdCommandParameters.Length < 1)
            {
                throw new InsufficientArgumentsException("cd command requires" +
                                                         " one argument.");
            }

            string path;

            // A single token is taken as given. Several tokens, as a path with spaces arrives, are
            // joined with single spaces and every double quote is stripped, so "\"My" and "Docs\""
            // give My Docs.
            if (cdCommandParameters.Length == 1)
            {
                path = cdCommandParameters[0] as string;
            }
            else
            {
                StringBuilder sb = new StringBuilder();

                foreach (object str in cdCommandParameters)
                {
                    sb.Append(str as string);
                    sb.Append(" ");
                }
                sb.Replace("\"", "");
                path = sb.ToString().Trim();
            }
            // Doubled backslashes collapse to one and trailing backslashes are removed, so
            // C:\\work\\ becomes C:\work. A single-token path keeps any quotes it had.
            path = path.Replace(@"\\", @"\");
            path = path.TrimEnd(new char[] { '\\' });

            // The path is tried as given first, absolute or relative to the process's current
            // directory, and then combined with WorkingDirectory. If neither exists the command
            // throws and the directory is unchanged.
            if (Directory.Exists(path))
            {
                GlobalProperties.WorkingDirectory = path;
                GlobalProperties.PrintOutputWithoutAnnotation("Working Directory " +
                                              GlobalProperties.WorkingDirectory);

                cdCommandOutput = null;
            }
            else
            {
                path = Path.Combine(GlobalProperties.WorkingDirectory, path);
                if (Directory.Exists(path))
                {
                    GlobalProperties.WorkingDirectory = path;
                    GlobalProperties.PrintOutputWithoutAnnotation
                        ("Working Directory "+ GlobalProperties.WorkingDirectory);

                    cdCommandOutput = null;
                }
                else
                {
                    throw new InvalidArgumentsException("Path specified cannot be found.");
                }
            }
            return cdString;
        }

        private string ExecuteFileCommand(object[] fileCommandParameters,
                                          out string[] fileCommandOutput)
        {
            string fileString = "file";

            // Loads a binary and its symbols: it resolves the file name, reads <binary>.sym unless
            // NoDebugger is set, loads the binary into the target, selects the symbol handler for
            // the target's thread and derives the working directory.
            int wdSeperatorIndex;
            string binFileName;
            string symbolFileName;
            bool symbolLoaded;
            string userEnteredFileName;


            /*File already loaded. New File cannot be loaded */
            if (GlobalProperties.FileLoaded)
            {
                // Only one file can be loaded per session; quit clears FileLoaded.
                throw new ApplicationException
                    ("A file is already loaded for execution.");
            }

            if (null == fileCommandParameters)
            {
                throw new InsufficientArgumentsException("file command requires" +
                                                         " one argument.");
            }

            // A single token loses one leading and one trailing double quote and is trimmed, so a
            // token typed as "prog.bin" in quotes becomes prog.bin.
            if (fileCommandParameters.Length == 1)
            {
                binFileName = fileCommandParameters[0] as string;
                userEnteredFileName = binFileName;
                userEnteredFileName = userEnteredFileName.Trim(new char[] { '"' });
                if (binFileName.StartsWith("\""))
                {
                    binFileName = binFileName.Substring(1);
                }
                if (binFileName.EndsWith("\""))
                {
                    binFileName = binFileName.Substring(0, binFileName.Length - 1);
                }
                binFileName = binFileName.Trim();
            }
            else
            {
                // Several tokens are joined with spaces after every quote is removed, which
                // restores a path containing spaces.
                StringBuilder sb = new StringBuilder();

                foreach (object str in fileCommandParameters)
                {
                    sb.Append(str as string);
                    sb.Append(" ");
                }
                sb.Replace("\"", string.Empty);
                userEnteredFileName = sb.ToString();
                userEnteredFileName = userEnteredFileName.Trim(new char[] { '"' });
                binFileName = sb.ToString();
                binFileName = binFileName.Trim();
            }

            // As with cd, the name is tried as given and then under WorkingDirectory. If both
            // fail, a message is printed and the command returns an empty output array instead of
            // throwing.
            if (!File.Exists(binFileName))
            {
                string origFileName = binFileName;
                binFileName = Path.Combine(GlobalProperties.WorkingDirectory, binFileName);
                if (!File.Exists(binFileName))
                {
                    GlobalProperties.PrintOutputWithoutAnnotation("No such file or Directory : " + origFileName);
                    fileCommandOutput = new string[0];
                    return fileString;
                }
            }

            // From here on the resolved path, possibly combined with the working directory,
            // replaces whatever the user typed.
            userEnteredFileName = binFileName;

            // The symbol file name is the full binary name plus .sym, so prog.bin needs
            // prog.bin.sym beside it.
            symbolFileName = binFileName + ".sym";

            symbolLoaded = true;

            // With NoDebugger set, no symbols are read and symbolLoaded stays true, so the binary
            // is still loaded. Otherwise a missing .sym file ends the command with a message, and
            // a .sym file that fails to load throws below.
            if (false == GlobalProperties.NoDebugger)
            {
                if (File.Exists(symbolFileName))
                {
                    GlobalProperties.PrintOutputWithoutAnnotation("Reading symbols from file " + symbolFileName + "...");
                    symbolLoaded = LoadSymbolFile(symbolFileName);
                }
                else
                {
                    GlobalProperties.PrintOutputWithoutAnnotation("No such file or Directory : " + symbolFileName);
                    fileCommandOutput = new string[0];
                    return fileString;
                }
            }

            if (true == symbolLoaded)
            {
                GlobalProperties.WriteToSoftwareLogFile("Call to C Dll : InvokeLoadBin(" + userEnteredFileName + ")");
                // The same bool is reused for the binary load result; a failed binary load throws
                // before FileLoaded is set.
                symbolLoaded = m_dllInterface.InvokeLoadBin(userEnteredFileName);
                if (false == symbolLoaded)
                    throw new UndefinedErrorException("BIN file " + userEnteredFileName + " cannot be loaded for debugging.");

                // The handler used from now on is picked from those LoadSymbolFile built, by the
                // thread id the target reports after the binary is loaded.
                m_XmlHandler = this.GetXmlHandlerForThread(m_dllInterface.InvokeGetThreadID());
                GlobalProperties.FileLoaded = true;
                /*
                    * get the working directory path from the file
                    * to be loaded
                    */
                wdSeperatorIndex = symbolFileName.LastIndexOf(Path.DirectorySeparatorChar);
                // WorkingDirectory becomes the directory part of the symbol path, so
                // C:\work\prog.bin.sym gives C:\work. With no separator, the program path is
                // instead combined with the current WorkingDirectory, which stays as it was.
                if (-1 != wdSeperatorIndex)
                {
                    string tmpStr = symbolFileName.Substring(0, wdSeperatorIndex);
                    if (tmpStr.EndsWith("\\"))
                    {
                        tmpStr = tmpStr.Substring(0, tmpStr.Length - 1);
                    }
                    GlobalProperties.WorkingDirectory = tmpStr;
                    GlobalProperties.WorkingDirectory = GlobalProperties.WorkingDirectory.Replace(@"\\", @"\");
                    /*set the file name for which debug information needs to be loaded */
                    this.m_RunningProgram = userEnteredFileName;
                }
                else
                {
                    m_RunningProgram = Path.Combine(GlobalProperties.WorkingDirectory, userEnteredFileName);
                }
            }
            else
            {
                throw new UndefinedErrorException("SYM file " + symbolFileName + " cannot be loaded for debugging.");
            }

            GlobalProperties.PrintOutputWithoutAnnotation("done.");
            // Success returns both invalidation markers; the early failure paths above return an
            // empty array instead.
            fileCommandOutput = new string[2] { "frames-invalid",
                                           "breakpoints-invalid" };

            return fileString;
        }

        private bool LoadSymbolFile(string fileToBeLoaded)
        {
            #region Local Variables
            // Fills m_XmlHandlers either from a package file that lists several symbol files or
            // from a single symbol file. It returns false on any failed load or exception;
            // m_XmlHandler is left as the last handler created.
            XmlDocument symbolDoc         = new XmlDocument();
            XmlNodeList xmlNodeSet;
            FileInfo    symbolFileInfo    = new FileInfo(fileToBeLoaded);
            

            #endregion

            // A null XmlResolver keeps XmlDocument from resolving external resources such as DTDs
            // or entities while loading.
            symbolDoc.XmlResolver = null;

            try
            {
                symbolDoc.Load(fileToBeLoaded);
                xmlNodeSet = symbolDoc.GetElementsByTagName("mcxpackage");
                // Exactly one mcxpackage element marks a package. Every file element with a
                // symbolfile attribute gets a handler slot, in document order.
                if (xmlNodeSet.Count == 1)
                {
                    xmlNodeSet = symbolDoc.SelectNodes("/mcxpackage/files/file[@symbolfile]");

                    m_XmlHandlers = new XmlHandler[xmlNodeSet.Count];

                    for (int i = 0; i < xmlNodeSet.Count; i++)
                    {
                        XmlNode xmlNode = xmlNodeSet[i];
                        m_XmlHandler = new XmlHandler();
                        XmlNode idNode = xmlNode.Attributes.GetNamedItem("id");
                        // TaskID is parsed as hex from the last two characters of the id
                        // attribute, so an id ending in 2A gives 0x2A, which is 42.
                        m_XmlHandler.TaskID = int.Parse(idNode.Value.Substring(idNode.Value.Length - 2), System.Globalization.NumberStyles.HexNumber);
                        // Only entries passing this test have their symbol XML loaded. The others
                        // still get a handler carrying just a TaskID, so array positions match
                        // file element positions.
                        if (idNode.Value == "1F5002" ||
                                m_XmlHandler.TaskID == 7 ||
                                (m_XmlHandler.TaskID >= 0x20 && m_XmlHandler.TaskID <= 0x2f))
                        {
                            XmlNode valueNode = xmlNode.Attributes.GetNamedItem("symbolfile");

                            #region look for the corresponding XML file in the folder
                            // Symbol file names are resolved relative to the package file's own
                            // directory, and the first failed load aborts with false.
                            if (!m_XmlHandler.LoadXmlFile(symbolFileInfo.DirectoryName +
                                                "\\" + valueNode.Value))
                                return false;

                            #endregion

                        }
                        m_XmlHandlers[i] = m_XmlHandler;
                    }
                    return true;
                }
                else
                {
                    // A document that is not a package is treated as a single symbol file for task
                    // 2, loaded again by the handler from its path.
                    m_XmlHandler = new XmlHandler();

                    #region look for the corresponding XML file in the folder
                    if (!m_XmlHandler.LoadXmlFile(fileToBeLoaded))
                        return false;
                    #endregion
                    m_XmlHandler.TaskID = 2;
                    m_XmlHandlers = new XmlHandler[1];
                    m_XmlHandlers[0] = m_XmlHandler;

                    return true;
                }
            }
            catch (Exception)
            {
                // Any exception, whether from XML parsing, a missing attribute or the hex parse of
                // an id, becomes false, which the file command reports as an unloadable SYM file.
                return false;
                
            }
        }

        private string ExecuteListCommand(object[] listCommandParameters,
                                          out string[] listCommandOutput)
        {
            // Prints up to ten numbered source lines from the file of the function at the current
            // PC, read from WorkingDirectory.
            string listString = "list";
            /*Sanity Checks */
            /*is symbol file loaded */
            if (false == GlobalProperties.FileLoaded)
            {
                throw new ApplicationException("No symbol table is"
                                             + " loaded. Use the file"
                                             + " command.");
            }

            /*is the execution currently running */
            if (false == GlobalProperties.IsProgramRunning)
            {
               throw new ApplicationException("No program is currently"
                                            + " running. Use the run"
                                            + " command.");
            }

            int currLine;
            int startLine;
            int endLine;

            if (null == listCommandParameters)
            {
                currLine = GlobalProperties.LineCount;
                startLine = currLine;
                endLine = currLine + 10;
            }
            else if (listCommandParameters.Length > 1)
            {
                throw new TooManyParametersException("List can take at"
                                                   + " most one arguments.");
            }
            else
            {
                currLine = (int)listCommandParameters[0];
                startLine = currLine - 4;
                endLine = currLine + 5;
                if (startLine < 0)
                {
                    startLine = 0;
                    endLine = 10;
                }
            }

            StreamReader inFile;
            int pc = m_dllInterface.InvokeGetAppPC();
            GlobalProperties.FunctionInfo[] funcDetails;
            funcDetails = m_XmlHandler.GetFunctionDetails(pc);
            string fileName;

            try
            {
                // Because the first function entry is indexed inside the try, a PC outside any
                // function surfaces as the same cannot-open error as an unreadable file.
                fileName = funcDetails[0].FileName;
                inFile = new StreamReader(GlobalProperties.WorkingDirectory + "\\" + fileName);
            }
            catch
            {
                throw new ApplicationException("cannot open source file for reading.");
            }
            if (inFile == null)
            {
                throw new ApplicationException
                    ("cannot open source file for reading.");
            }
            listCommandOutput = new string[10];
            // The window is capped at ten lines to fit the fixed ten-slot array; a file that ends
            // early leaves the remaining slots null.
            if (endLine - startLine > 10)
            {
                endLine = startLine + 10;
            }

            int i = 0;
            int lineCounter = 0;
            while (true)
            {
                string line = inFile.ReadLine();
                if (line == null)
                {
                    break;
                }
                else
                {
                    i++;
                }

                // i is the one-based line number, so a line is kept when it falls after startLine
                // and up to endLine inclusive.
                if ((i > startLine) && (i <= endLine))
                {
                    listCommandOutput[lineCounter] = i.ToString() + "\t" + line;
                    lineCounter++;
                }
            }
            inFile.Close();
            // LineCount advances to endLine even when the file ended earlier. The lines are
            // printed here and the output is nulled, so the caller receives nothing further to
            // print.
            GlobalProperties.LineCount = endLine;
            GlobalProperties.PrintOutputWithoutAnnotation(listCommandOutput);
            listCommandOutput = null;

            return listString;
        }

        private string ExecuteHelpCommand(object[] helpCommandParameters,
                                          out string[] helpCommandOutput)
        {

            string helpString = "help";

            // Without arguments the full command list is printed directly and null is returned.
            // With arguments, a single line naming the requested command is returned instead.
            if (null == helpCommandParameters)
            {
                helpCommandOutput = new string[24] {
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
                GlobalProperties.PrintOutputWithoutAnnotation(helpCommandOutput);
                helpCommandOutput = null;
            }
            else
            {
                StringBuilder sb = new StringBuilder();

                foreach (object str in helpCommandParameters)
                {
                    sb.Append(str as string);
                    sb.Append(" ");
                }

                helpCommandOutput = new string[1];
                helpCommandOutput[0] = "Help for command " + sb.ToString() + " is to be shown as help";
            }
            return helpString;
        }

        private string ExecuteWatchCommand(object[] watchCommandParameters,
                                           out string[] watchCommandOutput)
        {
            // Requires a loaded file and exactly one argument, then returns a single line naming
            // the variable.
            string watchString = "watch";

            /*is symbol file loaded */
            if (false == GlobalProperties.FileLoaded)
            {
                throw new ApplicationException("No symbol table is"
                                             + " loaded. Use the file"
                                             + " command.");
            }

            if (null == watchCommandParameters)
            {
                throw new InsufficientArgumentsException("watch command"
                                                      +" requires an"
                                                      + " argument.");
            }

            if (watchCommandParameters.Length > 1)
            {
                throw new TooManyParametersException("watch command"
                                                    +" requires only one"
                                                    +" argument.");
            }

            string varName = watchCommandParameters[0] as string;
            watchCommandOutput = new string[1];
            watchCommandOutput[0] = "watch is to be set on " + varName;

            return watchString;
        }

        private string ExecuteWhatisCommand(object[] displayCommandParameters,
                                       out string[] displayCommandOutput)
        {

            // Shows the type of an expression at the current PC by requesting DisplayType mode.
            // The parameters are read as a string[] and all joined with spaces, so the tokens my
            // and var become "my var".
            string displayString = "whatis";

            /*is symbol file loaded */
            if (false == GlobalProperties.FileLoaded)
            {
                throw new ApplicationException("No symbol table is"
                                             + " loaded. Use the file"
                                             + " command.");
            }

            if (null == displayCommandParameters)
            {
                throw new InsufficientArgumentsException("command requires" +
                                                         " an argument.");
            }


            string varName = displayCommandParameters[0] as string;
            displayCommandOutput = new string[1];

            string[] argArray = displayCommandParameters as string[];
            varName = string.Join(" ", argArray, 0, argArray.Length);

            displayCommandOutput[0] = "type = " + GetVarValueTextOrThis(varName,
                                      m_dllInterface.InvokeGetAppPC(),
                                      PrintValueDisplayMode.DisplayType);

            return displayString;
        }

        private string ExecuteOutputCommand(object[] displayCommandParameters,
                                      out string[] displayCommandOutput)
        {

            // Prints a value in a chosen format. Parameters arrive either as user tokens in a
            // string[], with an optional /x, /d or /t first, or as an object[] whose first element
            // is a display mode and whose rest is a name and an optional index.
            string outputString = "output";

            /*is symbol file loaded */
            if (false == GlobalProperties.FileLoaded)
            {
                throw new ApplicationException("No symbol table is"
                                             + " loaded. Use the file"
                                             + " command.");
            }

            if (null == displayCommandParameters)
            {
                throw new InsufficientArgumentsException("display command"
                                                      +" requires an"
                                                      +" argument.");
            }


            string varName = displayCommandParameters[0] as string;
            displayCommandOutput = new string[1];
            // For the object form, the name and index are rebuilt into one expression, so {
            // Hexadecimal, "arr", 3 } becomes arr[3]; without an index the name is used as is.
            string[] argArray = displayCommandParameters as string[] ?? new string[] { displayCommandParameters.Length > 2 ?
                displayCommandParameters[1] + "[" + displayCommandParameters[2] + "]" : (string)displayCommandParameters[1] };  // print: { mode, name[, index] }
            // A display mode given as the first object is kept unless a format flag below replaces
            // it; string tokens default to SignedDecimal.
            PrintValueDisplayMode amode = displayCommandParameters[0] is PrintValueDisplayMode ? (PrintValueDisplayMode)displayCommandParameters[0] : PrintValueDisplayMode.SignedDecimal;

            // A leading flag picks the mode and is dropped from the joined name, so "/x count"
            // shows count in hexadecimal. Without a flag, all tokens form the name.
            if (argArray[0] == "/x")
            {
                varName = string.Join(" ", argArray, 1, argArray.Length - 1);
                amode = PrintValueDisplayMode.Hexadecimal;
            }
            else if (argArray[0] == "/d")
            {
                varName = string.Join(" ", argArray, 1, argArray.Length - 1);
                amode = PrintValueDisplayMode.SignedDecimal;
            }           
            else if (argArray[0] == "/t")
            {
                varName = string.Join(" ", argArray, 1, argArray.Length - 1);
                amode = PrintValueDisplayMode.Binary;
            }
            else
                varName = string.Join(" ", argArray, 0, argArray.Length);

            // The value is evaluated at the application's current PC, not at a selected frame.
            displayCommandOutput[0] = GetVarValueTextOrThis(varName,
                                      m_dllInterface.InvokeGetAppPC(),amode);

            return outputString;
        }

 
    }
    #endregion
}
