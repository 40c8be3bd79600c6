/*
 * Declares enumerations nested in the partial NVMDebugger class. They classify breakpoint
 * specifications and breakpoint operations, print display modes, display unit sizes, and the
 * variants of the info and set commands.
 */
using System;
using System.Windows.Forms;
namespace NVMDebugger
{
	/// <summary>
	/// Summary description for NVMDebugger.
	/// </summary>
	internal partial class NVMDebugger
	{
		#region private enumerators

        /// <summary>
        /// Breakpoint command types
        /// </summary>
        enum BreakpointCommandType 
        { 
            /// <summary>
            /// No values are assigned explicitly, so each member's underlying number is its
            /// position counted from 0, and reordering members changes those numbers.
            /// </summary>
            RelativeForwardLineNo, 
            RelativeBackwardLineNo,
            AbsoluteLineNo, 
            FileNameWithAbsoluteLineNo, 
            FunctionName, 
            Address 
        };

        /// <summary>
        /// Print value display mode
        /// </summary>
        public enum PrintValueDisplayMode 
        { 
            SignedDecimal, 
            UnsignedDecimal,
            Hexadecimal, 
            Binary, 
            /// <summary>
            /// InvalidDisplayMode sits between the display radixes and SetValue and DisplayType, so
            /// those two take the numbers after it.
            /// </summary>
            InvalidDisplayMode ,
            SetValue,
            DisplayType
        };

        /// <summary>
        /// Display unit sizes
        /// </summary>
        enum DisplayUnitSize
        {
            Byte,
            TwoBytes,
            FourBytes,
            EightBytes,
            /// <summary>
            /// InvalidUnitSize follows the four sizes, so it is 4 while Byte through EightBytes are
            /// 0 to 3.
            /// </summary>
            InvalidUnitSize
        }

        public enum BreakpointOperation
        {   DeleteBreakpoint, 
            ClearBreakpoint,
            EnableBreakpoint,
            DisableBreakpoint,
            UpdateBreakpoint
        }


        /// <summary>
        /// "Info command" types
        /// </summary>
        enum InfoCommandType
        {
            /// <summary>
            /// BreakPoints and Breaks are separate members with distinct values.
            /// </summary>
            BreakPoints,
            Breaks,
            WatchPoints,
            Registers,
            Threads,
            Signals
        }

        /// <summary>
        /// "Set command" type
        /// </summary>
        enum SetCommandType 
        {
            LoggingMode,
            Args,
            ConfirmMode,
            NewConsoleMode,
            DisassemblyFlavor,
            AnnotatationLevel,
            LoggingWithFileName,
            SetVariableValue,
            SetValueForArrayElement,
            None
        }
		#endregion Local Enumeration
	}
}
