/*
 * Parses a debugger symbol XML file with a forward-only XmlTextReader into five in-memory
 * DataTables (instructions, methods, variables, classes and array dimensions) plus a dictionary of
 * defines. It then answers lookups by program counter, source line, variable name or class name
 * through DataTable.Select filter strings. LoadXmlFile drives the parse and hands each start
 * element to ProcessElement, which routes it to one of the Add...Row methods. Fields such as
 * m_ClassName, m_FunctionName, m_SrcFile, the function range and the block stack carry the
 * enclosing context from one element to the next, and end elements clear or restore it. The query
 * methods only see rows loaded by earlier LoadXmlFile calls, and ClearAllTables empties the tables
 * again. GlobalProperties.UseLikeOperator decides both how source file names are stored and how
 * they are matched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using System.Globalization;
using System.Windows.Forms;
using System.Xml;
namespace GarneTra
{
    /// <summary>
    /// Keeps one set of symbol tables per instance; the parse context and the list built by the
    /// variable queries live in instance fields that each call overwrites.
    /// </summary>
    public class XmlHandler
    {
        #region Varibales
        /// <summary>
        /// Sentinel meaning no value: every variable lookup stores it in VariableInfo.ArrayIndex,
        /// and CheckForVariableValidity uses it to mean no global row was found.
        /// </summary>
        private const int INVALID_VALUE = -1;

        //reader for xml document
        private XmlTextReader m_DebuggerXMLDocReader;
        //dataTable for all instructions in the xml document
        private System.Data.DataTable m_InstructionDetails;
        //dataTable for all variables in the xml document
        private System.Data.DataTable m_VariableDetails;
        //dataTable for all methods in the xml document
        private System.Data.DataTable m_MethodDetails;
        //dataTable for all array varaibles in xml doc
        private System.Data.DataTable m_ArrayVariableDetails;
        //dataTable for all class elements in the xml doc
        private System.Data.DataTable m_ClassDetails;
        //dataColumn added to the above datatables
        private System.Data.DataColumn m_DataColumn;
        //true after reading an class element till the /class element. Used for populating data
        //for variables
        private bool m_IsInClass;
        //true after reading an function/method element till /method or /function element. Used 
        //for populating data for variables
        private bool m_IsInFunction;
        //name of the current class
        private string m_ClassName;
        //name of current sourcefile
        private string m_sourceFileName;
        //namme of current function
        private string m_FunctionName;
        //name of the current source file for function/method
        private string m_SrcFile;
        //starting addr of current function
        private int FunctionStartAddr;
        //ending address of current function
        private int FunctionEndAddr;
        //starting addres of current block
        private int BlockStartAddr;
        //ending address of currrent block
        private int BlockEndAddr;
        //list containing all variables in the current method, class  or global scope
        private List<GlobalProperties.VariableInfo> variableInfoList;
        /* path to the source file where the xml doc is created will change when
         * more than one xml is parsed by debugger
         * */
        public string SrcPath;

        public int TaskID = 2;
        //stack of block's start and end address
        private Stack<TBlockInfo> BlockInfo;
        //each block has a start address and an end address
        public struct TBlockInfo
        {
            /// <summary>
            /// Inclusive first address of a block, taken from an instr element's CodeAddress or
            /// from the function start.
            /// </summary>
            public int BlockStartAddr;
            /// <summary>
            /// Inclusive last address, CodeAddress + CodeSize - 1; for CodeAddress 260 and CodeSize
            /// 8 this is 267.
            /// </summary>
            public int BlockEndAddr;
            /// <summary>
            /// Lets a block range be saved on the BlockInfo stack and restored when the nested
            /// instr element ends.
            /// </summary>
            public TBlockInfo(int a, int b)
            {
                BlockStartAddr = a;
                BlockEndAddr = b;
            }

        }
        //two types of functions
        public enum MethodType
        {
            /// <summary>
            /// Stored as its integer value (0) in the methods table Type column for meth elements;
            /// Function (1) is stored for funct elements.
            /// </summary>
            Method,
            Function
        }
        //all types of variables
        public enum ScopeType
        {
            /// <summary>
            /// Stored by ordinal in the variables table Type column and written into Select filters
            /// as numbers, gvar_ram 0 through retvar 6, so parsing and queries depend on the same
            /// order. The three gvar kinds come from a gvar element's mem attribute.
            /// </summary>
            gvar_ram, gvar_rom, gvar_e2p, ivar, var, pvar, retvar
        }

        public struct TDefineInfo
        {
            /// <summary>
            /// Define name taken from the define element's name attribute and used as the
            /// DefineList key.
            /// </summary>
            public string name;
            /// <summary>
            /// Text content of the define element.
            /// </summary>
            public string value;
        }

        /// <summary>
        /// Filled by AddDefineRow. Dictionary.Add throws ArgumentException when the same define
        /// name appears twice, which stops LoadXmlFile.
        /// </summary>
        public Dictionary<string, string> DefineList = new Dictionary<string, string>();

        #endregion
       
        #region constructors & initializers
        /*-------------------------------------------------------------------------
         * constructor for the xml handler. 
         * initializes all members.
         * initializers for all the member tabels are also called from here.
         * 
         * -----------------------------------------------------------------------*/

        public XmlHandler()
        {
            // Starts true, so variables read before the first class end element take the class
            // branches in AddVariableDetailsRow. After a class end element it stays false until
            // the next class element.
            m_IsInClass = true;

            // Create a new  table
            m_InstructionDetails = new System.Data.DataTable();
            /* disalbe case sensitivity based on 
             * debugger options ( case sensitive /
             * case insensitive )
             * */
            if (GlobalProperties.UseLikeOperator == true)
            {
                // With the LIKE option, source file and method names keep their original case and
                // Select compares them ignoring case.
                m_InstructionDetails.CaseSensitive = false;
            }
            else
            {
                // Without the LIKE option, file names are lowercased while parsing and queries
                // lowercase their input, so an exact, case-sensitive comparison still matches.
                m_InstructionDetails.CaseSensitive = true;
            }
            /* 
             * use the default culture info for local environment for this  table           * 
             * */
            m_InstructionDetails.Locale = System.Globalization.CultureInfo.CurrentCulture;
            //create the columns for the table
            m_DataColumn = new System.Data.DataColumn("mname");
            // Each column name equals an XML attribute name: the Add...Row methods copy any
            // attribute whose name matches a column, so renaming a column changes which attribute
            // fills it. Typed columns convert the attribute text on assignment, e.g. "256" becomes
            // the Int32 256, and text that does not convert throws.
            m_DataColumn.DataType = System.Type.GetType("System.String");
            m_InstructionDetails.Columns.Add(m_DataColumn);

            // With CodeSize, this gives the half-open address range [CodeAddress, CodeAddress +
            // CodeSize) that GetSourceLine and GetSourceLineFromPC test a PC against.
            m_DataColumn = new System.Data.DataColumn("CodeAddress");
            m_DataColumn.DataType = System.Type.GetType("System.Int32");
            m_InstructionDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new System.Data.DataColumn("CodeSize");
            m_DataColumn.DataType = System.Type.GetType("System.Int32");
            m_InstructionDetails.Columns.Add(m_DataColumn);
            
            // Source row number; GetSourceLineInstructionInfo matches it exactly to turn a line
            // into a break address.
            m_DataColumn = new System.Data.DataColumn("SrcRow");
            m_DataColumn.DataType = System.Type.GetType("System.Int32");
            m_InstructionDetails.Columns.Add(m_DataColumn);

            // Normally not read from the XML: AddInstructionDetailsRow fills it from the open
            // class and function as "Class::Function" or just "Function".
            m_DataColumn = new System.Data.DataColumn("MethodName");
            m_DataColumn.DataType = System.Type.GetType("System.String");
            m_InstructionDetails.Columns.Add(m_DataColumn);

            // Replaced by the enclosing function's source file when there is one. Otherwise it
            // defaults to an empty string, so LIKE and equality filters see text rather than null.
            m_DataColumn = new System.Data.DataColumn("SrcFile");
            m_DataColumn.DataType = System.Type.GetType("System.String");
            m_InstructionDetails.Columns.Add(m_DataColumn);
            // Create a new table   
            m_MethodDetails = new System.Data.DataTable();
            //always use the default culture
            m_MethodDetails.Locale = System.Globalization.CultureInfo.CurrentCulture;
            //method names are always case sensitive
            m_MethodDetails.CaseSensitive = true;
            //create the columns for the table
            m_DataColumn = new System.Data.DataColumn("name");
            // Name copied from the attribute; AddMethodDetailsRow also keeps it in m_FunctionName
            // for the variables and instructions that follow.
            m_DataColumn.DataType = System.Type.GetType("System.String");
            m_MethodDetails.Columns.Add(m_DataColumn);
            
            // Not an attribute of the method element; it is filled from the typename of the next
            // type element.
            m_DataColumn = new System.Data.DataColumn("RetType");
            m_DataColumn.DataType = System.Type.GetType("System.String");
            m_MethodDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new System.Data.DataColumn("ParameterCount");
            m_DataColumn.DataType = System.Type.GetType("System.Int32");
            m_MethodDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new System.Data.DataColumn("ByteSize");
            m_DataColumn.DataType = System.Type.GetType("System.Int32");
            m_MethodDetails.Columns.Add(m_DataColumn);

            // Read back as FunctionInfo.address by GetFunctionDetails, which casts it and so needs
            // it present on every row that matches a PC.
            m_DataColumn = new System.Data.DataColumn("address");
            m_DataColumn.DataType = System.Type.GetType("System.Int32");
            m_MethodDetails.Columns.Add(m_DataColumn);

            // A method's CodeAddress and CodeSize form the half-open range searched by
            // GetFunctionDetails. They also set the function range used for parameter and local
            // variable scopes.
            m_DataColumn = new System.Data.DataColumn("CodeAddress");
            m_DataColumn.DataType = System.Type.GetType("System.Int32");
            m_MethodDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new System.Data.DataColumn("CodeSize");
            m_DataColumn.DataType = System.Type.GetType("System.Int32");
            m_MethodDetails.Columns.Add(m_DataColumn);

            // MethodType value chosen from the element name, not from an attribute.
            m_DataColumn = new System.Data.DataColumn("Type");
            m_DataColumn.DataType = System.Type.GetType("System.Int32");
            m_MethodDetails.Columns.Add(m_DataColumn);

            // Taken from the method's own SrcFile attribute, or else from the enclosing namespace
            // or class.
            m_DataColumn = new System.Data.DataColumn("SrcFile");
            m_DataColumn.DataType = System.Type.GetType("System.String");
            m_MethodDetails.Columns.Add(m_DataColumn);

            // Empty for funct elements and the current class name for meth elements.
            m_DataColumn = new System.Data.DataColumn("ClassName");
            m_DataColumn.DataType = System.Type.GetType("System.String");
            m_MethodDetails.Columns.Add(m_DataColumn);
            // Create a new  table           
            m_VariableDetails = new System.Data.DataTable();
            //always use the default culture
            m_VariableDetails.Locale = System.Globalization.CultureInfo.CurrentCulture;
            //variable names are always case sensitive
            m_VariableDetails.CaseSensitive = true;
            //create the columns for the table
            m_DataColumn = new System.Data.DataColumn("name");
            // Variable name. Several rows may share it in different scopes, and the lookups by
            // name pick one of them by scope rules.
            m_DataColumn.DataType = System.Type.GetType("System.String");
            m_VariableDetails.Columns.Add(m_DataColumn);
            
            // Filled from the typename of the type element that follows the variable element, not
            // from the variable's own attributes.
            m_DataColumn = new System.Data.DataColumn("typename");
            m_DataColumn.DataType = System.Type.GetType("System.String");
            m_VariableDetails.Columns.Add(m_DataColumn);

            // For class members this is an offset that PopulateVariableDetailsList adds to the
            // class CodeAddress when the member has no CodeAddress of its own.
            m_DataColumn = new System.Data.DataColumn("address");
            m_DataColumn.DataType = System.Type.GetType("System.Int32");
            m_VariableDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new System.Data.DataColumn("bitoffset");
            // Int16 because LoadVarInfo and PopulateVariableDetailsList unbox it with a short
            // cast; another column type makes those casts throw.
            m_DataColumn.DataType = System.Type.GetType("System.Int16");
            m_VariableDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new System.Data.DataColumn("ByteSize");
            m_DataColumn.DataType = System.Type.GetType("System.Int32");
            m_VariableDetails.Columns.Add(m_DataColumn);

            // Owner of a non-global variable: the current function name inside a function,
            // otherwise the current class name. GetClassFields and PopulateVariableDetailsList
            // select on it.
            m_DataColumn = new System.Data.DataColumn("ClassOrFunctionName");
            m_DataColumn.DataType = System.Type.GetType("System.String");
            m_VariableDetails.Columns.Add(m_DataColumn);

            // For local variables, an address later than the block start moves ValidFrom forward
            // to this address.
            m_DataColumn = new System.Data.DataColumn("CodeAddress");
            m_DataColumn.DataType = System.Type.GetType("System.Int32");
            m_VariableDetails.Columns.Add(m_DataColumn);

            // ScopeType value decided from the element name and, for gvar, from the mem attribute.
            m_DataColumn = new System.Data.DataColumn("Type");
            m_DataColumn.DataType = System.Type.GetType("System.Int32");
            m_VariableDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new System.Data.DataColumn("CodeSize");
            m_DataColumn.DataType = System.Type.GetType("System.Int32");
            m_VariableDetails.Columns.Add(m_DataColumn);

            // Set from the presence of a reference attribute on the type element, so the parse
            // never leaves it null.
            m_DataColumn = new System.Data.DataColumn("IsReference");
            m_DataColumn.DataType = System.Type.GetType("System.Boolean");
            m_VariableDetails.Columns.Add(m_DataColumn);

            // The reference attribute's value converted to Int32; null when the variable is not a
            // reference.
            m_DataColumn = new System.Data.DataColumn("RefByteSize");
            m_DataColumn.DataType = System.Type.GetType("System.Int32");
            m_VariableDetails.Columns.Add(m_DataColumn);

            // ValidFrom and ValidTo form an inclusive address range, because queries test
            // ValidFrom <= pc and ValidTo >= pc. The instruction and method ranges are half-open
            // instead.
            m_DataColumn = new System.Data.DataColumn("ValidFrom");
            m_DataColumn.DataType = System.Type.GetType("System.Int32");
            m_VariableDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new System.Data.DataColumn("ValidTo");
            m_DataColumn.DataType = System.Type.GetType("System.Int32");
            m_VariableDetails.Columns.Add(m_DataColumn);

            // Create a new table    
            m_ClassDetails = new System.Data.DataTable();
            //always use the default culture
            m_ClassDetails.Locale = System.Globalization.CultureInfo.CurrentCulture;
            //class names are always case sensitive
            m_ClassDetails.CaseSensitive = true;
            //create the columns for the table
            m_DataColumn = new System.Data.DataColumn("name");
            // Class name; GetClassInfo and CheckVariableTypeIsClass look rows up by it.
            m_DataColumn.DataType = System.Type.GetType("System.String");
            m_ClassDetails.Columns.Add(m_DataColumn);
            
            m_DataColumn = new System.Data.DataColumn("address");
            m_DataColumn.DataType = System.Type.GetType("System.Int32");
            m_ClassDetails.Columns.Add(m_DataColumn);

            // Base address for members that carry no CodeAddress of their own;
            // PopulateVariableDetailsList adds their address offset to it.
            m_DataColumn = new System.Data.DataColumn("CodeAddress");
            m_DataColumn.DataType = System.Type.GetType("System.Int32");
            m_ClassDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new System.Data.DataColumn("CodeSize");
            m_DataColumn.DataType = System.Type.GetType("System.Int32");
            m_ClassDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new System.Data.DataColumn("SrcFile");
            m_DataColumn.DataType = System.Type.GetType("System.String");
            m_ClassDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new System.Data.DataColumn("ByteSize");
            m_DataColumn.DataType = System.Type.GetType("System.Int32");
            m_ClassDetails.Columns.Add(m_DataColumn);
            

            // Create a new table   
            m_ArrayVariableDetails = new System.Data.DataTable();
            //always use the default culture
            m_ArrayVariableDetails.Locale = System.Globalization.CultureInfo.CurrentCulture;
            //arrayvariables are always case sensitive
            m_ArrayVariableDetails.CaseSensitive = true;
            //create the columns for the table
            m_DataColumn = new System.Data.DataColumn("name");
            // Composite key "Owner::name", or "::name" when the variable has no owner. It is built
            // the same way GetArrayInfo rebuilds it from a VariableInfo.
            m_DataColumn.DataType = System.Type.GetType("System.String");
            m_ArrayVariableDetails.Columns.Add(m_DataColumn);

            // One row per array dimension, in dimension order; maxlen is that dimension's length,
            // or null when the attribute is empty.
            m_DataColumn = new System.Data.DataColumn("maxlen");
            m_DataColumn.DataType = System.Type.GetType("System.Int32");
            m_ArrayVariableDetails.Columns.Add(m_DataColumn);
            
            // typename of the dimension's item: "Array" for all but the last dimension, whose
            // typename is the element type.
            m_DataColumn = new System.Data.DataColumn("typename");
            m_DataColumn.DataType = System.Type.GetType("System.String");
            m_ArrayVariableDetails.Columns.Add(m_DataColumn);

        }
        #endregion
        /*-------------------------------------------------------------------------
         * load the xml document from the file and populate the tables with the
         * values from the document.
         * ---------------------------------------------------------------------*/
        #region functions to read from the xml document and populate the data tables
        public bool LoadXmlFile(string fileName)
        {
            // A path that does not exist as given is retried relative to
            // GlobalProperties.WorkingDirectory, so "a.xml" becomes WorkingDirectory + "\a.xml".
            if (!File.Exists(fileName))
            {                if (!File.Exists(GlobalProperties.WorkingDirectory + "\\" + fileName))
                {
                    // Neither location exists, and no table has been touched yet.
                    throw new InvalidArgumentsException("File specified does not exist.");
                }            

                fileName = GlobalProperties.WorkingDirectory + "\\" + fileName;
            }

            // SrcPath becomes the absolute directory of the XML file with a trailing backslash. A
            // bare file name found as given has an empty directory part, so it falls back to the
            // working directory.
            SrcPath = Path.GetDirectoryName(fileName);
            if (SrcPath != null && SrcPath != "")
            {
                SrcPath = Path.GetFullPath(Path.GetDirectoryName(fileName)) + "\\";                
            }
            else
            {
                SrcPath = GlobalProperties.WorkingDirectory + "\\";               
            }            

            // Every read below goes through this shared reader, which the Add...Row methods also
            // advance.
            m_DebuggerXMLDocReader = new XmlTextReader(fileName);
            // With no resolver, DTDs and external entities referenced by the file are not fetched
            // while reading.
            m_DebuggerXMLDocReader.XmlResolver = null;
            // The finally closes the file even when an Add...Row method rethrows a parse or
            // conversion error.
            try
            {
            // Rows added before an exception stay in the tables.
            while (m_DebuggerXMLDocReader.Read())
            {                
                switch (m_DebuggerXMLDocReader.NodeType)
                {
                    case XmlNodeType.Element:
                        // ProcessElement may move the reader forward, to a type element, an
                        // ArrayItem or past define text. IsEmptyElement and Name below therefore
                        // describe the node it stopped on, not necessarily the element that
                        // started this case.
                        ProcessElement();
                        if (!m_DebuggerXMLDocReader.IsEmptyElement)
                        {
                            break;
                        }
                        // Self-closing elements such as an empty instr produce no EndElement node,
                        // so end handling runs here directly. Without it an empty instr would push
                        // a block range that is never popped.
                        goto case XmlNodeType.EndElement;
                    case XmlNodeType.EndElement:
                        // Leaving a class clears the class context used for variable owners and
                        // instruction method names.
                        if (m_DebuggerXMLDocReader.Name.Equals("class"))
                        {
                            m_ClassName = null;
                            m_IsInClass = false;
                        }
                        else if (m_DebuggerXMLDocReader.Name.Equals("funct")
                            || m_DebuggerXMLDocReader.Name.Equals("meth"))
                        {
                            // Leaving a function clears the function name and source file, so
                            // later instructions get no MethodName and fall back to their own
                            // SrcFile. The block stack is kept until the next function replaces
                            // it.
                            m_FunctionName = null;
                            m_SrcFile = null;
                            m_IsInFunction = false;
                        }
                        else if(m_DebuggerXMLDocReader.Name.Equals("instr"))
                        {
                            // Each instr start pushed the enclosing block range, and this pop
                            // restores it. Example: for function 256..319, an instr at 260 with
                            // size 8 makes the block 260..267, and its end returns to 256..319.
                            // BlockInfo is null until the first function, and instr elements
                            // before that push nothing.
                            if(BlockInfo != null)
                            {
                                TBlockInfo t;
                                t = BlockInfo.Pop();
                                BlockStartAddr = t.BlockStartAddr;
                                BlockEndAddr = t.BlockEndAddr;
                            }
                        }
                        break;
                }
                
            }
            }
            finally
            {
                m_DebuggerXMLDocReader.Close();
            }
            // Failures surface as exceptions, so true is the only value returned.
            return true;
        }
        /*--------------------------------------------------------------------------
         * prints all the data in the tables.
         * used for debugging.
         * ------------------------------------------------------------------------*/
        public void PrintAllTables()
        {
            // Console dump of the variable, class, method and instruction tables, each row as
            // "column:value~" pairs; the array rows and defines are not printed.
            string strRow = string.Empty;
            System.Data.DataColumnCollection dcCollection;
            // Select with no filter returns every row.
            DataRow[] allvariables = m_VariableDetails.Select();
            Console.WriteLine();
            Console.WriteLine("All variables are : ");
            dcCollection = m_VariableDetails.Columns;
            foreach (DataRow row in allvariables)
            {
                foreach (DataColumn column in dcCollection)
                {
                    strRow = strRow + column.ColumnName + ":" + row[column] + "~";
                }
                Console.WriteLine(strRow);
                strRow = string.Empty;
            }
            Console.WriteLine();
            {
                // Each nested block resets the shared string and declares its own column
                // collection.
                strRow = string.Empty;
                Console.WriteLine("All Classes are: ");
                System.Data.DataColumnCollection dcCollection1;
                dcCollection1 = m_ClassDetails.Columns;
                DataRow[] allclasses = m_ClassDetails.Select();
                foreach (DataRow row in allclasses)
                {
                    foreach (DataColumn column in dcCollection1)
                    {
                        strRow = strRow + column.ColumnName + ":" + row[column] + "~";
                    }
                    Console.WriteLine(strRow);
                    strRow = string.Empty;
                }
            }
            Console.WriteLine();
            {
                strRow = string.Empty;
                Console.WriteLine("All methods are : ");
                System.Data.DataColumnCollection dcCollection1;
                dcCollection1 = m_MethodDetails.Columns;
                DataRow[] allmethods = m_MethodDetails.Select();
                foreach (DataRow row in allmethods)
                {
                    foreach (DataColumn column in dcCollection1)
                    {
                        strRow = strRow + column.ColumnName + ": " + row[column] + "~";
                    }
                    Console.WriteLine(strRow);
                    strRow = string.Empty;
                }
            }
            Console.WriteLine();
            {
                strRow = string.Empty;
                Console.WriteLine("All instructions are : ");
                System.Data.DataColumnCollection dcCollection1;
                dcCollection1 = m_InstructionDetails.Columns;
                DataRow[] allinstructions = m_InstructionDetails.Select();
                foreach (DataRow row in allinstructions)
                {
                    foreach (DataColumn column in dcCollection1)
                    {
                        strRow = strRow + column.ColumnName + ":" + row[column] + "~";
                    }
                    Console.WriteLine(strRow);
                    strRow = string.Empty;
                }
            }
        }
        #endregion
        #region Helper functions

        /*--------------------------------------------------------------------------
         * called to handle each element found in the doc
         * sends every element to the appropriate function to populate the data
         * tables
         * ------------------------------------------------------------------------*/
        #region functions to process each element of the xml doc
        private void ProcessElement()
        {
            // Name of the start element the reader is on. Elements with other names are skipped
            // here but still reach the end-element handling in LoadXmlFile.
            string elementName = m_DebuggerXMLDocReader.Name;
            switch (elementName)
            {
                /* for class elements, populate the classtabel and set 
                 * the class member variables
                 * */
                case "class":
                    // Set before the row is added so that variables inside the class see it.
                    m_IsInClass = true;
                    AddClassDetailsRow();
                    break;
                /* for variable elements, populate the variable tables and set 
                 * the corresponding class and function member variables
                 * */
                case "var":
                case "ivar":
                case "pvar":
                case "gvar":
                    // All four variable kinds share one handler, which branches on the element
                    // name again.
                    AddVariableDetailsRow();
                    break;
                /* for methodm/function elements, populate the method/function table and set 
                 * the corresponding class and function member variables
                 * */
                case "funct":
                // meth and funct share one handler, which also resets the block stack;
                // m_IsInFunction stays true until the matching end element.
                case "meth":
                    //this variable is used when reading variables
                    m_IsInFunction = true;
                    AddMethodDetailsRow();
                    break;
                /* for instruction elements, populate the instruction table and set 
                 * the corresponding block member variables
                 * */
                case "instr":
                    // Each instr opens a nested block whose range narrows the scope of variables
                    // read inside it.
                    AddInstructionDetailsRow();
                    break;

                /* for every namespace retrieve the source file name. there can be 
                 * more than one source file in a single xml document. all source lines
                 * are tagged appropriately with the source file name
                 * */
                case "namespace":
                    // The namespace SrcFile becomes the default source file for methods without
                    // their own, and is null when the attribute is missing. It is lowercased when
                    // the LIKE option is off so that later equality filters, which lowercase their
                    // input, match.
                    m_sourceFileName = m_DebuggerXMLDocReader.GetAttribute("SrcFile");
                    if (m_sourceFileName != null && GlobalProperties.UseLikeOperator != true)
                    {
                        m_sourceFileName = m_sourceFileName.ToLower();
                    }
                    break;

                case "define":
                    AddDefineRow();
                    break;
            }
        }

        /// <summary>
        /// Stores one define; ReadString consumes the element's text content. A missing name
        /// attribute gives a null key, which Dictionary.Add rejects with ArgumentNullException.
        /// </summary>
        private void AddDefineRow()
        {
            TDefineInfo Define;
            Define.name = m_DebuggerXMLDocReader.GetAttribute("name");
            Define.value = m_DebuggerXMLDocReader.ReadString();
            
            DefineList.Add(Define.name, Define.value);
        }

        /*--------------------------------------------------------------------------
         * escapes single quotes in a value used inside a table filter string
         * ------------------------------------------------------------------------*/
        private static string EscapeFilterValue(string value)
        {
            // Doubles single quotes so that a value such as a'b becomes a''b inside a quoted
            // filter literal; null stays null and adds nothing to the concatenated filter.
            if (value == null)
            {
                return null;
            }
            return value.Replace("'", "''");
        }

        #endregion

        #region functions to add rows to data tables
        /*--------------------------------------------------------------------------
         * called when populating the class details table
         * reads the data in the element and saves it in the datatable
         * ------------------------------------------------------------------------*/
        private void AddClassDetailsRow()
        {
            try
            {
                // The class name stays in m_ClassName until the class end element, giving class
                // variables their owner and instruction MethodName values their prefix.
                m_ClassName = m_DebuggerXMLDocReader.GetAttribute("name");
                // A class SrcFile replaces the namespace one as the default for the methods that
                // follow; a missing attribute makes it null.
                m_sourceFileName = m_DebuggerXMLDocReader.GetAttribute("SrcFile");
                if (m_sourceFileName != null && GlobalProperties.UseLikeOperator != true)
                {
                    m_sourceFileName = m_sourceFileName.ToLower();
                }
                System.Data.DataRow dataRow = m_ClassDetails.NewRow();
                System.Data.DataColumnCollection dataColCol;
                dataColCol = m_ClassDetails.Columns;

                // Copies every attribute whose name matches a column; absent attributes become
                // DBNull so that later code can test for them.
                foreach (DataColumn col in dataColCol)
                {
                    if (m_DebuggerXMLDocReader.GetAttribute(col.ColumnName) != null)
                    {
                        dataRow[col] = m_DebuggerXMLDocReader.GetAttribute(col.ColumnName);
                    }
                    else
                    {
                        dataRow[col] = System.DBNull.Value;
                    }
                }
                m_ClassDetails.Rows.Add(dataRow);
            }
            catch (Exception e)
            {
                // Logged then rethrown, so LoadXmlFile's finally still closes the reader and the
                // caller sees the original exception.
                Console.WriteLine("AddClassDetailsRow " + e.Message);
                throw;
            }
        }


        /*--------------------------------------------------------------------------
         * called when populating the function/method details table
         * reads the data in the element and saves it in the datatable
         * ------------------------------------------------------------------------*/
        private void AddMethodDetailsRow()
        {
            try
            {
                System.Data.DataRow dataRow = m_MethodDetails.NewRow();
                // The method's own SrcFile, read here because the SrcFile column is overwritten
                // further down.
                string srcPath = m_DebuggerXMLDocReader.GetAttribute("SrcFile");

                DataColumnCollection dataColumnCollection = m_MethodDetails.Columns;
                foreach (DataColumn dataCol in dataColumnCollection)
                {
                    if (m_DebuggerXMLDocReader.GetAttribute(dataCol.ColumnName) != null)
                    {
                        dataRow[dataCol] = m_DebuggerXMLDocReader.GetAttribute(dataCol.ColumnName);
                    }
                    else
                    {
                        dataRow[dataCol] = System.DBNull.Value;
                    }
                }

                //Calculate the FunctionStartAddr and the FunctionEndAddr
                m_FunctionName = (string)dataRow["name"];

                // m_FunctionName, set just before, comes from a string cast of the name column, so
                // a method without a name attribute stops the parse.
                try
                {
                    // The end address is inclusive: CodeAddress 256 with CodeSize 64 gives
                    // 256..319.
                    FunctionStartAddr = (int)dataRow["CodeAddress"];
                    FunctionEndAddr = FunctionStartAddr + ((int)dataRow["CodeSize"] - 1);
                }
                catch (System.Exception )
                {
                    // Without CodeAddress or CodeSize the range becomes 1..0, which no PC
                    // satisfies, so parameters of this function match no PC filter.
                    FunctionStartAddr = 1;
                    FunctionEndAddr = 0;
                }
                
                // Each function starts a fresh stack, and its whole range is the outermost block
                // for the variables and instructions inside it.
                BlockInfo = new Stack<TBlockInfo>();
                BlockStartAddr = this.FunctionStartAddr;
                BlockEndAddr = this.FunctionEndAddr;
                // Without its own SrcFile, the method takes the namespace or class file name held
                // in m_sourceFileName.
                if (srcPath == null)
                {
                    if (GlobalProperties.UseLikeOperator != true)
                    {
                        dataRow["SrcFile"] = m_sourceFileName.ToLower();
                    }
                    else
                    {
                        dataRow["SrcFile"] = m_sourceFileName;
                    }
                }
                else
                {
                    if (GlobalProperties.UseLikeOperator != true)
                    {
                        srcPath = srcPath.ToLower();
                    }
                    dataRow["SrcFile"] = srcPath;
                }
                // Kept for this function's instructions, which take this file name instead of
                // their own.
                m_SrcFile = dataRow["SrcFile"] as string;
                if (m_DebuggerXMLDocReader.Name.Equals("funct"))
                {
                    // funct elements are free functions with no class; meth elements are
                    // attributed to the class currently open.
                    dataRow["Type"] = (int)MethodType.Function;
                    dataRow["ClassName"] = string.Empty;
                }
                else
                {
                    dataRow["Type"] = (int)MethodType.Method;
                    dataRow["ClassName"] = m_ClassName;
                }
                /* the returntype element in method/function does not have a name
                 * attribute. so this will not go into the loop above to read the proper 
                 * value. manually read the element and save the value
                 * */
                m_DebuggerXMLDocReader.ReadToFollowing("type");
                // ReadToFollowing, just above, moves to the next type element in document order,
                // which is taken as the return type. The reader stays there, and LoadXmlFile then
                // tests that node for being empty.
                dataRow["RetType"] = m_DebuggerXMLDocReader.GetAttribute("typename");
                //add the whole row into the table
                m_MethodDetails.Rows.Add(dataRow);

            }
            catch (Exception e)
            {
                // Logged then rethrown so that the load stops with the original exception.
                Console.WriteLine("Add method details row " + e.Message);
                throw;
            }

        }
        /*--------------------------------------------------------------------------
        * called when populating the variables table
        * reads the data in the element and saves it in the datatable
        * ------------------------------------------------------------------------*/
        private void AddVariableDetailsRow()
        {
            // Builds one variable row. Attributes are copied first, then the scope columns set
            // below overwrite Type, ValidFrom and ValidTo.
            System.Data.DataRow dataRow = m_VariableDetails.NewRow();
            System.Data.DataColumnCollection dataColumnCollection;
            string mem;
            dataColumnCollection = m_VariableDetails.Columns;
            foreach (DataColumn dataColumn in dataColumnCollection)
            {
                if (m_DebuggerXMLDocReader.GetAttribute(dataColumn.ColumnName) != null)
                {
                    dataRow[dataColumn] = m_DebuggerXMLDocReader.GetAttribute(dataColumn.ColumnName);
                }
                else
                {
                    dataRow[dataColumn] = System.DBNull.Value;
                }
            }
            /* save only the variable name into the table
             * method name is obtained by saving to the method/class table
             * first instead of getting it from the attribute itself
             * */
            if (m_DebuggerXMLDocReader.Name.Equals("gvar"))
            {
                // The mem attribute picks the memory kind. A value other than RAM, ROM or E2P
                // leaves Type as copied from the attributes, normally DBNull.
                mem = m_DebuggerXMLDocReader.GetAttribute("mem");
                if(mem.Equals("RAM"))
                {
                    dataRow["Type"] = (int)ScopeType.gvar_ram;
                }
                else if(mem.Equals("ROM"))
                {
                    dataRow["Type"] = (int)ScopeType.gvar_rom;
                }else if(mem.Equals("E2P"))
                {
                    dataRow["Type"] = (int)ScopeType.gvar_e2p;
                }
                // Globals get a fixed range from 0 to a large constant so that the inclusive range
                // filters match them for any PC in it; they get no owner from the context.
                dataRow["ValidFrom"] = 0;
                dataRow["ValidTo"] = 2147483632;
            }
            else
            {
                // Inside a function the function name wins even when a class is open. With neither
                // open, the owner stays as copied from the attributes.
                if (m_IsInClass == true && m_IsInFunction == true)
                {
                    dataRow["ClassOrFunctionName"] = m_FunctionName;
                }
                else if (m_IsInClass == true && m_IsInFunction == false)
                {
                    dataRow["ClassOrFunctionName"] = m_ClassName;
                }
                else if (m_IsInClass == false && m_IsInFunction == true)
                {
                    dataRow["ClassOrFunctionName"] = m_FunctionName;
                }

                if (m_DebuggerXMLDocReader.Name.Equals("var"))
                {
                    // Locals take the innermost open block range. Example: block 260..267 and
                    // CodeAddress 264 give ValidFrom 264 and ValidTo 267, so the local is visible
                    // only from its declaration address to the block end.
                    dataRow["Type"] = (int)ScopeType.var;
                    dataRow["ValidFrom"] = BlockStartAddr;
                    dataRow["ValidTo"] = BlockEndAddr;

                    if (dataRow["CodeAddress"] != System.DBNull.Value)
                    {
                        if((int)dataRow["CodeAddress"] > BlockStartAddr)
                        {
                            dataRow["ValidFrom"] = (int)dataRow["CodeAddress"];
                        }
                    }
                }
                else if (m_DebuggerXMLDocReader.Name.Equals("pvar"))
                {
                    // Parameters are valid over the whole function range, whatever blocks are
                    // nested inside it.
                    dataRow["Type"] = (int)ScopeType.pvar;
                    dataRow["ValidFrom"] = FunctionStartAddr;
                    dataRow["ValidTo"] = FunctionEndAddr;
                }
                else if (m_DebuggerXMLDocReader.Name.Equals("ivar"))
                {
                    dataRow["Type"] = (int)ScopeType.ivar;
                    // Instance variables get the empty range 1..0, which no PC satisfies in the
                    // ValidFrom/ValidTo filters; lookups by name or owner still find them.
                    dataRow["ValidFrom"] = 1;
                    dataRow["ValidTo"] = 0;
                }
            }

            // Moves to the next type element, whose attributes describe this variable's type. The
            // reader stays on it for the reference and array handling below and for LoadXmlFile's
            // empty-element test.
            m_DebuggerXMLDocReader.ReadToFollowing("type");
            // A type element without typename stores null here, and the later string casts in the
            // lookups depend on this column.
            if (m_DebuggerXMLDocReader.GetAttribute("typename") != null)
            {
                dataRow["typename"] = m_DebuggerXMLDocReader.GetAttribute("typename");
            }
            else
            {
                dataRow["typename"] = null;
            }
            //check if this is a reference and save additional reference data for the variable
            if (m_DebuggerXMLDocReader.GetAttribute("reference") != null)
            {
                // A reference attribute on the type element marks a reference; its value is the
                // size stored in RefByteSize.
                dataRow["IsReference"] = true;
                dataRow["RefByteSize"] = Convert.ToInt32(m_DebuggerXMLDocReader.GetAttribute("reference"));
            }
            else
            {
                dataRow["IsReference"] = false;
                dataRow["RefByteSize"] = System.DBNull.Value;
            }
            // Added before the array rows, so a failure in the array loop still leaves the
            // variable row in the table.
            m_VariableDetails.Rows.Add(dataRow);

            //save the additional dimentional values in case of array variables
            if ("Array".Equals(m_DebuggerXMLDocReader.GetAttribute("typename")))
            {
                // Runs only for a type element whose typename is exactly "Array", and each
                // ArrayItem gives one dimension. For a two-dimensional int array with lengths 3
                // and 4, the first ArrayItem has maxlen 3 and typename Array, and the second has
                // maxlen 4 and typename int. Two rows are added, and the loop stops on the
                // non-Array item.
                m_DebuggerXMLDocReader.ReadToDescendant("ArrayItem");
                while (true)
                {
                    System.Data.DataRow dataRow1 = m_ArrayVariableDetails.NewRow();
                    if (m_IsInClass == true || m_IsInFunction == true)
                    {
                        // The key must match GetArrayInfo, which builds ClassName + "::" + Name; a
                        // DBNull owner concatenates as empty text, giving "::name".
                        dataRow1["name"] = dataRow["ClassOrFunctionName"] + "::" + dataRow["name"];
                    }
                    else
                    {
                        dataRow1["name"] = "::" + dataRow["name"];
                    }

                    string maxlen = m_DebuggerXMLDocReader.GetAttribute("maxlen");
                    int imaxlen;
                    // An empty maxlen becomes null, while a missing one reaches
                    // Convert.ToInt32(null), which returns 0.
                    if (maxlen != string.Empty)
                    {
                        imaxlen = Convert.ToInt32(maxlen);
                        dataRow1["maxlen"] = imaxlen;
                    }
                    else
                    {
                        dataRow1["maxlen"] = System.DBNull.Value;
                    }

                    string typename = m_DebuggerXMLDocReader.GetAttribute("typename");
                    if (typename != string.Empty)
                    {
                        dataRow1["typename"] = typename;
                    }
                    else
                    {
                        dataRow1["typename"] = System.DBNull.Value;
                    }
                    m_ArrayVariableDetails.Rows.Add(dataRow1);
                    // Stops on the first item that is not itself an array; that item's typename is
                    // the element type.
                    if (typename == null || !typename.Equals("Array"))
                        break;
                    // Looks forward in document order for the next ArrayItem, which is taken as
                    // the next dimension.
                    m_DebuggerXMLDocReader.ReadToFollowing("ArrayItem");
                }
            }
        }

        /*--------------------------------------------------------------------------
         * called when populating the instruction tables
         * reads the data in the element and saves it in the datatable
         * ------------------------------------------------------------------------*/
        private void AddInstructionDetailsRow()
        {
            // Adds one instruction row and opens a nested block for the variables read before this
            // instr element ends.
            System.Data.DataRow dataRow = m_InstructionDetails.NewRow();
            System.Data.DataColumnCollection dataColumnCollection;
            dataColumnCollection = m_InstructionDetails.Columns;
            foreach (DataColumn col in dataColumnCollection)
            {
                if (m_DebuggerXMLDocReader.GetAttribute(col.ColumnName) != null)
                {
                    dataRow[col] = m_DebuggerXMLDocReader.GetAttribute(col.ColumnName);
                }
                else
                {
                    dataRow[col] = System.DBNull.Value;
                }
            }
            // Outside any function, MethodName keeps its copied attribute or DBNull. Inside a
            // class, the class name prefixes the function name.
            if (m_FunctionName != null)
            {
                if (m_ClassName != null)
                {
                    dataRow["MethodName"] = m_ClassName + "::" + m_FunctionName;
                }
                else
                {
                    dataRow["MethodName"] = m_FunctionName;
                }
            }
            // The function's source file takes priority over the instruction's own SrcFile
            // attribute.
            if (m_SrcFile != null)
            {
                if (GlobalProperties.UseLikeOperator != true)
                {
                    m_SrcFile = m_SrcFile.ToLower();
                }
                dataRow["SrcFile"] = m_SrcFile;
            }
            else
            {
                // Instructions outside functions that have no SrcFile get an empty string.
                if(dataRow["SrcFile"] == System.DBNull.Value)
                {
                    dataRow["SrcFile"] = "";
                }
            }
            if (BlockInfo != null)
            {
                // The current range is saved before it is narrowed, and the matching end element
                // pops it.
                BlockInfo.Push(new TBlockInfo(BlockStartAddr, BlockEndAddr));
                try
                {
                    // Uses the same inclusive arithmetic as for functions. If CodeAddress or
                    // CodeSize is missing, the cast fails and the exception is swallowed; when
                    // only CodeSize is missing, the start has already moved.
                    BlockStartAddr = (int)dataRow["CodeAddress"];
                    BlockEndAddr = BlockStartAddr + ((int)dataRow["CodeSize"] - 1);
                }
                catch (Exception )
                {
                    
                }
            }
            // The row is added after the block change, which only affects variables read later.
            m_InstructionDetails.Rows.Add(dataRow);
        }
        #endregion
        #endregion

        #region interface functions

        #region function info related functions
        /*--------------------------------------------------------------------------
        * called when the pgobj requests the corresponding function details given
        * an application pc value.
        * 
        * if multiple rows are returned, pgobj uses the values as follows :
        * N - Nth function body
        * 0 - pc outside any function body
        * -1 - pc inside more than one function body, unable to determine innermost
        * 
        * pgobj always uses only the first value to find out if the current statement is 
        * a method start
        * ------------------------------------------------------------------------*/
        public GlobalProperties.FunctionInfo[] GetFunctionDetails(int appPC)
        {
            // Returns every method whose code range covers the PC, in the shape the callers use.
            GlobalProperties.FunctionInfo[] fInfo;            
            DataRow[] returnrows;
            string filterString;
            try
            {
                //get the function/method details given the start and end addresses for that method
                filterString = "CodeAddress<=" + appPC + " AND CodeAddress+CodeSize>" + appPC;
                
                // The filter is a half-open range: for CodeAddress 256 and CodeSize 64, PCs 256
                // through 319 match and 320 does not. Rows with a null CodeAddress or CodeSize
                // never match. Nested or overlapping ranges give several rows, which Select
                // without a sort order returns in the order they were added.
                returnrows = this.m_MethodDetails.Select(filterString);
                if(returnrows == null)
                {
                    return null;
                }
                /* map this to the global file info structure and the functioninfo structure
                 * to be used by the proxy
                 * */
                
                fInfo = new GlobalProperties.FunctionInfo[returnrows.Length];
                // An empty match gives a zero-length array, which
                // CheckForContextValidityOfVariable treats as a PC outside any function.
                for (int i = 0; i < returnrows.Length; i++)
                {
                    // Each cast needs the column present; a DBNull in a matched row throws
                    // InvalidCastException to the caller.
                    fInfo[i].CodeAddress = (int)returnrows[i]["CodeAddress"];
                    fInfo[i].CodeSize = (int)returnrows[i]["CodeSize"];
                    fInfo[i].address = (int)returnrows[i]["address"];
                    fInfo[i].ClassName = (string)returnrows[i]["ClassName"];
                    fInfo[i].RetType = (String)returnrows[i]["RetType"];
                    fInfo[i].FileName = (string)returnrows[i]["SrcFile"];
                    fInfo[i].Name = (string)returnrows[i]["name"];
                }
                return fInfo;
            }
            catch
            {
                throw;
            }
        }
        #endregion

        #region instruction related functions
        /*--------------------------------------------------------------------------
        * given the application pc, called to determining the corresponding
        * source line in the file.
        * ------------------------------------------------------------------------*/
        public int GetSourceLine(int appPC, out string mname)
        {
            // Stays empty until a usable row is found, and the loop below stops once it changes.
            mname = string.Empty;
            DataRow[] returnrows;
            int srcline;

            try
            {
                returnrows = this.m_InstructionDetails.Select("CodeAddress<=" + appPC + " AND CodeAddress+CodeSize >" + appPC);
                if (returnrows.Length == 0)
                {
                    // -1 means no instruction covers the PC.
                    return -1;
                }
                /* reason for this loop is for
                 * iterating over all the values returned above. Sometimes the first value may not return 
                 * the required 
                 * */
                srcline = -1;
                // Scans matches from the most recently added backwards, so nested instructions,
                // added after those enclosing them, are preferred, and takes the first row with
                // both mname and SrcRow. If none has both, the result is -1 with mname empty.
                for (int k = returnrows.Length - 1; mname.Equals(string.Empty) && k >= 0; k--)
                {
                    if (returnrows[k]["mname"] != System.DBNull.Value && returnrows[k]["SrcRow"] != System.DBNull.Value)
                    {
                        mname = (string)returnrows[k]["mname"];
                        srcline = (int)returnrows[k]["SrcRow"];
                    }
                }
                return srcline;
            }
            catch
            {
                throw;
            }
        }
        /* given the application pc, called to determing the corresponding
         * source line number in the file.
         * */
        public GlobalProperties.SourceLineInstructionInfo GetSourceLineFromPC(int appPC)
        {
            // SrcRow 0 in the returned struct means no line was found, and the loop runs until it
            // becomes nonzero.
            GlobalProperties.SourceLineInstructionInfo srcInfo;
            srcInfo = new GlobalProperties.SourceLineInstructionInfo();
            DataRow[] returnrows = m_InstructionDetails.Select("CodeAddress<="+ appPC+" AND CodeAddress+CodeSize >"+appPC);
            int i;
            // Scans from the latest matching row backwards, as GetSourceLine does.
            for (i = returnrows.Length - 1; srcInfo.SrcRow == 0 && i >= 0; i--)
            {
                if (returnrows[0]["SrcFile"] != System.DBNull.Value)
                {
                    try
                    {

                        srcInfo.SrcFileName = (string)returnrows[i]["SrcFile"];
                        srcInfo.CodeAddress = (int)returnrows[i]["CodeAddress"];
                        srcInfo.CodeSize = (int)returnrows[i]["CodeSize"];
                        srcInfo.SrcRow = (int)returnrows[i]["SrcRow"];
                        srcInfo.MethodName = (String)returnrows[i]["MethodName"];
                    }
                    catch (Exception )
                    {
                        // A failed cast, such as a DBNull MethodName after SrcRow was set, resets
                        // SrcRow so the loop tries the previous row. Fields already assigned keep
                        // their values.
                        srcInfo.SrcRow = 0;
                    }
                }
            }
            // With no covering instruction the struct comes back with its default values.
            return srcInfo;
        }
        /* given a source row number, called to find out the corresponding
         * code address to break at
         * ------------------------------------------------------------------------*/
        public GlobalProperties.SourceLineInstructionInfo GetSourceLineInstructionInfo(int sourceLineNo, string fileName)
        {
            GlobalProperties.SourceLineInstructionInfo srcInfo;
            srcInfo = new GlobalProperties.SourceLineInstructionInfo();
            DataRow[] returnrows;
            int i;
            // In LIKE mode this matches rows whose stored SrcFile ends with the given name, so
            // "main.c" matches a stored path ending in "\main.c"; the table compares ignoring
            // case.
            if (GlobalProperties.UseLikeOperator == true)
            {
                returnrows = m_InstructionDetails.Select("SrcRow=" + sourceLineNo + " AND SrcFile LIKE '*" + EscapeFilterValue(fileName) + "'");
                if (returnrows.Length == 0)
                {
                    // Reverse fallback: the given path ends with the stored name, as when a full
                    // path is passed but only "main.c" was stored.
                    returnrows = m_InstructionDetails.Select("SrcRow=" + sourceLineNo + " AND ('" + EscapeFilterValue(fileName) + "' LIKE '*'+SrcFile)");
                }
            }
            else
            {
                // Exact match against the lowercased name, to line up with the lowercasing done
                // while parsing.
                returnrows = m_InstructionDetails.Select("SrcRow=" + sourceLineNo + " AND SrcFile='" + EscapeFilterValue(fileName.ToLower()) + "'");
            }
            if(returnrows.Length >= 1)
            {
                // Only the first matching row is used; with several instructions on the line, that
                // is the earliest added.
                i = 0;
                {
                    try
                    {
                        srcInfo.SrcFileName = (string)returnrows[i]["SrcFile"];
                        srcInfo.CodeAddress = (int)returnrows[i]["CodeAddress"];
                        srcInfo.CodeSize = (int)returnrows[i]["CodeSize"];
                        srcInfo.SrcRow = (int)returnrows[i]["SrcRow"];
                    }
                    catch (Exception )
                    {
                        // A DBNull in a cast column turns the result into not found.
                        srcInfo.SrcRow = 0;
                    }
                }
            }
           
            return srcInfo;
            
        }
        #endregion

        #region Variable Info related functions

        /*---------------------------------------------------------------------------
         * gets the function parameters given an app pc
         * ------------------------------------------------------------------------*/
        
        public GlobalProperties.VariableInfo[] GetFunctionParameters(int AppPC)
        {    
            // Each call replaces the shared list, so the field holds only this call's rows
            // afterwards.
            variableInfoList = new List<GlobalProperties.VariableInfo>();
            // Parameters whose function range contains the PC, inclusive at both ends.
            DataRow[] returnrows = this.m_VariableDetails.Select("Type=" + ((int)ScopeType.pvar).ToString() + " AND ValidFrom<=" + AppPC + " AND ValidTo>=" + AppPC);
            foreach (DataRow row in returnrows)
            {
                GlobalProperties.VariableInfo variableInfo = new GlobalProperties.VariableInfo();
                this.LoadVarInfo(ref variableInfo, row);
                // Zero-size entries are dropped unless their type is bit, and entries named super
                // are left out; GetClassFields uses super to pull in base-class fields.
                if ((variableInfo.ByteSize > 0 || variableInfo.TypeName == "bit") && variableInfo.Name != "super")
                {
                    this.variableInfoList.Add(variableInfo);
                }
            }
            return this.variableInfoList.ToArray();
        }
        /*------------------------------------------------------------------------
         * called by the pgobj to get all the local variables for the
         * corresponding function given the app pc.
         * ------------------------------------------------------------------------*/
        
        public GlobalProperties.VariableInfo[] GetLocalVariables(int AppPC)
        {
            variableInfoList = new List<GlobalProperties.VariableInfo>();
            // Locals whose block range contains the PC, so variables of blocks that do not contain
            // it are excluded.
            DataRow[] returnrows = this.m_VariableDetails.Select("Type=" + ((int)ScopeType.var).ToString() + " AND ValidFrom<=" + AppPC + " AND ValidTo>=" + AppPC);
            foreach (DataRow row in returnrows)
            {
                GlobalProperties.VariableInfo variableInfo = new GlobalProperties.VariableInfo();
                this.LoadVarInfo(ref variableInfo, row);
                if ((variableInfo.ByteSize > 0 || variableInfo.TypeName == "bit") && variableInfo.Name != "super")
                {
                    this.variableInfoList.Add(variableInfo);
                }
            }
            return this.variableInfoList.ToArray();
        }

        /*---------------------------------------------------------------------------
         * called to get the class variables for the current function
         * ------------------------------------------------------------------------*/
       
        public GlobalProperties.VariableInfo[] GetClassVariables(int AppPC)
        {
            variableInfoList = new List<GlobalProperties.VariableInfo>();
            // Selects instance variables by Type under the same inclusive PC range test as the
            // other scope queries.
            DataRow[] returnrows = m_VariableDetails.Select("Type=" + ((int)ScopeType.ivar) + " AND ValidFrom<=" + AppPC + " AND ValidTo>=" + AppPC);
            foreach (DataRow row in returnrows)
            {
                GlobalProperties.VariableInfo variableInfo = new GlobalProperties.VariableInfo();
                LoadVarInfo(ref variableInfo, row);
                if ((variableInfo.ByteSize > 0 || variableInfo.TypeName == "bit") && variableInfo.Name != "super")
                {
                    variableInfoList.Add(variableInfo);
                }
            }
            return variableInfoList.ToArray();
        }
        /*---------------------------------------------------------------------------
         * called to get the global variables for the currrent file
         * ------------------------------------------------------------------------*/

        public GlobalProperties.VariableInfo[] GetGlobalVariables(int AppPC)
        {
            variableInfoList = new List<GlobalProperties.VariableInfo>();
            // Selects the three global memory kinds by their Type values.
            DataRow[] returnrows = m_VariableDetails.Select("Type=" + ((int)ScopeType.gvar_ram) + " OR Type=" + ((int)ScopeType.gvar_rom) + " OR Type=" + ((int)ScopeType.gvar_e2p) + "  AND ValidFrom<=" + AppPC + " AND ValidTo>=" + AppPC);
            foreach (DataRow row in returnrows)
            {
                GlobalProperties.VariableInfo variableInfo = new GlobalProperties.VariableInfo();
                LoadVarInfo(ref variableInfo, row);
                if ((variableInfo.ByteSize > 0 || variableInfo.TypeName == "bit") && variableInfo.Name != "super")
                {
                    variableInfoList.Add(variableInfo);
                }
            }
            return variableInfoList.ToArray();
        }

        /*--------------------------------------------------------------------------
         * called by the pgobj to get the individual variable details given a variable
         * name and valid AppPC value
         * ------------------------------------------------------------------------*/
        public GlobalProperties.VariableInfo GetVarInfo(string varName, int AppPC)
        {
            GlobalProperties.VariableInfo variableInfo;
            variableInfo = new GlobalProperties.VariableInfo();
            string filter;
            DataRow[] returnrows;
            int value;
            DataRow returnrow;

            // The same name in several scopes can match at one PC.
            filter = "name = '" + EscapeFilterValue(varName) + "' AND ValidFrom<=" + AppPC + " AND ValidTo>=" + AppPC;
            returnrows = m_VariableDetails.Select(filter);
            // Keeps the row with the narrowest range, which is the innermost scope. At PC 262, a
            // local with 260..267 (width 8) beats a parameter with 256..319 (width 64) and a
            // global with the fixed wide range. The global's width still stays below int.MaxValue,
            // so it is chosen when it is the only match, and ties keep the first row.
            value = int.MaxValue;
            returnrow = null;
            foreach (DataRow row in returnrows)
            {
                int checkValue = (int)(row["ValidTo"]) - (int)(row["ValidFrom"]) + 1;
                if (checkValue < value)
                {
                    returnrow = row;
                    value = checkValue;
                }
            }
            // With no match the VariableInfo returns with its fields left at their defaults.
            if (returnrow != null)
            {
                LoadVarInfo(ref variableInfo, returnrow);
            }
            return variableInfo;            
        }
        /*--------------------------------------------------------------------------
         * called to copy the row values from DataRow to 
         * VariableInfo structure
         * ------------------------------------------------------------------------*/
        
        private void LoadVarInfo(ref GlobalProperties.VariableInfo variableInfo, DataRow ValidRow)
        {
            // Requires name, typename, Type, address and ByteSize to be non-null; a DBNull fails
            // the cast and the exception reaches the query's caller.
            variableInfo.Name = (string)ValidRow["name"];
            variableInfo.TypeName = (string)ValidRow["typename"];
            variableInfo.Type = (int)ValidRow["Type"];
            variableInfo.Address = (int)ValidRow["address"];
            variableInfo.ByteSize = (int)ValidRow["ByteSize"];  
            // Every loaded variable starts without an array index.
            variableInfo.ArrayIndex = INVALID_VALUE;          

            // Only the three global kinds map to distinct memory types; parameters, locals and all
            // other kinds use the stack memory type.
            if (variableInfo.Type == (int)ScopeType.gvar_e2p)
                variableInfo.MemType = AllaNex.MemoryType.NVM_MEME2P;
            else if (variableInfo.Type == (int)ScopeType.gvar_ram)
                variableInfo.MemType = AllaNex.MemoryType.NVM_MEMRAM;
            else if (variableInfo.Type == (int)ScopeType.gvar_rom)
                variableInfo.MemType = AllaNex.MemoryType.NVM_MEMCONST;
            else if (variableInfo.Type == (int)ScopeType.pvar)
                variableInfo.MemType = AllaNex.MemoryType.NVM_MEMSTACK;
            else if (variableInfo.Type == (int)ScopeType.var)
                variableInfo.MemType = AllaNex.MemoryType.NVM_MEMSTACK;
            else
                variableInfo.MemType = AllaNex.MemoryType.NVM_MEMSTACK;

            // A missing bit offset means 0.
            if (ValidRow["bitoffset"] != System.DBNull.Value)
            {
                variableInfo.bitoffset = (short)ValidRow["bitoffset"];
            }
            else
            {
                variableInfo.bitoffset = 0;
            }

            // The owner name becomes ClassName, or empty when absent, which lets GetArrayInfo
            // build the "::name" key.
            if (ValidRow["ClassOrFunctionName"] != System.DBNull.Value)
            {
                variableInfo.ClassName = (string)ValidRow["ClassOrFunctionName"];
            }
            else
            {
                variableInfo.ClassName = string.Empty;
            }

            // IsReference is always set during parsing, so the conversion receives a bool.
            variableInfo.IsReference = Convert.ToBoolean(ValidRow["IsReference"]);
            if (variableInfo.IsReference == true)
            {
                variableInfo.RefByteSize = Convert.ToInt32(ValidRow["RefByteSize"]);
            }
            else
            {
                variableInfo.RefByteSize = 0;
            }
        }
        #endregion

        #region class & method info related functions
         /*-------------------------------------------------------------------------
         * 
         * returns the class info structure for the input
         * string class name
         * 
         *------------------------------------------------------------------------*/
        public GlobalProperties.ClassInfo GetClassInfo(string className)
        {
            // Uses the first row with that name. No match makes tableRows[0] throw
            // IndexOutOfRangeException, and a DBNull in any column read fails its cast.
            DataRow[] tableRows = m_ClassDetails.Select("name = '" + className + "'");
            GlobalProperties.ClassInfo classInfo = new GlobalProperties.ClassInfo();
            classInfo.Name = (string)tableRows[0]["name"];
            classInfo.Address = (int)tableRows[0]["address"];
            classInfo.ByteSize = (int)tableRows[0]["ByteSize"];
            classInfo.CodeAddress = (int)tableRows[0]["CodeAddress"];
            classInfo.CodeSize = (int)tableRows[0]["CodeSize"];
            classInfo.SrcFile = (string)tableRows[0]["SrcFile"];
            return classInfo;
        }

        #endregion

        #region Data type related functions
        /*--------------------------------------------------------------------------
         * called to get a variable info structure given the variable name and the
         * current function
         * ------------------------------------------------------------------------*/
        public GlobalProperties.VariableInfo CheckForVariableValidity(string varName, string functionName)
        {
            // Resolves a name for a function: a row owned by functionName wins, then the first
            // global row, else an empty result.
            GlobalProperties.VariableInfo variableInfo;
            variableInfo = new GlobalProperties.VariableInfo();

            try
            {
                int count = 0;
                int gVarIndex = INVALID_VALUE;
                //get the filter string
                string filterString = "name='" + EscapeFilterValue(varName) + "'";
                // Matches the name in every scope; owner and range are not part of the filter.
                DataRow[] tableRows = this.m_VariableDetails.Select(filterString);
                
                // With several matches, remembers the index of the first global row.
                if (tableRows.Length > 1)
                {
                    foreach (DataRow tableRow in tableRows)
                    {
                        if ((int)tableRow["Type"] == (int)ScopeType.gvar_rom || (int)tableRow["Type"] == (int)ScopeType.gvar_ram || (int)tableRow["Type"] == (int)ScopeType.gvar_e2p)
                        {
                            gVarIndex = count;
                            break;
                        }
                        count++;
                    }
                }
                // No row: an empty Name marks not found. Type gvar_ram is 0, the same as a real
                // RAM global, so callers must test Name.
                if (tableRows.Length == 0)
                {
                    variableInfo.Name = string.Empty;
                    variableInfo.TypeName = string.Empty;
                    variableInfo.Address = 0;
                    variableInfo.ByteSize = 0;
                    variableInfo.Type = (int)ScopeType.gvar_ram;
                    variableInfo.CodeAddress = 0;
                    variableInfo.CodeSize = 0;
                    variableInfo.ClassName = string.Empty;
                    variableInfo.IsReference = false;
                    variableInfo.RefByteSize = 0;
                    variableInfo.ArrayIndex = INVALID_VALUE;
                    return variableInfo;
                }
                else
                {
                    count = 0;
                    // With a single match, count stays 0, so that row is returned whatever its
                    // owner.
                    if (tableRows.Length > 1)
                    {
                        foreach (DataRow tableRow in tableRows)
                        {
                            // Stops at the first row owned by functionName; count equals the row
                            // count when no row is.
                            if ((tableRow["ClassOrFunctionName"] != System.DBNull.Value) && functionName.Equals((string)tableRow["ClassOrFunctionName"]))
                            {
                                break;
                            }
                            count++;
                        }
                    }
                    // Several matches, none owned by functionName and no global.
                    if ((tableRows.Length == count) && (gVarIndex == INVALID_VALUE))
                    {
                        variableInfo.Name = string.Empty;
                        variableInfo.TypeName = string.Empty;
                        variableInfo.Address = 0;
                        variableInfo.ByteSize = 0;
                        variableInfo.Type = (int)ScopeType.gvar_ram;
                        variableInfo.CodeAddress = 0;
                        variableInfo.CodeSize = 0;
                        variableInfo.ClassName = string.Empty;
                        variableInfo.IsReference = false;
                        variableInfo.RefByteSize = 0;
                        variableInfo.ArrayIndex = INVALID_VALUE;
                        return variableInfo;
                    }                    
                    else
                    {
                        // Example: rows [local of f, global]. Asking for function f gives count 0,
                        // the local; asking for h gives count 2, replaced by gVarIndex 1, the
                        // global.
                        if (tableRows.Length == count)
                        {
                            count = gVarIndex;
                        }

                        variableInfo.Name = varName;
                        variableInfo.TypeName = (string)tableRows[count]["typename"];
                        variableInfo.Type = (int)tableRows[count]["Type"];
                        variableInfo.Address = (int)tableRows[count]["address"];
                        variableInfo.ByteSize = (int)tableRows[count]["ByteSize"];
                        variableInfo.ArrayIndex = INVALID_VALUE;
                        // Without its own CodeAddress or CodeSize, the address and byte size are
                        // used in their place.
                        if (tableRows[count]["CodeAddress"] != System.DBNull.Value)
                        {
                            variableInfo.CodeAddress = (int)tableRows[count]["CodeAddress"];
                        }
                        else
                        {
                            variableInfo.CodeAddress = variableInfo.Address;
                        }
                        if (tableRows[count]["CodeSize"] != System.DBNull.Value)
                        {
                            variableInfo.CodeSize = (int)tableRows[count]["CodeSize"];
                        }
                        else
                        {
                            variableInfo.CodeSize = variableInfo.ByteSize;
                        }
                        if (tableRows[count]["ClassOrFunctionName"] != System.DBNull.Value)
                        {
                            variableInfo.ClassName = (string)tableRows[count]["ClassOrFunctionName"];
                        }
                        else
                        {
                            variableInfo.ClassName = string.Empty;
                        }
                        //populate the reference related data
                        variableInfo.IsReference = Convert.ToBoolean(tableRows[count]["IsReference"]);
                        if (variableInfo.IsReference == true)
                        {
                            variableInfo.RefByteSize = Convert.ToInt32(tableRows[count]["RefByteSize"]);
                        }
                        else
                        {
                            variableInfo.RefByteSize = 0;
                        }
                    }
                }
            }
            catch
            {
                    throw;
            }
            return variableInfo;
        }

        /*--------------------------------------------------------------------------
         * called to check if variable context is valid for the current 
         * 
         * this variable is local & belongs to a particular function
         * ------------------------------------------------------------------------*/
        
        public bool CheckForContextValidityOfVariable(GlobalProperties.VariableInfo variableInfo, int appPC)
        {
            // Looked up before the scope check, even for globals, so its exceptions reach the
            // caller either way.
            GlobalProperties.FunctionInfo[] fInfo = GetFunctionDetails(appPC);
            if (variableInfo.Type == (int)ScopeType.gvar_rom || variableInfo.Type == (int)ScopeType.gvar_ram || variableInfo.Type == (int)ScopeType.gvar_e2p)
            {
                // Globals are valid at every PC.
                return true;
            }
            else
            {                
                if (fInfo.Length == 0)
                {
                    // PC outside every function, so no local can be in context.
                    return false;
                }
                // Only the first method covering the PC is compared; the variable's owner must
                // equal that method's plain name.
                if (variableInfo.ClassName.Equals(fInfo[0].Name))
                {
                    return true;
                }
            }
            return false;
        }


        public virtual XmlHandler GetBaseXmlHandler()
        {
            // Returns this instance itself.
            return this;
        }

        /*--------------------------------------------------------------------------
         * called to check if type is a class or a user defined function
         * ------------------------------------------------------------------------*/
        public bool CheckVariableTypeIsClass(string typeName)
        {
            // Types that GlobalProperties.IsBasicDataType accepts are never classes. Otherwise a
            // linear scan compares names with string Equals, which is case-sensitive whatever the
            // table's setting.
            DataRow[] classRows = m_ClassDetails.Select();
            if (GlobalProperties.IsBasicDataType(typeName))
            {
                return false;
            }
            else
            {
                foreach (DataRow tableRow in classRows)
                {
                    if (tableRow["name"].Equals(typeName))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /*--------------------------------------------------------------------------
         * gets the VariableInfo structures for all variables of a particular class
         * ------------------------------------------------------------------------*/
        public GlobalProperties.VariableInfo[] GetClassFields(string typeName)
        {
            // Collects fields whose owner equals typeName and expands super entries into the
            // fields of the named base type.
            variableInfoList = new List<GlobalProperties.VariableInfo>();
            DataRow[] returnrows = this.m_VariableDetails.Select("ClassOrFunctionName = '" + typeName + "'");
            foreach (DataRow row in returnrows)
            {
                GlobalProperties.VariableInfo variableInfo = new GlobalProperties.VariableInfo();
                LoadVarInfo(ref variableInfo, row);
                // Same size filter as the scope queries, but super entries pass through to be
                // expanded.
                if ((variableInfo.ByteSize > 0 || variableInfo.TypeName == "bit"))
                {
                    if(variableInfo.Name == "super")
                    {
                        // The recursive call replaces variableInfoList with a new list. The outer
                        // list is therefore held here, the base fields appended to it, and the
                        // field pointed back at it. Base fields land where the super row sits
                        // among this class's rows.
                        List<GlobalProperties.VariableInfo> fieldList = variableInfoList;
                        fieldList.AddRange(GetClassFields(variableInfo.TypeName));
                        variableInfoList = fieldList;
                    }
                    else
                    {
                        variableInfoList.Add(variableInfo);
                    }
                }
            }
            return variableInfoList.ToArray();
        }

        /*--------------------------------------------------------------------------
        * gets the properties details for a variable that is of type class
        * ------------------------------------------------------------------------*/
        public GlobalProperties.VariableInfo[] GetVariableDetailsForClass(string typeName)
        {
            // Starts a fresh list that the recursive helper fills.
            variableInfoList = new List<GlobalProperties.VariableInfo>();
            PopulateVariableDetailsList(typeName);
            GlobalProperties.VariableInfo[] varInfoArray = variableInfoList.ToArray();
            return varInfoArray;
        }

        /*--------------------------------------------------------------------------
         * called to populate the individual variables
         * ------------------------------------------------------------------------*/
        private void PopulateVariableDetailsList(string typeName)
        {
            //filter all variables that belong to the input class name
            DataRow[] returnrows = m_VariableDetails.Select("ClassOrFunctionName = '" + typeName + "'");
            // Holds each member's type so class-typed members can be expanded.
            string localTypeName;
            GlobalProperties.VariableInfo localVariableInfo;
            GlobalProperties.ClassInfo classInfo;
            // A type that owns no variables adds nothing.
            if (returnrows.Length == 0)
            {
                return;
            }
            foreach (DataRow tableRow in returnrows)
            {
                localTypeName = (string)tableRow["typename"];
                // A member whose type is a class is not added itself. Its class's members are
                // added in its place, recursively, giving a flat list.
                if (CheckVariableTypeIsClass(localTypeName))
                {
                    /* get the details for the variables of this element*/
                    PopulateVariableDetailsList(localTypeName);
                }
                else
                {
                    localVariableInfo = new GlobalProperties.VariableInfo();
                    //save the details of the variable into an struct
                    if (tableRow["address"] != System.DBNull.Value)
                    {
                        localVariableInfo.Address = (int)tableRow["address"];
                    }
                    if (tableRow["bitoffset"] != System.DBNull.Value)
                    {
                        localVariableInfo.bitoffset = (short)tableRow["bitoffset"];
                    }
                    if (tableRow["ByteSize"] != System.DBNull.Value)
                    {
                        localVariableInfo.ByteSize = (int)tableRow["ByteSize"];
                    }
                    if (tableRow["ClassOrFunctionName"] != System.DBNull.Value)
                    {
                        localVariableInfo.ClassName = (string)tableRow["ClassOrFunctionName"];
                    }
                    // The owner must name a class row, since GetClassInfo throws otherwise; its
                    // CodeAddress is the base for members without their own.
                    classInfo = GetClassInfo(localVariableInfo.ClassName);
                    if (tableRow["CodeAddress"] != System.DBNull.Value)
                    {
                        localVariableInfo.CodeAddress = (int)tableRow["CodeAddress"];
                    }
                    else
                    {
                        // A class at CodeAddress 512 with a member at address 4 gives 516.
                        localVariableInfo.CodeAddress = classInfo.CodeAddress + localVariableInfo.Address;
                    }
                    if (tableRow["CodeSize"] != System.DBNull.Value)
                    {
                        localVariableInfo.CodeSize = (int)tableRow["codeSize"];
                    }
                    else
                    {
                        // Without a CodeSize, the byte size is used.
                        localVariableInfo.CodeSize = localVariableInfo.ByteSize;
                    }
                    if (tableRow["name"] != System.DBNull.Value)
                    {
                        localVariableInfo.Name = (string)tableRow["name"];
                    }
                    if (tableRow["Type"] != System.DBNull.Value)
                    {
                        localVariableInfo.Type = (int)tableRow["Type"];
                    }
                    if (tableRow["typename"] != System.DBNull.Value)
                    {
                        localVariableInfo.TypeName = (string)tableRow["typename"];
                    }
                    // Members from this expansion never carry an array index.
                    localVariableInfo.ArrayIndex = INVALID_VALUE;
                    #region reference related data
                    {
                        if (tableRow["IsReference"] != System.DBNull.Value)
                        {
                            localVariableInfo.IsReference = (bool)tableRow["IsReference"];
                        }
                        if (tableRow["RefByteSize"] != System.DBNull.Value)
                        {
                            localVariableInfo.RefByteSize = (int)tableRow["RefByteSize"];
                        }
                        else
                        {
                            // A non-reference member reports a reference size of 0.
                            localVariableInfo.RefByteSize = 0;
                        }
                    }
                    #endregion
                    // Appended to the shared list that GetVariableDetailsForClass turns into its
                    // result.
                    variableInfoList.Add(localVariableInfo);
                }
            }
        }
        /*--------------------------------------------------------------------------
         * called to clear all records from all datatables
         * ------------------------------------------------------------------------*/

        public void ClearAllTables()
        {
            //close the reader just in case
            if (m_DebuggerXMLDocReader != null)
            {
                // Closes the reader if a load was ever started.
                m_DebuggerXMLDocReader.Close();
            }
            //clear all tables
            m_InstructionDetails.Clear();
            // Only rows are removed; column definitions stay, so the object can load another file.
            m_VariableDetails.Clear();
            m_MethodDetails.Clear();
            m_ClassDetails.Clear();
            m_ArrayVariableDetails.Clear();
            // Defines are cleared too, so a later LoadXmlFile can add the same names without a
            // duplicate-key error.
            DefineList.Clear();
            // Resets the parse context so a following load does not inherit names from the
            // previous file.
            m_sourceFileName = string.Empty;
            m_ClassName = null;
            m_FunctionName = string.Empty;
            m_SrcFile = string.Empty;
            
        }
        

      

        /// <summary>
        /// Rebuilds the "ClassName::Name" key under which the dimension rows were stored.
        /// </summary>
        public GlobalProperties.ArrayVariableInfo GetArrayInfo(GlobalProperties.VariableInfo arrayVariable)
        {
            GlobalProperties.ArrayVariableInfo arrayInfo;
            arrayInfo = new GlobalProperties.ArrayVariableInfo();

            DataRow[] filterRows = m_ArrayVariableDetails.Select("name='" + arrayVariable.ClassName + "::" + arrayVariable.Name + "'");
            // Unknown array: empty names and no dimensions.
            if (filterRows.Length == 0)
            {
                arrayInfo.Name = string.Empty;
                arrayInfo.TypeName = string.Empty;
                arrayInfo.NoOfDimensions = 0;
                arrayInfo.DimensionSizeArray = null;
                return arrayInfo;
            }
            // Example for rows (Array, 3) and (int, 4): NoOfDimensions is 2, DimensionSizeArray is
            // [3, 4], and TypeName is "int" from the last row. Row order follows insertion, which
            // is dimension order.
            arrayInfo.Name = (string)filterRows[0]["name"];
            arrayInfo.NoOfDimensions = filterRows.Length;
            arrayInfo.TypeName = (string)filterRows[filterRows.Length - 1]["typename"];
            arrayInfo.DimensionSizeArray = new int[filterRows.Length];            
            for (int i = 0; i < filterRows.Length; i++)
            {
                arrayInfo.DimensionSizeArray[i] = Convert.ToInt32(filterRows[i]["maxlen"]);
            }
            return arrayInfo;
        }
        #endregion
        #endregion
    }
}
