/*
 * Declares the nested types the debugger works with: a web server subclass holding a log buffer
 * and a file writer, enums for display modes, breakpoint commands and operations, unit sizes and
 * set/info commands, and a record for one variable object. The record stores its stack frame
 * counted from the bottom of the stack, but it is built and queried with frames counted from the
 * top. Callers must therefore pass the current stack height to both conversions. Its string
 * builders emit name="value" style pairs, and child lists are drawn from a value tree.
 */
using System;
using System.IO;
using System.Web;
using Configs;
using NorsaTec;

namespace GarneTra
{
    partial class NVMDebugger
    {
        private partial class TMyWebServer : WebServer.TWebServer
        {
            /// <summary>
            /// Text waiting for the streaming log request; the mcxweblog handler locks on it, sends
            /// it and empties it.
            /// </summary>
            private string Log = "";
            public TMyWebServer()
            {
            }
            /// <summary>
            /// Creates the target's parent directory first, so a write into a folder that does not
            /// exist yet, such as a new per-node upload folder, succeeds instead of throwing.
            /// </summary>
            private void WriteFile(string cFile, byte[] xContent)
            {
                FileInfo oInfo = new FileInfo(cFile);
                Directory.CreateDirectory(oInfo.DirectoryName);
                File.WriteAllBytes(cFile, xContent);
            }

        }

        public enum PrintValueDisplayMode
        {
            SignedDecimal = 0,
            UnsignedDecimal,
            Hexadecimal,
            Binary,
            InvalidDisplayMode,
            SetValue,
            DisplayType
        };

        private enum BreakpointCommandType
        {
            RelativeForwardLineNo = 0,
            RelativeBackwardLineNo,
            AbsoluteLineNo,
            FileNameWithAbsoluteLineNo,
            FunctionName,
            Address
        };
        private enum DisplayUnitSize
        {
            Byte = 0,
            TwoBytes,
            FourBytes,
            EightBytes,
            InvalidUnitSize
        }
        public enum BreakpointOperation
        {
            DeleteBreakpoint = 0,
            ClearBreakpoint,
            EnableBreakpoint,
            DisableBreakpoint,
            UpdateBreakpoint
        };
        private enum SetCommandType
        {
            LoggingMode = 0,
            Args,
            ConfirmMode,
            NewConsoleMode,
            DisassemblyFlavor,
            AnnotatationLevel,
            LoggingWithFileName,
            SetVariableValue,
            SetValueForArrayElement,
            None
        };
        private enum InfoCommandType
        {
            BreakPoints = 0,
            Breaks,
            WatchPoints,
            Registers,
            Threads
        };

        /// <summary>
        /// Record for one variable object; frameNumber is counted from the stack bottom so the same
        /// frame can be found again after the stack grows or shrinks.
        /// </summary>
        private class VariableObjectElm
        {
            public string type = "Unknown";
            public bool valid;
            public string varObjectName;
            public string varName;
            public string fixedValue = "";
            public int numChilds;
            private int frameNumber;
            public VariableValueTree.VariableValueNode varValue;


            /// <summary>
            /// Builds a valid object; frameTop counts down from the top frame, so frameTop 0 with
            /// stackHeight 5 stores frameNumber 4.
            /// </summary>
            public VariableObjectElm(string objectName, string name, int frameTop, int stackHeight)
            {
                varObjectName = objectName;
                varName = name;
                setFrameNumRelativeToTop(frameTop, stackHeight);
                valid = true;
            }
            /// <summary>
            /// Builds an object marked invalid that carries a fixed text value to show instead of a
            /// live one.
            /// </summary>
            public VariableObjectElm(string objectName, string name, int frameTop, int stackHeight, string fixedValue)
            {
                varObjectName = objectName;
                varName = name;
                setFrameNumRelativeToTop(frameTop, stackHeight);
                this.fixedValue = fixedValue;
                valid = false;
            }
            /// <summary>
            /// Converts back to a top-relative index using the current height: frameNumber 4 gives
            /// 0 at height 5 and 2 at height 7.
            /// </summary>
            public int getFrameNumTop(int stackHeight)
            {
                return stackHeight - frameNumber - 1;
            }

            private void setFrameNumRelativeToTop(int frameRelativeToTop, int stackHeight)
            {
                frameNumber = stackHeight - frameRelativeToTop - 1;
            }
            private void setFrameNumRelativeToButtom(int frameRelativeToButtom)
            {
                frameNumber = frameRelativeToButtom;
            }


            public override string ToString()
            {
                return "name=\"" + varObjectName + "\",numchild=\"" + numChilds + "\",type=\"" + type + "\"";
            }

            /// <summary>
            /// When the argument is the object's own name, the original variable name is reported;
            /// for a child path only the tail returned by getEndOfVarName is used.
            /// </summary>
            public string getInfoExpressionString(string argument)
            {
                string result = "lang=\"C\",exp=\"";
                if (argument.Equals(varObjectName))
                {
                    result += varName;
                }
                else
                {
                    result += NVMDebugger.getEndOfVarName(argument);
                }
                result += "\"";
                return result;
            }
            /// <summary>
            /// For a non-struct value the result is the root's child count with an empty children
            /// list. For a struct, the count and entries come from the subtree that argument
            /// selects, and each child is rendered by getOneVarListChildrenString with commas
            /// between them.
            /// </summary>
            public string getVarListChildrenString(string argument)
            {
                string result = "numchild=\"" + varValue.structValue.Length + "\",children=[";
                if (varValue.type == VariableValueTree.VarType.Struct)
                {
                    VariableValueTree.VariableValueNode vvn = VariableValueTree.getSubTree(varValue, varObjectName, argument);
                    // Replaces the header built above so the count describes the selected subtree
                    // rather than the root.
                    result = "numchild=\"" + vvn.structValue.Length + "\",children=[";
                    if (vvn.structValue.Length > 0)
                    {
                        bool first = true;
                        foreach (VariableValueTree.VariableValueNode var in vvn.structValue)
                        {
                            if (!first) result += ",";
                            first = false;
                            result += "child={";
                            result += var.getOneVarListChildrenString(argument);
                            result += "}";
                        }
                    }
                }
                result += "]";
                return result;
            }
        }

    }
}
