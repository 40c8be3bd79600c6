/*
 * Holds the debugger's process-wide settings and console/log output helpers as static state, plus
 * plain value structs that describe functions, source-line code blocks, variables, arrays and
 * classes. Each print method first passes its text to WriteToSoftwareLogFile, which appends a
 * timestamped line to a log file only while LoggingMode is true, and then writes to stdout or
 * stderr. AnnotationLevel sets how output is framed: at levels 2 and 3, lines get the
 * AnnotationString prefix, and errors and the prompt are surrounded by marker lines. All members
 * are static, so every caller in the process shares one copy of these settings.
 */
using System;
using System.IO;
using System.Threading;

namespace GarneTra
{
    public static class GlobalProperties
    {
        public static string FileName;

        static string m_WorkingDirectory;
        public static string WorkingDirectory
        {
            get
            {
                return m_WorkingDirectory;
            }
            set
            {
                m_WorkingDirectory = value;
            }
        }
        static bool m_LoggingMode;
        /// <summary>
        /// When false, WriteToSoftwareLogFile returns at once, so no print method writes a log
        /// line.
        /// </summary>
        public static bool LoggingMode
        {
            get
            {
                return m_LoggingMode;
            }
            set
            {
                m_LoggingMode = value;
            }
        }
        static bool m_FileLoaded;
        public static bool FileLoaded
        {
            get
            {
                return m_FileLoaded;
            }
            set
            {
                m_FileLoaded = value;
            }
        }
        /// <summary>
        /// Appends one line to nvmdebugger.log, resolved against the process's current directory.
        /// The line is prefixed with the local time as an eight-digit date and a six-digit time,
        /// each followed by a space.
        /// </summary>
        public static void WriteToSoftwareLogFile(string message)
        {
            if (!LoggingMode) return;
            DateTime now = DateTime.Now;
            message = now.ToString("yyyyMMdd HHmmss ") + message;

            int i;
            // Makes up to five attempts and sleeps 100 ms after each failure, for example while
            // the file is held elsewhere, so a write that fails every time blocks for about half a
            // second. A successful write breaks out with i below 5.
            for (i = 0; i < 5; i++)
            {
                try
                {
                    // Append mode keeps earlier lines. The using block disposes the writer even if
                    // WriteLine throws, so the next attempt can reopen the file.
                    using (StreamWriter sw = new StreamWriter("nvmdebugger.log", true))
                    {
                        sw.WriteLine(message);
                        sw.Close();
                    }
                }
                catch (Exception)
                {
                    Thread.Sleep(100);
                    continue;
                }
                break;
            }

            // i only reaches 5 when every attempt threw. The message then goes once to
            // nvmdebugger2.log, and if that also throws it is dropped without the caller seeing
            // any error.
            if (i >= 5)
            {
                try
                {
                    StreamWriter sw = new StreamWriter("nvmdebugger2.log", true);
                    sw.WriteLine(message);
                    sw.Close();
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        public static bool IsProgramRunning
        {
            get
            {
                return m_IsProgramRunning;
            }
            set
            {
                m_IsProgramRunning = value;
            }
        }

        /// <summary>
        /// The setter ignores zero and negative values, so LineCount keeps its last positive value,
        /// or 0 if it was never set.
        /// </summary>
        public static int LineCount
        {
            get
            {
                return m_LineCount;
            }
            set
            {
                if (value > 0)
                {
                    m_LineCount = value;
                }
            }
        }

        /// <summary>
        /// Negative levels are ignored. Only levels 2 and 3 turn on annotated output in this class;
        /// any other value, including the default 0, prints plain text.
        /// </summary>
        public static int AnnotationLevel
        {
            get
            {
                return m_AnnotationLevel;
            }
            set
            {
                if (value >= 0)
                {
                    m_AnnotationLevel = value;
                }
            }

        }

        /// <summary>
        /// Logs and prints the text unchanged at every annotation level, for output that must not
        /// carry the AnnotationString prefix.
        /// </summary>
        public static void PrintOutputWithoutAnnotation(string output)
        {
            WriteToSoftwareLogFile(output);
            Console.WriteLine(output);
            Console.Out.Flush();
            Console.Out.Flush();
            Console.Out.Flush();
        }

        /// <summary>
        /// A null array prints nothing but still flushes stdout.
        /// </summary>
        public static void PrintOutputWithoutAnnotation(string[] output)
        {
            if (output != null)
            {
                foreach (string outline in output)
                {
                    WriteToSoftwareLogFile(outline);
                    Console.WriteLine(outline);
                }
            }
            Console.Out.Flush();
        }
        /// <summary>
        /// Errors go to stderr. The text first passes through
        /// NVMDebugger.nvmDebugger.TranslateMIErrorCommandOutput, so both the log and the console
        /// get the translated form. At levels 2 and 3 the message is framed by an "error-begin"
        /// marker line before it and an "error" marker line after it, each prefixed with
        /// AnnotationString.
        /// </summary>
        public static void PrintError(string output)
        {
            if (AnnotationLevel == 2 || AnnotationLevel == 3)
                Console.Error.WriteLine(GlobalProperties.AnnotationString + "error-begin");
            output = NVMDebugger.nvmDebugger.TranslateMIErrorCommandOutput(output);
            WriteToSoftwareLogFile(output);
            Console.Error.WriteLine(output);
            if (AnnotationLevel == 2 || AnnotationLevel == 3)
                Console.Error.WriteLine(GlobalProperties.AnnotationString + "error");
            Console.Error.Flush();
        }


        public static void PrintOutput(string output)
        {
            // The text is logged before the prefix is added, so the log file holds the bare text
            // while the console gets AnnotationString plus the text at levels 2 and 3.
            WriteToSoftwareLogFile(output);
            if (AnnotationLevel == 2 || AnnotationLevel == 3)
            {
                output = GlobalProperties.AnnotationString + output;
            }
            Console.WriteLine(output);
            Console.Out.Flush();
        }

        /// <summary>
        /// At annotated levels each line gets the AnnotationString prefix; otherwise every "°" is
        /// replaced by "░" before printing. The log always gets the unmodified line. A null array
        /// prints and flushes nothing.
        /// </summary>
        public static void PrintOutput(string[] commandOutput)
        {
            if (commandOutput != null)
            {
                foreach (string outline in commandOutput)
                {
                    WriteToSoftwareLogFile(outline);
                    if (AnnotationLevel == 2 || AnnotationLevel == 3)
                    {
                        Console.WriteLine(AnnotationString + outline);
                    }
                    else
                    {
                        Console.WriteLine(outline.Replace("°", "░"));
                    }
                }
                Console.Out.Flush();
            }
        }

        public static void SetLogFile(string fileName)
        {
        }

        /// <summary>
        /// Writes DebuggerPrompt without a trailing newline, so typed input follows it on the same
        /// line. At levels 2 and 3 a "pre-prompt" marker line comes before it, and a newline plus a
        /// "prompt" marker line come after it, each marker prefixed with AnnotationString.
        /// </summary>
        public static void ShowDebuggerPrompt()
        {
            if (AnnotationLevel == 2 || AnnotationLevel == 3)
            {
                Console.WriteLine(GlobalProperties.AnnotationString + "pre-prompt");
            }
            Console.Write(GlobalProperties.DebuggerPrompt);
            if (AnnotationLevel == 2 || AnnotationLevel == 3)
            {
                Console.WriteLine();
                Console.WriteLine(GlobalProperties.AnnotationString + "prompt");
            }
            Console.Out.Flush();
        }

        public static bool NoUserInterface = false;
        public static bool UseLikeOperator = false;
        public static int CALTATRARemoteDebugging = 0;

        #region Special types.  Define these instead of using built-in types

        public struct FunctionInfo
        {
            private int m_CodeAddress;
            private int m_CodeSize;
            private int m_ByteSize;
            private int m_address;
            private string m_ClassName;
            private string m_RetType;
            private string m_FileName;
            private string m_name;

            public string FileName
            {
                get
                {
                    return m_FileName;
                }
                set
                {
                    m_FileName = value;
                }
            }
            public string RetType
            {
                get
                {
                    return m_RetType;
                }
                set
                {
                    m_RetType = value;
                }
            }
            public string ClassName
            {
                get
                {
                    return m_ClassName;
                }
                set
                {
                    m_ClassName = value;
                }
            }
            public int address
            {
                get
                {
                    return m_address;
                }
                set
                {
                    m_address = value;
                }
            }
            public int ByteSize
            {
                get
                {
                    return m_ByteSize;
                }
                set
                {
                    m_ByteSize = value;
                }
            }
            public int CodeAddress
            {
                get
                {
                    return m_CodeAddress;
                }
                set
                {
                    m_CodeAddress = value;
                }
            }
            public int CodeSize
            {
                get
                {
                    return m_CodeSize;
                }
                set
                {
                    m_CodeSize = value;
                }
            }
            public string Name
            {
                get
                {
                    return m_name;
                }
                set
                {
                    m_name = value;
                }
            }
            /// <summary>
            /// Defers to ValueType.Equals, which compares the struct field by field, so two values
            /// are equal only when all eight backing fields match.
            /// </summary>
            public override bool Equals(object obj)
            {
                return base.Equals(obj);
            }
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }

        public struct SourceLineInstructionInfo
        {
            private int m_CodeAddress;
            public int SrcRow;

            public int CodeAddress
            {
                get
                {
                    return m_CodeAddress;
                }
                set
                {
                    m_CodeAddress = value;
                }
            }

            private int m_CodeSize;

            public int CodeSize
            {
                get
                {
                    return m_CodeSize;
                }
                set
                {
                    m_CodeSize = value;
                }
            }

            private string m_SrcFileName;

            public string SrcFileName
            {
                get
                {
                    return m_SrcFileName;
                }
                set
                {
                    m_SrcFileName = value;
                }
            }
            private string m_MethodName;

            public string MethodName
            {
                get
                {
                    return m_MethodName;
                }
                set
                {
                    m_MethodName = value;
                }
            }

            /// <summary>
            /// SrcRow is not a parameter and starts at 0; callers assign the row afterwards through
            /// the public field.
            /// </summary>
            public SourceLineInstructionInfo(int codeAddress, int codeSize, string srcFileName, string methodName)
            {
                m_CodeAddress = codeAddress;
                m_CodeSize = codeSize;
                m_SrcFileName = srcFileName;
                m_MethodName = methodName;
                SrcRow = 0;
            }

            /// <summary>
            /// Rejects other types, then falls back to the field-by-field ValueType comparison,
            /// which includes SrcRow.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is SourceLineInstructionInfo))
                {
                    return false;
                }

                return base.Equals(obj);
            }

            /// <summary>
            /// Compares only CodeAddress, CodeSize, SrcFileName and MethodName. Two values that
            /// differ only in SrcRow are therefore equal through this overload but not through
            /// Equals(object). The string == operator compares contents and treats two nulls as
            /// equal.
            /// </summary>
            public bool Equals(SourceLineInstructionInfo other)
            {
                if (other.CodeAddress == this.CodeAddress && other.CodeSize == this.CodeSize &&
                     other.SrcFileName == this.SrcFileName && other.MethodName == this.MethodName)
                {
                    return true;
                }
                return false;
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }

        public struct ArrayVariableInfo
        {
            private string m_Name;
            public string Name
            {
                get
                {
                    return m_Name;
                }
                set
                {
                    m_Name = value;
                }
            }
            private int m_NoOfDimensions;
            public int NoOfDimensions
            {
                get
                {
                    return m_NoOfDimensions;
                }
                set
                {
                    m_NoOfDimensions = value;
                }
            }
            private int[] m_DimensionsSizeArray;
            public int[] DimensionSizeArray
            {
                get
                {
                    return m_DimensionsSizeArray;
                }
                set
                {
                    m_DimensionsSizeArray = value;
                }
            }
            private string m_TypeName;
            public string TypeName
            {
                get
                {
                    return m_TypeName;
                }
                set
                {
                    m_TypeName = value;
                }
            }
            public override bool Equals(object obj)
            {
                if (!(obj is ArrayVariableInfo))
                {
                    return false;
                }

                return base.Equals(obj);
            }

            /// <summary>
            /// Equal when Name, NoOfDimensions and TypeName all match. DimensionSizeArray is not
            /// compared, so arrays with the same name, rank and type but different extents count as
            /// equal. The static string.Equals accepts null on either side.
            /// </summary>
            public bool Equals(ArrayVariableInfo other)
            {
                bool blnReturnValue = false;

                if (string.Equals(this.Name, other.Name))
                {
                    if (this.NoOfDimensions.Equals(other.NoOfDimensions) && string.Equals(this.TypeName, other.TypeName))
                    {
                        blnReturnValue = true;
                    }
                }
                return blnReturnValue;
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }

        public struct VariableInfo
        {
            private string m_name;
            private string m_typename;
            private int m_address;
            private int m_byteSize;
            private string m_classOrFunctionName;
            private int m_codeAddress;
            private int m_type;
            private int m_codeSize;
            private bool m_IsReference;
            private int m_RefByteSize;
            private int m_ArrayIndex;
            public AllaNex.MemoryType MemType;
            public int bitoffset;

            public string Name
            {
                get { return m_name; }
                set { m_name = value; }
            }

            public string TypeName
            {
                get { return m_typename; }
                set { m_typename = value; }
            }

            public int Address
            {
                get { return m_address; }
                set { m_address = value; }
            }

            public int ByteSize
            {
                get { return m_byteSize; }
                set { m_byteSize = value; }
            }

            public string ClassName
            {
                get { return m_classOrFunctionName; }
                set { m_classOrFunctionName = value; }
            }

            public int CodeAddress
            {
                get { return m_codeAddress; }
                set { m_codeAddress = value; }
            }

            public int Type
            {
                get { return m_type; }
                set { m_type = value; }
            }

            public int CodeSize
            {
                get { return m_codeSize; }
                set { m_codeSize = value; }
            }
            public bool IsReference
            {
                get { return m_IsReference; }
                set { m_IsReference = value; }
            }
            public int RefByteSize
            {
                get { return m_RefByteSize; }
                set { m_RefByteSize = value; }
            }
            public int ArrayIndex
            {
                get { return m_ArrayIndex; }
                set { m_ArrayIndex = value; }
            }
            /// <summary>
            /// Rejects other types, then compares all fields, including the public MemType and
            /// bitoffset, through ValueType.Equals.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is VariableInfo))
                {
                    return false;
                }

                return base.Equals(obj);
            }

            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            /// <summary>
            /// Builds a new value and copies all thirteen fields, through their properties or as
            /// public fields. String members are assigned rather than duplicated, so the clone
            /// refers to the same string instances as the source.
            /// </summary>
            internal VariableInfo Clone()
            {
                VariableInfo v = new VariableInfo();
                v.Address = this.Address;
                v.bitoffset = this.bitoffset;
                v.ArrayIndex = this.ArrayIndex;
                v.ByteSize = this.ByteSize;
                v.ClassName = this.ClassName;
                v.CodeAddress = this.CodeAddress;
                v.CodeSize = this.CodeSize;
                v.IsReference = this.IsReference;
                v.MemType = this.MemType;
                v.Name = this.Name;
                v.RefByteSize = this.RefByteSize;
                v.Type = this.Type;
                v.TypeName = this.TypeName;
                return v;
            }
        }

        public struct ClassInfo
        {
            private string m_name;
            private string m_srcFile;
            private int m_address;
            private int m_byteSize;
            private int m_codeAddress;
            private int m_codeSize;

            public string Name
            {
                get { return m_name; }
                set { m_name = value; }
            }

            public string SrcFile
            {
                get { return m_srcFile; }
                set { m_srcFile = value; }
            }
            public int Address
            {
                get { return m_address; }
                set { m_address = value; }
            }

            public int ByteSize
            {
                get { return m_byteSize; }
                set { m_byteSize = value; }
            }

            public int CodeAddress
            {
                get { return m_codeAddress; }
                set { m_codeAddress = value; }
            }

            public int CodeSize
            {
                get { return m_codeSize; }
                set { m_codeSize = value; }
            }
            /// <summary>
            /// Rejects other types, then compares all six backing fields through ValueType.Equals.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (!(obj is ClassInfo))
                {
                    return false;
                }

                return base.Equals(obj);
            }


            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }
        /// <summary>
        /// Type names that IsBasicDataType accepts; "Array" is listed alongside the integer type
        /// names.
        /// </summary>
        private static string[] m_BasicDataTypes = 
			{
				"signed_char",
				"unsigned_char",
				"signed_short",
				"unsigned_short",
				"signed_long",
                "Array"
			};

        /// <summary>
        /// Does a linear, case-sensitive match against the list; a null or unlisted name returns
        /// false. For example, "unsigned_char" gives true and "Unsigned_char" gives false.
        /// </summary>
        public static bool IsBasicDataType(string typeName)
        {
            foreach (string s in m_BasicDataTypes)
            {
                if (s.Equals(typeName))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Backing fields for IsProgramRunning, LineCount, AnnotationLevel and AnnotationString; as
        /// static fields they start at false, 0 and null until set.
        /// </summary>
        static bool m_IsProgramRunning;
        static int m_LineCount;
        static int m_AnnotationLevel;
        static string m_AnnotationString;
        /// <summary>
        /// ShowDebuggerPrompt writes this exactly as stored; a null value prints nothing.
        /// </summary>
        public static string DebuggerPrompt;
        public static string AnnotationString
        {
            get
            {
                return m_AnnotationString;
            }
            set
            {
                m_AnnotationString = value;
            }
        }
        public static bool GDB_MI_Mode = false;
        public static bool StartedBySim;
        public static int SessionID = 0;
        public static string CurrSrcFile;
        public static int RunToAddr;
        public static int RunToSize;

        #endregion
    }
}
