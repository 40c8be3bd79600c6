using System;
using System.IO;

namespace NVMDebugger
{
	/// <summary>
	/// This class provides a set of global static properties and methods that are shared by different components of 
	/// this application
	/// </summary>
	public static class GlobalProperties
	{
        /// <summary>
        /// start size of the list of displayed expressions (it grows with each display command)
        /// </summary>
        public const int MAX_WATCH_LIST_NUMBER = 0;
        public static bool NoDebugger = false;
        public static bool QuitRunning = false;
        public static bool QuitApp = false;
		
		/// <summary>
		/// indicates whether this application is in passive mode or not for normal client applications
		/// </summary>
        public static bool PassiveModeApp = false;
		/// <summary>
		/// indicates whether this application is in passive mode or not for instruction set simulator application
		/// </summary>
        public static bool PassiveModeIN = false;
		/// <summary>
		/// pkinit.txt directory, which includes path
		/// </summary>
        public static string PKDirectory;

        
        private static string m_WorkingDirectory;

        /// <summary>
        /// gets or sets the source code's working directory
        /// </summary>
        public static string WorkingDirectory
        {
            get { return m_WorkingDirectory; }
            set { m_WorkingDirectory = value; }
        }

        #region logging
        private static bool m_LoggingMode;

        public static bool LoggingMode
        {
            get { return m_LoggingMode; }
            set { m_LoggingMode = value; }
        }	

        public static void WriteToSoftwareLogFile(string message)
        {
            if (!LoggingMode) return;

            message = DateTime.Now.ToString("yyyyMMdd HHmmss ") + message;
            int retryCount = 5;
            while (retryCount > 0)
            {
                try
                {
                    using (StreamWriter sw = new StreamWriter("nvmdebugger.log", true)) {
                        sw.WriteLine(message);
                        sw.Close();
                    }
                    break;
                }
                catch (Exception) { retryCount--; System.Threading.Thread.Sleep(100); }
            }
            if (retryCount <= 0)
            {
                try
                {
                    using (StreamWriter sw = new StreamWriter("nvmdebugger2.log", true))
                    {
                        sw.WriteLine(message);
                        sw.Close();
                    }
                }
                catch (Exception) { ; }
            }
        }
        #endregion

        #region common variables




        private static bool m_FileLoaded;
        /// <summary>
        /// gets or sets flag to tell whether the source code is loaded
        /// </summary>
        public static bool FileLoaded
        {
            get { return m_FileLoaded; }
            set { m_FileLoaded = value; }
        }

        private static bool m_IsProgramRunning;
        /// <summary>
        /// gets or sets flag to tell whether the nvm program is running
        /// </summary>
        public static bool IsProgramRunning
        {
            get { return m_IsProgramRunning; }
            set { m_IsProgramRunning = value; }
        }

        private static int m_LineCount;
        /// <summary>
        /// gets lineCount
        /// </summary>
        public static int LineCount
        {
            get { return m_LineCount; }
            set {
                    if (value > 0)
                   {
                       m_LineCount = value;
                   }
                 }
        }
        
        /// <summary>
        /// We'll use the FileName for GDB-MI Mode
        /// </summary>
        public static string FileName;

        private static string[] m_BasicDataTypes = new string[] {
            "signed_char", "unsigned_char", "signed_short", "unsigned_short", "signed_long", "Array"};

        /// <summary>
        /// Determines whether a type is a built-in data type
        /// </summary>
        /// <param name="typeName">Name of the type</param>
        /// <returns>true if the type is built-in</returns>
        public static bool IsBasicDataType(string typeName)
        {
            foreach (string i in m_BasicDataTypes)
            {
                if (i.Equals(typeName))
                {
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region output defintions

        /// <summary>
        /// a structure to store function info
        /// </summary>
        public struct FunctionInfo
        {
            /// <summary>
            /// The file name which defines this function
            /// </summary>
            /// <remarks>NULL if the file name is unknown</remarks>
            private string m_FileName;

            public string FileName
            {
                get { return m_FileName; }
                set { m_FileName = value; }
            }

            private string m_RetType;
            public string RetType
            {
                get { return m_RetType; }
                set { m_RetType = value; }
            }
            private string m_ClassName;
            public string ClassName
            {
                get { return m_ClassName; }
                set { m_ClassName = value; }
            }
            private int m_address;
            public int address
            {
                get { return m_address; }
                set { m_address = value; }
            }
            private int m_ByteSize;
            public int ByteSize
            {
                get { return m_ByteSize; }
                set { m_ByteSize = value; }
            }
            private int m_CodeAddress;
            public int CodeAddress
            {
                get { return m_CodeAddress; }
                set { m_CodeAddress = value; }
            }
            private int m_CodeSize;
            public int CodeSize
            {
                get { return m_CodeSize; }
                set { m_CodeSize = value; }
            }
            private string m_name;
            public string Name
            {
                get { return m_name; }
                set { m_name = value; }
            }
            public override bool Equals(object obj)
            {
                return base.Equals(obj);
            }
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
 
        }
        /// <summary>
        /// a structure to store output list
        /// </summary>
        public struct SourceLineInstructionInfo
        {
            private int m_CodeAddress;
            public int CodeAddress
            {
                get { return m_CodeAddress; }
                set { m_CodeAddress = value; }
            }
            private int m_CodeSize;
            public int CodeSize
            {
                get { return m_CodeSize; }
                set { m_CodeSize = value; }
            }
            private string m_SrcFileName;
            public string SrcFileName
            {
                get { return m_SrcFileName; }
                set { m_SrcFileName = value; }
            }
            private string m_MethodName;
            public string MethodName
            {
                get { return m_MethodName; }
                set { m_MethodName = value; }
            }
            public int SrcRow;

            public SourceLineInstructionInfo(int codeAddress, int codeSize, string srcFileName, string methodName)
            {
                m_CodeAddress = codeAddress;
                m_CodeSize = codeSize;
                m_SrcFileName = srcFileName;
                m_MethodName = methodName;
                SrcRow = 0;
            }

            public override bool Equals(object obj)
            {
                if (!(obj is SourceLineInstructionInfo)) return false;
                else return base.Equals(obj);
            }

            public bool Equals(SourceLineInstructionInfo other)
            {
                if (other.CodeAddress == CodeAddress &&
                    other.CodeSize == CodeSize &&
                    other.SrcFileName == SrcFileName &&
                    other.MethodName == MethodName) return true;
                else return false;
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
                get { return m_Name; }
                set { m_Name = value; }
            }
            
            private int m_NoOfDimensions;
            public int NoOfDimensions
            {
                get { return m_NoOfDimensions; }
                set { m_NoOfDimensions = value; }
            }
            private int[] m_DimensionsSizeArray;
            public int[] DimensionSizeArray
            {
                get { return m_DimensionsSizeArray; }
                set { m_DimensionsSizeArray = value; }
            }
            private string m_TypeName;
            public string TypeName
            {
                get { return m_TypeName; }
                set { m_TypeName = value; }
            }

            public override bool Equals(object obj)
            {
                if (!(obj is ArrayVariableInfo)) return false;
                else return base.Equals(obj);
            }

            public bool Equals(ArrayVariableInfo other)
            {
                if (!(Name.Equals(other.Name) &&
                    NoOfDimensions.Equals(other.NoOfDimensions) &&
                    TypeName.Equals(other.TypeName))) return false;
                else return true;
            }
            
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            private bool m_IsReference;
            public bool IsReference
            {
                get { return m_IsReference; }
                set { m_IsReference = value; }
            }
        }
        /// <summary>
        /// a structure to store variable info
        /// </summary>
        public struct VariableInfo
        {
            public MemoryType MemType;
            
            private string m_name;
            public string Name
            {
                get { return m_name; }
                set { m_name = value; }
            }
            private string m_typename;
            public string TypeName
            {
                get { return m_typename; }
                set { m_typename = value; }
            }
            private int m_address;
            public int Address
            {
                get { return m_address; }
                set { m_address = value; }
            }
            private int m_byteSize;
            public int ByteSize
            {
                get { return m_byteSize; }
                set { m_byteSize = value; }
            }

            public int bitoffset;

            private string m_classOrFunctionName;
            public string ClassName
            {
                get { return m_classOrFunctionName; }
                set { m_classOrFunctionName = value; }
            }
            private int m_codeAddress;
            public int CodeAddress
            {
                get { return m_codeAddress; }
                set { m_codeAddress = value; }
            }
            private int m_type;
            public int Type
            {
                get { return m_type; }
                set { m_type = value; }
            }
            private int m_codeSize;
            public int CodeSize
            {
                get { return m_codeSize; }
                set { m_codeSize = value; }
            }
            private bool m_IsReference;
            public bool IsReference
            {
                get { return m_IsReference; }
                set { m_IsReference = value; }
            }
            private int m_RefByteSize;
            public int RefByteSize
            {
                get { return m_RefByteSize; }
                set { m_RefByteSize = value; }
            }
            private int m_ArrayIndex;
            public int ArrayIndex
            {
                get { return m_ArrayIndex; }
                set { m_ArrayIndex = value; }
            }

            public override bool Equals(object obj)
            {
                if (!(obj is VariableInfo))
                {
                    return false;
                }
                else
                    return base.Equals(obj);            
            }
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }

            internal VariableInfo Clone()
            {
                VariableInfo v = new VariableInfo()
                {
                    Address = this.Address,
                    bitoffset = this.bitoffset,
                    ArrayIndex = this.ArrayIndex,
                    ByteSize = this.ByteSize,
                    ClassName = this.ClassName,
                    CodeAddress = this.CodeAddress,
                    CodeSize = this.CodeSize,
                    IsReference = this.IsReference,
                    MemType = this.MemType,
                    Name = this.Name,
                    RefByteSize = this.RefByteSize,
                    Type = this.Type,
                    TypeName = this.TypeName
                };
                return v;
            }
        }
        /// <summary>
        /// a structure to store class info
        /// </summary>
        public struct ClassInfo
        {
            private string m_name;
            public string Name
            {
                get { return m_name; }
                set { m_name = value; }
            }
            private int m_address;
            public int Address
            {
                get { return m_address; }
                set { m_address = value; }
            }
            private int m_byteSize;
            public int ByteSize
            {
                get { return m_byteSize; }
                set { m_byteSize = value; }
            }
            private int m_codeAddress;
            public int CodeAddress
            {
                get { return m_codeAddress; }
                set { m_codeAddress = value; }
            }
            private int m_codeSize;
            public int CodeSize
            {
                get { return m_codeSize; }
                set { m_codeSize = value; }
            }
            private string m_srcFile;
            public string SrcFile
            {
                get { return m_srcFile; }
                set { m_srcFile = value; }
            }

            public override bool Equals(object obj)
            {
                if (!(obj is ClassInfo))
                {
                    return false;
                }
                else
                    return base.Equals(obj);   
            }
            public override int GetHashCode()
            {
                return base.GetHashCode();
            }
        }
        #endregion

        #region AC specific command output
        private static int m_AnnotationLevel;

        /// <summary>
        /// returns the annotationlevel used by the AC
        /// </summary>
        public static int AnnotationLevel
        {
            get { return GlobalProperties.m_AnnotationLevel; }
            set {if (value >= 0)
                {
                    m_AnnotationLevel = value;
                }
            }
        }
        private static string m_AnnotationString;
        public static string AnnotationString
        {
            get { return m_AnnotationString; }
            set { m_AnnotationString = value; }
        }




        #endregion


        #region i/o functions

        /// <summary>
        /// write output without annotation
        /// </summary>
        /// <param name="output">output message</param>
        /// <remarks>to be used when the output rows are not associated with any cfg or command other than end file rows</remarks>
        public static void PrintOutputWithoutAnnotation(string output)
        {
            WriteToSoftwareLogFile(output);
            Console.WriteLine(output);
            
            Console.Out.Flush();
            Console.Out.Flush();
            Console.Out.Flush();
        }

        /// <summary>
        /// write the output without annotation
        /// </summary>
        /// <param name="output">output message</param>
        /// <remarks>to be used when the output rows are not associated with any cfg or command other than end file rows</remarks>
        public static void PrintOutputWithoutAnnotation(string[] output)
        {
            if (output != null)
            {
                foreach (string row in output)
                {
                    WriteToSoftwareLogFile(row);
                    Console.WriteLine(row);
                }
            }
            Console.Out.Flush();
        }

        public static void PrintError(string output)
        {
            if (AnnotationLevel == 2 || AnnotationLevel == 3)
            {
                Console.Error.WriteLine(AnnotationString + "error-begin");
            }

            output = NVMDebugger.nvmDebugger.TranslateMIErrorCommandOutput(output);
            WriteToSoftwareLogFile(output);
            Console.Error.WriteLine(output);

            if (AnnotationLevel == 2 || AnnotationLevel == 3)
            {
                Console.Error.WriteLine(AnnotationString + "error");
            }
            Console.Error.Flush();

        }

        /// <summary>
        /// print out the output
        /// </summary>
        /// <param name="output">single output message</param>
        public static void PrintOutput(string output)
        {
            WriteToSoftwareLogFile(output);

            //If Annotations are turned ON, output the string with annotations.
            if (AnnotationLevel == 2 || AnnotationLevel == 3)
            {
                output = AnnotationString + output;
            }
            Console.WriteLine(output);

            Console.Out.Flush();
        }


        /// <summary>
        /// print out the output, which takes array as paramemter
        /// </summary>
        /// <param name="commandOutput">output message</param>
        public static void PrintOutput(string[] commandOutput)
        {
            if (commandOutput != null)
            {
                foreach (string row in commandOutput)
                {
                    WriteToSoftwareLogFile(row);
                    // Setting AnnotationLevel to 2 or 3 enables top level annotations
                    if (AnnotationLevel == 2 || AnnotationLevel == 3)
                    {
                        Console.WriteLine(AnnotationString + row);
                    }
                    else
                    {
                        Console.WriteLine(row.Replace("°", "░"));
                    }
                }
                Console.Out.Flush();
            }
        }

        public static void SetLogFile(string fileName)
        {

        }





        /// <summary>
        /// print out the debugger prompt
        /// </summary>
        public static void ShowDebuggerPrompt()
        {
            if (AnnotationLevel == 2 || AnnotationLevel == 3)
            {
                Console.WriteLine(AnnotationString + "pre-prompt");
            }

            Console.Write(DebuggerPrompt);

            if (AnnotationLevel == 2 || AnnotationLevel == 3)
            {

                Console.WriteLine();
                Console.WriteLine(AnnotationString + "prompt");            
            }

            Console.Out.Flush();
        }

        /// <summary>
        /// prompt the debugger
        /// </summary>
        public static string DebuggerPrompt;        
        /// <summary>
        /// no graphic user interface; used in console mode
        /// </summary>
        public static bool NoUserInterface;
        /// <summary>
        /// flag to specify the break point global options to indicate use LIKE operator for variables
        /// </summary>
        public static bool UseLikeOperator;

        public static int CALTATRARemoteDebugging;

        /// <summary>
        /// Flag to indicate the debugger mode.
        /// true = NVMDebugger operates in MI mode
        /// false = NVMDebugger operates in AC mode
        /// </summary>
        public static bool GDB_MI_Mode;

        /// <summary>
        /// debugger session id
        /// </summary>
        public static int SessionID;

        /// <summary>
        /// currently source file
        /// </summary>
        public static string CurrSrcFile;

        #region RunTo cursor supporting variables
        /// <summary>
        /// GRLIB to store runToAddr
        /// </summary>
        public static int RunToAddr;
        /// <summary>
        /// GRLIB to store runToSize
        /// </summary>
        public static int RunToSize;
        #endregion

        #endregion

    }
}
