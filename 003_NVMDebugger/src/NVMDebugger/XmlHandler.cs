/*
 * Parses a debugger XML description of a compiled program into in-memory DataTables of classes,
 * methods, variables, array dimensions and instructions, then answers lookups by program counter,
 * source line, name or class. LoadXmlFile streams the document with an XmlTextReader, and
 * ProcessElement and ProcessEndElement dispatch on element names. Between elements, fields hold
 * the current class, function, source file and nested instruction block, so each new row inherits
 * its enclosing context. Each variable row gets a ValidFrom/ValidTo address range from that
 * context, and the query methods later compare it with a program counter. LoadXmlFile must fill
 * the tables before any query, and ClearAllTables empties them before another load.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Windows.Forms;
using System.Xml;

using NVMDebugger;

namespace NVMDebugger
{
    /// <summary>
    /// Holds both the parse state and the result tables. The public query methods reuse the
    /// variableInfoList field as their result buffer, so each list-returning call replaces whatever
    /// list an earlier call had filled.
    /// </summary>
    public class XmlHandler
    {

        #region Private Members

        /// <summary>
        /// Returned by GetSourceLine when no instruction row covers the requested program counter,
        /// or when none of the covering rows carries both a method name and a source row.
        /// </summary>
        private const int INVALID_VALUE = -1;
        /// <summary>
        /// Open only during LoadXmlFile. It is closed in that method's finally block and closed
        /// again by ClearAllTables if a reference is still held.
        /// </summary>
        private XmlTextReader m_DebuggerXMLDocReader;
        /// <summary>
        /// Holds one row per instr element. Its case sensitivity follows
        /// GlobalProperties.UseLikeOperator at construction time, which governs how the source-file
        /// filters in GetSourceLineInstructionInfo compare names.
        /// </summary>
        private DataTable m_InstructionDetails;
        private DataTable m_VariableDetails;
        private DataTable m_MethodDetails;
        private DataTable m_ArrayVariableDetails;
        private DataTable m_ClassDetails;
        /// <summary>
        /// Scratch reference, reassigned for every column while the constructor builds the table
        /// schemas.
        /// </summary>
        private DataColumn m_DataColumn;
        /// <summary>
        /// Name attribute of the enclosing class element, or null outside a class. It qualifies
        /// instruction MethodName values and supplies ClassOrFunctionName for class-level variables
        /// and the ClassName of meth rows.
        /// </summary>
        private string m_ClassName;
        /// <summary>
        /// SrcFile of the most recent namespace or class element. It is lowercased unless
        /// UseLikeOperator is set, and a method without its own SrcFile attribute falls back to it.
        /// </summary>
        private string m_sourceFileName;
        private string m_FunctionName;
        /// <summary>
        /// Source file of the function being parsed. AddInstructionDetailsRow copies it onto each
        /// instruction row inside that function.
        /// </summary>
        private string m_SrcFile;
        /// <summary>
        /// Inclusive code range of the current function. For example, CodeAddress 0x100 with
        /// CodeSize 0x20 gives 0x100..0x11F. Parameter rows take this range as their validity
        /// window.
        /// </summary>
        private int FunctionStartAddr;
        private int FunctionEndAddr;

        /// <summary>
        /// Inclusive code range of the innermost open instr element, or of the function when no
        /// instr is open. Local var rows take their validity window from this range.
        /// </summary>
        private int BlockStartAddr;
        private int BlockEndAddr;

        /// <summary>
        /// Stack of the enclosing block ranges. Each instr start pushes the current range and each
        /// instr end pops it back. AddMethodDetailsRow creates a fresh stack, so it stays null
        /// until the first funct or meth element, and instr elements before that point neither push
        /// nor pop.
        /// </summary>
        private Stack<TBlockInfo> BlockInfo;
        /// <summary>
        /// Set to true by the constructor and by each class start, and set to false at a class end.
        /// A function end does not touch it.
        /// </summary>
        private bool m_IsInClass;
        /// <summary>
        /// True between the start and end of a funct or meth element. Together with m_IsInClass, it
        /// decides the owner name stored on variables.
        /// </summary>
        private bool m_IsInFunction;
        /// <summary>
        /// Shared result buffer for the list-returning queries. GetClassFields saves and restores
        /// it around its recursive call because the nested call reassigns it.
        /// </summary>
        private List<GlobalProperties.VariableInfo> variableInfoList;

        #endregion Private members

        #region Public members

        /// <summary>
        /// Directory of the loaded file, with a trailing backslash. LoadXmlFile sets it.
        /// </summary>
        public string SrcPath;
        public int TaskID = 2;
        /// <summary>
        /// Maps each define element's name attribute to its text content. Dictionary.Add throws
        /// ArgumentException on a repeated name, and that exception aborts LoadXmlFile.
        /// </summary>
        public Dictionary<string, string> DefineList = new Dictionary<string, string>();
        #endregion Public members

        //Constructor
        public XmlHandler()
        {
            // With this initial value, variables that appear before any class element follow the
            // class branch in AddVariableDetailsRow, where m_ClassName is still null.
            m_IsInClass = true;
            m_InstructionDetails = new DataTable();
            // When UseLikeOperator is set, Select comparisons on this table, including LIKE,
            // ignore case. Otherwise they are case-sensitive, and file names are lowercased both
            // when stored and when queried so that the two sides match.
            if (GlobalProperties.UseLikeOperator) m_InstructionDetails.CaseSensitive = false;
            else m_InstructionDetails.CaseSensitive = true;

            // Locale governs culture-dependent comparisons of string values inside Select filter
            // expressions.
            m_InstructionDetails.Locale = System.Globalization.CultureInfo.CurrentCulture;

            // Most column names double as XML attribute names. The Add...Row methods copy any
            // attribute whose name equals a column name, and DataRow converts the text to the
            // column type. Text that cannot be converted to the column's type makes the assignment
            // throw.
            m_DataColumn = new DataColumn("mname");
            m_DataColumn.DataType = Type.GetType("System.String");
            m_InstructionDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new DataColumn("CodeAddress");
            m_DataColumn.DataType = Type.GetType("System.Int32");
            m_InstructionDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new DataColumn("CodeSize");
            m_DataColumn.DataType = Type.GetType("System.Int32");
            m_InstructionDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new DataColumn("SrcRow");
            m_DataColumn.DataType = Type.GetType("System.Int32");
            m_InstructionDetails.Columns.Add(m_DataColumn);

            // MethodName and SrcFile are filled from the parse context in
            // AddInstructionDetailsRow, and can override whatever the attribute supplied.
            m_DataColumn = new DataColumn("MethodName");
            m_DataColumn.DataType = Type.GetType("System.String");
            m_InstructionDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new DataColumn("SrcFile");
            m_DataColumn.DataType = Type.GetType("System.String");
            m_InstructionDetails.Columns.Add(m_DataColumn);

            // Holds one row per funct or meth element. CodeAddress and CodeSize define the
            // half-open range [CodeAddress, CodeAddress+CodeSize) that GetFunctionDetails matches
            // against a program counter.
            m_MethodDetails = new DataTable();
            m_MethodDetails.Locale = System.Globalization.CultureInfo.CurrentCulture;
            m_MethodDetails.CaseSensitive = true;

            m_DataColumn = new DataColumn("name");
            m_DataColumn.DataType = Type.GetType("System.String");
            m_MethodDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new DataColumn("RetType");
            m_DataColumn.DataType = Type.GetType("System.String");
            m_MethodDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new DataColumn("ParameterCount");
            m_DataColumn.DataType = Type.GetType("System.Int32");
            m_MethodDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new DataColumn("ByteSize");
            m_DataColumn.DataType = Type.GetType("System.Int32");
            m_MethodDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new DataColumn("address");
            m_DataColumn.DataType = Type.GetType("System.Int32");
            m_MethodDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new DataColumn("CodeAddress");
            m_DataColumn.DataType = Type.GetType("System.Int32");
            m_MethodDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new DataColumn("CodeSize");
            m_DataColumn.DataType = Type.GetType("System.Int32");
            m_MethodDetails.Columns.Add(m_DataColumn);

            // Holds a MethodType value: Function for funct elements and Method for meth elements.
            m_DataColumn = new DataColumn("Type");
            m_DataColumn.DataType = Type.GetType("System.Int32");
            m_MethodDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new DataColumn("SrcFile");
            m_DataColumn.DataType = Type.GetType("System.String");
            m_MethodDetails.Columns.Add(m_DataColumn);

            // Holds the enclosing class name for meth rows and an empty string for funct rows.
            m_DataColumn = new DataColumn("ClassName");
            m_DataColumn.DataType = Type.GetType("System.String");
            m_MethodDetails.Columns.Add(m_DataColumn);



            // Holds one row per var, ivar, pvar or gvar element. Type holds a ScopeType value, and
            // ValidFrom..ValidTo is the inclusive code range in which the variable is visible.
            m_VariableDetails = new DataTable();
            m_VariableDetails.Locale = System.Globalization.CultureInfo.CurrentCulture;
            m_VariableDetails.CaseSensitive = true;

            m_DataColumn = new DataColumn("name");
            m_DataColumn.DataType = Type.GetType("System.String");
            m_VariableDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new DataColumn("typename");
            m_DataColumn.DataType = Type.GetType("System.String");
            m_VariableDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new DataColumn("address");
            m_DataColumn.DataType = Type.GetType("System.Int32");
            m_VariableDetails.Columns.Add(m_DataColumn);

            // Holds a bit position within the variable's storage. LoadVarInfo reads a missing
            // value as 0.
            m_DataColumn = new DataColumn("bitoffset");
            m_DataColumn.DataType = Type.GetType("System.Int16");
            m_VariableDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new DataColumn("ByteSize");
            m_DataColumn.DataType = Type.GetType("System.Int32");
            m_VariableDetails.Columns.Add(m_DataColumn);

            // Holds the owner name: the function for locals and parameters, or the class for
            // instance fields. GetClassFields and PopulateVariableDetailsList select on this
            // column to find a class's fields.
            m_DataColumn = new DataColumn("ClassOrFunctionName");
            m_DataColumn.DataType = Type.GetType("System.String");
            m_VariableDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new DataColumn("CodeAddress");
            m_DataColumn.DataType = Type.GetType("System.Int32");
            m_VariableDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new DataColumn("Type");
            m_DataColumn.DataType = Type.GetType("System.Int32");
            m_VariableDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new DataColumn("CodeSize");
            m_DataColumn.DataType = Type.GetType("System.Int32");
            m_VariableDetails.Columns.Add(m_DataColumn);

            // IsReference and RefByteSize come from the reference attribute of the variable's type
            // child, not from the variable element itself.
            m_DataColumn = new DataColumn("IsReference");
            m_DataColumn.DataType = Type.GetType("System.Boolean");
            m_VariableDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new DataColumn("RefByteSize");
            m_DataColumn.DataType = Type.GetType("System.Int32");
            m_VariableDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new DataColumn("ValidFrom");
            m_DataColumn.DataType = Type.GetType("System.Int32");
            m_VariableDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new DataColumn("ValidTo");
            m_DataColumn.DataType = Type.GetType("System.Int32");
            m_VariableDetails.Columns.Add(m_DataColumn);

            // Holds one row per class element. GetClassInfo reads a class row's CodeAddress as the
            // base address for fields that lack their own CodeAddress.
            m_ClassDetails = new DataTable();
            m_ClassDetails.Locale = System.Globalization.CultureInfo.CurrentCulture;
            m_ClassDetails.CaseSensitive = true;

            m_DataColumn = new DataColumn("name");
            m_DataColumn.DataType = Type.GetType("System.String");
            m_ClassDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new DataColumn("address");
            m_DataColumn.DataType = Type.GetType("System.Int32");
            m_ClassDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new DataColumn("CodeAddress");
            m_DataColumn.DataType = Type.GetType("System.Int32");
            m_ClassDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new DataColumn("CodeSize");
            m_DataColumn.DataType = Type.GetType("System.Int32");
            m_ClassDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new DataColumn("SrcFile");
            m_DataColumn.DataType = Type.GetType("System.String");
            m_ClassDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new DataColumn("ByteSize");
            m_DataColumn.DataType = Type.GetType("System.Int32");
            m_ClassDetails.Columns.Add(m_DataColumn);

            // Holds one row per array dimension. Every row of one array shares the qualified name
            // "Owner::variable", and the rows appear in nesting order, outermost dimension first.
            m_ArrayVariableDetails = new DataTable();
            m_ArrayVariableDetails.Locale = System.Globalization.CultureInfo.CurrentCulture;
            m_ArrayVariableDetails.CaseSensitive = true;

            m_DataColumn = new DataColumn("name");
            m_DataColumn.DataType = Type.GetType("System.String");
            m_ArrayVariableDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new DataColumn("maxlen");
            m_DataColumn.DataType = Type.GetType("System.Int32");
            m_ArrayVariableDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new DataColumn("typename");
            m_DataColumn.DataType = Type.GetType("System.String");
            m_ArrayVariableDetails.Columns.Add(m_DataColumn);

            m_DataColumn = new DataColumn("reference");
            m_DataColumn.DataType = Type.GetType("System.Int32");
            m_ArrayVariableDetails.Columns.Add(m_DataColumn);
        }

        /// <summary>
        /// Resolves the path, records SrcPath and parses the whole document into the tables. It
        /// returns true when parsing finishes, and any failure propagates as an exception.
        /// </summary>
        public bool LoadXmlFile(string fileName)
        {
            //Test the existence of the file
            if (!File.Exists(fileName))
            {
                //Test this only if it is not an absolute path
                //Also check the file in the working directory
                if (!File.Exists(GlobalProperties.WorkingDirectory + "\\" + fileName))
                {
                    // The name is tried first as given and then relative to
                    // GlobalProperties.WorkingDirectory. The method throws only when both attempts
                    // miss.
                    throw new InvalidArgumentsException("File specified does not exist.");
                }
                else
                {
                    fileName = GlobalProperties.WorkingDirectory + "\\" + fileName;
                }

            }
            // GetDirectoryName returns an empty string for a bare file name found in the current
            // directory. In that case the working directory is used instead, for example
            // "prog.xml" gives WorkingDirectory + "\".
            SrcPath = Path.GetDirectoryName(fileName);

            if (SrcPath != null && SrcPath != "")
                SrcPath = Path.GetFullPath(Path.GetDirectoryName(fileName)) + "\\";
            else
                SrcPath = GlobalProperties.WorkingDirectory + "\\";

            m_DebuggerXMLDocReader = new XmlTextReader(fileName);

            try
            {
            // Setting GlobalProperties.QuitApp stops parsing early. Rows added before the stop
            // remain in the tables.
            while (m_DebuggerXMLDocReader.Read() && !GlobalProperties.QuitApp)
            {
                switch (m_DebuggerXMLDocReader.NodeType)
                {
                    case XmlNodeType.Element:
                        ProcessElement();
                        // Self-closing elements produce no EndElement node, so end processing runs
                        // here instead. ProcessElement may already have moved the reader, to a
                        // type child for variables and methods, so this check applies to whatever
                        // node the reader now sits on.
                        if (m_DebuggerXMLDocReader.IsEmptyElement) ProcessEndElement();
                        break;
                    // Text and attribute nodes are ignored because element handlers read their
                    // attributes with GetAttribute, and read define text with ReadString.
                    case XmlNodeType.Text:
                        break;
                    case XmlNodeType.EndElement:
                        ProcessEndElement();
                        break;
                    case XmlNodeType.Attribute:
                        break;
                }

            }
            }
            finally
            {
                // Runs even when a row handler rethrows, so the file handle is released on parse
                // errors.
                m_DebuggerXMLDocReader.Close();
            }
            return true;
        }

        /// <summary>
        /// Undoes the context that the matching start element set up. A class end clears the class
        /// name, a function end clears the function name and source file, and an instr end restores
        /// the enclosing block range.
        /// </summary>
        private void ProcessEndElement()
        {
            if (m_DebuggerXMLDocReader.Name.Equals("class"))
            {
                m_ClassName = null;
                m_IsInClass = false;
            }
            else if (m_DebuggerXMLDocReader.Name.Equals("funct") ||
                m_DebuggerXMLDocReader.Name.Equals("meth"))
            {
                m_FunctionName = null;
                m_SrcFile = null;
                m_IsInFunction = false;
            }
            else if (m_DebuggerXMLDocReader.Name.Equals("instr") && BlockInfo != null)
            {
                // Each instr start pushed exactly one entry while the stack existed, so this pop
                // restores the range that enclosed the closing instruction. Nested instr elements
                // therefore unwind in order.
                TBlockInfo t = BlockInfo.Pop();
                BlockStartAddr = t.BlockStartAddr;
                BlockEndAddr = t.BlockEndAddr;
            }
        }

        /// <summary>
        /// Writes the variable, class, method and instruction tables to the console, one line per
        /// row in the form "column:value~column:value~". The array dimension table is not printed.
        /// </summary>
        public void PrintAllTables()
        {
            string tempStr = string.Empty;
            Console.WriteLine();
            Console.WriteLine("All variables are : ");

            DataRow[] variableRows = m_VariableDetails.Select();
            DataColumnCollection columns = m_VariableDetails.Columns;

            foreach (DataRow row in variableRows)
            {
                foreach (DataColumn column in columns)
                {
                    tempStr += column.ColumnName + ":" + row[column] + "~";
                }
                Console.WriteLine(tempStr);
                tempStr = string.Empty;
            }

            Console.WriteLine();
            tempStr = string.Empty;
            Console.WriteLine("All Classes are: ");
            columns = m_ClassDetails.Columns;
            DataRow[] classRows = m_ClassDetails.Select();
            foreach (DataRow row in classRows)
            {
                foreach (DataColumn column in columns)
                {
                    tempStr += column.ColumnName + ":" + row[column] + "~";
                }
                Console.WriteLine(tempStr);
                tempStr = string.Empty;
            }
            Console.WriteLine();
            tempStr = string.Empty;
            Console.WriteLine("All methods are : ");
            columns = m_MethodDetails.Columns;
            DataRow[] methodRows = m_MethodDetails.Select();
            foreach (DataRow row in methodRows)
            {
                foreach (DataColumn column in columns)
                {
                    tempStr += column.ColumnName + ": " + row[column] + "~";
                }
                Console.WriteLine(tempStr);
                tempStr = string.Empty;
            }

            Console.WriteLine();
            tempStr = string.Empty;
            Console.WriteLine("All instructions are : ");
            columns = m_InstructionDetails.Columns;
            DataRow[] instructionRows = m_InstructionDetails.Select();
            foreach (DataRow row in instructionRows)
            {
                foreach (DataColumn column in columns)
                {
                    tempStr += column.ColumnName + ":" + row[column] + "~";
                }
                Console.WriteLine(tempStr);
                tempStr = string.Empty;
            }

        }

        /// <summary>
        /// Routes each start element to the handler that adds its row. funct, meth and class also
        /// set the context flags that AddVariableDetailsRow later reads.
        /// </summary>
        private void ProcessElement()
        {
            //Processing the class,function,variable items from the xml file
            switch (m_DebuggerXMLDocReader.Name)
            {
                case "class":
                    m_IsInClass = true;
                    AddClassDetailsRow();
                    break;
                // All four variable kinds share one handler, which tells them apart by reading the
                // reader's current element name.
                case "var":
                case "ivar":
                case "pvar":
                case "gvar":
                    AddVariableDetailsRow();
                    break;
                case "funct":
                case "meth":
                    m_IsInFunction = true;
                    AddMethodDetailsRow();
                    break;
                case "instr":
                    AddInstructionDetailsRow();
                    break;
                // A namespace element sets the fallback source file used by methods that have no
                // SrcFile attribute of their own.
                case "namespace":
                    m_sourceFileName = m_DebuggerXMLDocReader.GetAttribute("SrcFile");
                    if (m_sourceFileName != null && !(GlobalProperties.UseLikeOperator))
                        m_sourceFileName = m_sourceFileName.ToLower();
                    break;
                case "define":
                    AddDefineRow();
                    break;
            }
            return;
        }

        /// <summary>
        /// Stores one define element as a name-to-text pair in DefineList.
        /// </summary>
        private void AddDefineRow()
        {
            TDefineInfo def;

            def.name = m_DebuggerXMLDocReader.GetAttribute("name");
            // ReadString moves the reader past the element's text, so the main loop resumes after
            // this define's content.
            def.value = m_DebuggerXMLDocReader.ReadString();

            // A repeated define name makes Add throw, and the exception aborts the whole load.
            DefineList.Add(def.name, def.value);
        }

        /// <summary>
        /// Records a class element and makes it the current class context. Attributes without a
        /// matching column are ignored, and columns without a matching attribute get DBNull.
        /// </summary>
        private void AddClassDetailsRow()
        {
            try
            {
                // m_ClassName is set before the row is added so that the methods and variables
                // nested inside this class see the class name.
                m_ClassName = m_DebuggerXMLDocReader.GetAttribute("name");
                m_sourceFileName = m_DebuggerXMLDocReader.GetAttribute("SrcFile");
                if (m_sourceFileName != null && !(GlobalProperties.UseLikeOperator))
                    m_sourceFileName = m_sourceFileName.ToLower();

                DataRow classData = m_ClassDetails.NewRow();
                DataColumnCollection columns = m_ClassDetails.Columns;
                foreach (DataColumn column in columns)
                {
                    if (m_DebuggerXMLDocReader.GetAttribute(column.ColumnName) != null)
                        classData[column] = m_DebuggerXMLDocReader.GetAttribute(column.ColumnName);
                    else
                        classData[column] = DBNull.Value;
                }
                m_ClassDetails.Rows.Add(classData);
            }
            catch (Exception e)
            {
                // The exception is logged with the method name and then rethrown unchanged, so
                // LoadXmlFile stops and closes the reader.
                Console.WriteLine("AddClassDetailsRow " + e.Message);
                throw;
            }

        }

        /// <summary>
        /// Records a funct or meth element, sets up the function context (name, address range,
        /// block stack, source file), and then reads the return type from the next type element.
        /// </summary>
        private void AddMethodDetailsRow()
        {
            try
            {
                DataRow methodData = m_MethodDetails.NewRow();
                // SrcFile is captured before the copy loop so the code can tell whether the
                // element supplied its own source file or must fall back to m_sourceFileName.
                string tmp = m_DebuggerXMLDocReader.GetAttribute("SrcFile");

                DataColumnCollection columns = m_MethodDetails.Columns;
                foreach (DataColumn column in columns)
                {
                    if (m_DebuggerXMLDocReader.GetAttribute(column.ColumnName) != null)
                        methodData[column] = m_DebuggerXMLDocReader.GetAttribute(column.ColumnName);
                    else
                        methodData[column] = DBNull.Value;
                }
                // A missing name attribute leaves DBNull here, and the cast then throws. That
                // exception is logged by the outer catch and rethrown.
                m_FunctionName = (string)methodData["name"];
                try
                {
                    // Casting DBNull throws when CodeAddress or CodeSize is missing. The catch
                    // then sets the range to 1..0, which no ValidFrom<=pc<=ValidTo test can
                    // satisfy, so parameters of such a function never match a program counter.
                    FunctionStartAddr = (int)methodData["CodeAddress"];
                    FunctionEndAddr = FunctionStartAddr + (int)methodData["CodeSize"] - 1;
                }
                catch (Exception)
                {
                    FunctionStartAddr = 1;
                    FunctionEndAddr = 0;
                }
                // A fresh stack per function means block ranges never carry over from the previous
                // function.
                BlockInfo = new Stack<TBlockInfo>();

                // Until the first instr element opens, locals declared directly in the function
                // take the whole function range.
                BlockStartAddr = FunctionStartAddr;
                BlockEndAddr = FunctionEndAddr;

                // With no SrcFile of its own, the method inherits the namespace or class source
                // file. If that inherited value is null, ToLower throws, and the outer catch logs
                // and rethrows.
                if (tmp == null)
                {
                    if (!(GlobalProperties.UseLikeOperator))
                        methodData["SrcFile"] = m_sourceFileName.ToLower();
                    else
                        methodData["SrcFile"] = m_sourceFileName;
                }
                else
                {
                    if (!(GlobalProperties.UseLikeOperator))
                        tmp = tmp.ToLower();
                    methodData["SrcFile"] = tmp;
                }
                // The final, possibly lowercased, file name is kept so that every instruction row
                // of this function gets the same SrcFile.
                m_SrcFile = methodData["SrcFile"] as string;

                if (m_DebuggerXMLDocReader.Name.Equals("funct"))
                {
                    methodData["Type"] = MethodType.Function;
                    methodData["ClassName"] = string.Empty;
                }
                else
                {
                    methodData["Type"] = MethodType.Method;
                    methodData["ClassName"] = m_ClassName;
                }

                // ReadToFollowing moves the reader forward to the next type element anywhere after
                // this node, and that element's typename becomes the return type. The main loop
                // resumes from that position.
                m_DebuggerXMLDocReader.ReadToFollowing("type");
                methodData["RetType"] = m_DebuggerXMLDocReader.GetAttribute("typename");
                m_MethodDetails.Rows.Add(methodData);
            }
            catch (Exception e)
            {
                Console.WriteLine("Add method details row " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Records a variable element with its scope type and validity range, then reads its type
        /// child. When the type is an array, it also records one dimension row per nested
        /// ArrayItem.
        /// </summary>
        private void AddVariableDetailsRow()
        {
            DataRow varData = m_VariableDetails.NewRow();
            DataColumnCollection columns = m_VariableDetails.Columns;
            foreach (DataColumn column in columns)
            {
                if (m_DebuggerXMLDocReader.GetAttribute(column.ColumnName) != null)
                    varData[column] = m_DebuggerXMLDocReader.GetAttribute(column.ColumnName);
                else
                    varData[column] = DBNull.Value;
            }

            // Global variables are classified by their mem attribute. If mem is absent,
            // memType.Equals throws. Any value other than RAM, ROM or E2P leaves Type as DBNull.
            if (m_DebuggerXMLDocReader.Name.Equals("gvar"))
            {
                string memType = m_DebuggerXMLDocReader.GetAttribute("mem");
                if (memType.Equals("RAM"))
                    varData["Type"] = (int)ScopeType.gvar_ram;
                else if (memType.Equals("ROM"))
                    varData["Type"] = (int)ScopeType.gvar_rom;
                else if (memType.Equals("E2P"))
                    varData["Type"] = (int)ScopeType.gvar_e2p;

                // Globals get a range from 0 up to a fixed large bound, so any program counter in
                // that span finds them by ValidFrom/ValidTo.
                varData["ValidFrom"] = 0;
                varData["ValidTo"] = 2147483632;
            }
            else
            {
                // The function name wins whenever a function is open, so a local inside a class
                // method is owned by the method, not the class. Outside both, the owner stays
                // DBNull.
                if (m_IsInClass && m_IsInFunction)
                {
                    varData["ClassOrFunctionName"] = m_FunctionName;
                }
                else if (m_IsInClass)
                {
                    varData["ClassOrFunctionName"] = m_ClassName;
                }
                else if (m_IsInFunction)
                {
                    varData["ClassOrFunctionName"] = m_FunctionName;
                }

                // A local is valid within the innermost open block. For example, a block
                // 0x46d..0x481 with CodeAddress 0x470 gives ValidFrom 0x470 and ValidTo 0x481.
                if (m_DebuggerXMLDocReader.Name.Equals("var"))
                {
                    //Temporary Variables
                    varData["Type"] = (int)ScopeType.var;
                    varData["ValidFrom"] = BlockStartAddr;
                    varData["ValidTo"] = BlockEndAddr;

                    //Local Declaration  : File.nvm, line 7 : var bData : [0x46d-0x481]
                    if (varData["CodeAddress"] != DBNull.Value && (int)varData["CodeAddress"] > BlockStartAddr)
                    {
                        varData["ValidFrom"] = (int)varData["CodeAddress"];
                    }


                }
                else if (m_DebuggerXMLDocReader.Name.Equals("pvar"))
                {
                    //If Method or Function parameters
                    varData["Type"] = (int)ScopeType.pvar;
                    // Parameters are visible across the whole function's range.
                    varData["ValidFrom"] = FunctionStartAddr;
                    varData["ValidTo"] = FunctionEndAddr;
                }
                else if (m_DebuggerXMLDocReader.Name.Equals("ivar"))
                {
                    //If Instance level variables
                    varData["Type"] = (int)ScopeType.ivar;
                    // The range 1..0 is empty, so instance fields never match a program-counter
                    // filter. They are found instead by owner name through GetClassFields and
                    // PopulateVariableDetailsList.
                    varData["ValidFrom"] = 1;
                    varData["ValidTo"] = 0;
                }
            }
            //Declared Value :type declaration
            m_DebuggerXMLDocReader.ReadToFollowing("type");
            if (m_DebuggerXMLDocReader.GetAttribute("typename") != null)
                varData["typename"] = m_DebuggerXMLDocReader.GetAttribute("typename");
            else
                varData["typename"] = null;

            // A reference attribute marks the variable as a reference and gives its size.
            // Convert.ToInt32 throws on non-numeric text.
            if (m_DebuggerXMLDocReader.GetAttribute("reference") != null)
            {
                varData["IsReference"] = true;
                varData["RefByteSize"] = Convert.ToInt32(m_DebuggerXMLDocReader.GetAttribute("reference"));
            }
            else
            {
                varData["IsReference"] = false;
                varData["RefByteSize"] = DBNull.Value;
            }
            // The variable row is added before any dimension rows, and a failure while reading
            // dimensions leaves it in the table.
            m_VariableDetails.Rows.Add(varData);
            // The type element's typename decides whether the variable is an array. Only the exact
            // text "Array" counts.
            if ("Array".Equals(m_DebuggerXMLDocReader.GetAttribute("typename")))
            {
                //<ArrayItem typename="Array" maxlen="10" />
                m_DebuggerXMLDocReader.ReadToDescendant("ArrayItem");

                DataRow arrData;
                string attribute;
                int val;
                string attributeType;

                while (true)
                {
                    arrData = m_ArrayVariableDetails.NewRow();

                    // The qualified name built here is the key GetArrayInfo rebuilds from
                    // VariableInfo.ClassName + "::" + Name. For example, owner "Main" and variable
                    // "buf" give "Main::buf", and a variable with no owner gives "::buf".
                    if (m_IsInClass || m_IsInFunction)
                        arrData["name"] = varData["ClassOrFunctionName"] + "::" + varData["name"];
                    else
                        arrData["name"] = "::" + varData["name"];

                    attribute = m_DebuggerXMLDocReader.GetAttribute("maxlen");
                    // GetAttribute returns null, not an empty string, for a missing attribute, and
                    // Convert.ToInt32(null) yields 0. A missing maxlen is therefore stored as 0,
                    // and only an explicitly empty value becomes DBNull.
                    if (attribute != string.Empty)
                    {
                        val = Convert.ToInt32(attribute);
                        arrData["maxlen"] = val;
                    }
                    else
                    {
                        arrData["maxlen"] = DBNull.Value;
                    }

                    attributeType = m_DebuggerXMLDocReader.GetAttribute("typename");
                    if (attributeType != string.Empty)
                    {
                        arrData["typename"] = attributeType;
                    }
                    else
                    {
                        arrData["typename"] = DBNull.Value;
                    }

                    attribute = m_DebuggerXMLDocReader.GetAttribute("reference");
                    // Works the same way as maxlen: a missing reference converts to 0, and an
                    // explicitly empty value is also stored as 0.
                    if (attribute != string.Empty)
                    {
                        val = Convert.ToInt32(attribute);
                        arrData["reference"] = val;
                    }
                    else
                    {
                        arrData["reference"] = 0;
                    }

                    m_ArrayVariableDetails.Rows.Add(arrData);

                    // An item whose typename is "Array" has another dimension nested below it. For
                    // example, int[3][4] yields items (Array, 3) and (int, 4), giving two rows.
                    // The loop ends at the first non-array item.
                    if (attributeType != null && attributeType.Equals("Array"))
                    {
                        // ReadToFollowing finds the next ArrayItem anywhere after the current
                        // node, so the dimension chain is read in document order.
                        m_DebuggerXMLDocReader.ReadToFollowing("ArrayItem");
                    }
                    else
                    {
                        break;
                    }
                }

            }
        }

        /// <summary>
        /// Records an instr element, stamps it with the current method name and source file, and
        /// opens it as the new innermost block for local-variable ranges.
        /// </summary>
        private void AddInstructionDetailsRow()
        {
            DataRow instructionData = m_InstructionDetails.NewRow();
            DataColumnCollection columns = m_InstructionDetails.Columns;
            foreach (DataColumn column in columns)
            {
                if (m_DebuggerXMLDocReader.GetAttribute(column.ColumnName) != null)
                    instructionData[column] = m_DebuggerXMLDocReader.GetAttribute(column.ColumnName);
                else
                    instructionData[column] = DBNull.Value;
            }

            //Assign the MethodName
            if (m_FunctionName != null)
            {
                // Method names are qualified as "Class::function" inside a class, for example
                // "Motor::Start", and left bare otherwise.
                if (m_ClassName != null)
                    instructionData["MethodName"] = m_ClassName + "::" + m_FunctionName;
                else
                    instructionData["MethodName"] = m_FunctionName;
            }

            //Assign the Source File name
            if (m_SrcFile != null)
            {
                // m_SrcFile was already lowercased when the method row was built, so lowercasing
                // it again leaves it unchanged.
                if (!(GlobalProperties.UseLikeOperator))
                    m_SrcFile = m_SrcFile.ToLower();
                instructionData["SrcFile"] = m_SrcFile;
            }
            else if (instructionData["SrcFile"] == DBNull.Value)
                instructionData["SrcFile"] = "";

            // The enclosing range is pushed before this instruction's range becomes current. The
            // matching end element pops it, so nested instructions narrow the block and closing
            // them widens it again.
            if (BlockInfo != null)
            {
                BlockInfo.Push(new TBlockInfo(BlockStartAddr, BlockEndAddr));
                // The empty catch covers a missing CodeAddress or CodeSize. The enclosing range
                // then stays current, but the push has still happened, so the later pop remains
                // balanced.
                try
                {
                    BlockStartAddr = (int)instructionData["CodeAddress"];
                    BlockEndAddr = BlockStartAddr + (int)instructionData["CodeSize"] - 1;
                }
                catch (Exception)
                {
                }

            }
            m_InstructionDetails.Rows.Add(instructionData);
        }

        /// <summary>
        /// Doubles single quotes so a value can sit inside a quoted DataTable filter literal. For
        /// example, a'b becomes a''b.
        /// </summary>
        private static string EscapeFilterValue(string value)
        {
            if (value == null) return null;
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Wraps the LIKE wildcard and bracket characters in square brackets so they match
        /// literally, and doubles single quotes. For example, x*y becomes x[*]y.
        /// </summary>
        private static string EscapeLikeValue(string value)
        {
            if (value == null) return null;
            System.Text.StringBuilder escaped = new System.Text.StringBuilder();
            foreach (char c in value)
            {
                if (c == '*' || c == '%' || c == '[' || c == ']')
                    escaped.Append('[').Append(c).Append(']');
                else if (c == '\'')
                    escaped.Append("''");
                else
                    escaped.Append(c);
            }
            return escaped.ToString();
        }

        /// <summary>
        /// Finds the method rows whose half-open range [CodeAddress, CodeAddress+CodeSize) contains
        /// the program counter. With CodeAddress 0x100 and CodeSize 0x20, pc 0x11F matches but
        /// 0x120 does not. Rows lacking CodeAddress evaluate to null in the filter and never match.
        /// </summary>
        public GlobalProperties.FunctionInfo[] GetFunctionDetails(int appPC)
        {
            try
            {
                GlobalProperties.FunctionInfo[] ReturnList;
                string selectSrcRowString = "CodeAddress<=" + appPC +
                    " AND CodeAddress+CodeSize>" + appPC;
                DataRow[] dataRowArray = m_MethodDetails.Select(selectSrcRowString);

                if (dataRowArray == null)
                {
                    return null;
                }
                else
                {
                    // One FunctionInfo is produced per matching row. Nested or overlapping method
                    // ranges can yield several entries.
                    ReturnList = new GlobalProperties.FunctionInfo[dataRowArray.Length];
                    for (int i = 0; i < dataRowArray.Length; i++)
                    {
                        ReturnList[i].CodeAddress = (int)dataRowArray[i]["CodeAddress"];
                        ReturnList[i].CodeSize = (int)dataRowArray[i]["CodeSize"];
                        ReturnList[i].address = (int)dataRowArray[i]["address"];
                        ReturnList[i].ClassName = (string)dataRowArray[i]["ClassName"];
                        ReturnList[i].RetType = (string)dataRowArray[i]["RetType"];
                        ReturnList[i].FileName = (string)dataRowArray[i]["SrcFile"];
                        ReturnList[i].Name = (string)dataRowArray[i]["name"];
                    }
                    return ReturnList;
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Maps a program counter to a source row and sets mname from the covering instruction
        /// rows. The rows are scanned from last to first, and the scan stops at the first row that
        /// has both mname and SrcRow.
        /// </summary>
        public int GetSourceLine(int appPC, out string mname)
        {
            mname = string.Empty;
            try
            {
                DataRow[] dataRowArray = m_InstructionDetails.Select("CodeAddress<=" + appPC +
                        " AND CodeAddress+CodeSize >" + appPC);
                int tSourceLine = INVALID_VALUE;
                if (dataRowArray.Length == 0)
                {
                    // No covering instruction means INVALID_VALUE (-1) is returned and mname stays
                    // empty.
                    return INVALID_VALUE;
                }
                else
                {
                    // The loop ends as soon as mname becomes non-empty. If no row has both fields,
                    // the result is INVALID_VALUE and mname stays empty.
                    for (int i = dataRowArray.Length - 1; mname.Equals(string.Empty) && (i >= 0); i--)
                    {
                        if (dataRowArray[i]["mname"] != DBNull.Value &&
                            dataRowArray[i]["SrcRow"] != DBNull.Value)
                        {
                            mname = (string)dataRowArray[i]["mname"];
                            tSourceLine = (int)dataRowArray[i]["SrcRow"];
                        }
                    }
                    return tSourceLine;
                }
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Returns source file, address, size, row and method of an instruction covering the
        /// program counter. The covering rows are scanned from last to first until SrcRow becomes
        /// non-zero, and a default result with SrcRow 0 means nothing was found.
        /// </summary>
        public GlobalProperties.SourceLineInstructionInfo GetSourceLineFromPC(int appPC)
        {
            GlobalProperties.SourceLineInstructionInfo returnData = new GlobalProperties.SourceLineInstructionInfo();

            DataRow[] dataRowArray = m_InstructionDetails.Select("CodeAddress<=" + appPC +
                   " AND CodeAddress+CodeSize >" + appPC);

            for (int i = dataRowArray.Length - 1; (returnData.SrcRow == 0) && i >= 0; i--)
            {
                if (dataRowArray[0]["SrcFile"] != DBNull.Value)
                {
                    // A failed cast, for example a DBNull SrcRow or MethodName, resets SrcRow to 0
                    // so the scan moves on to an earlier row. Fields already assigned in that pass
                    // keep their values.
                    try
                    {
                        returnData.SrcFileName = (string)dataRowArray[i]["SrcFile"];
                        returnData.CodeAddress = (int)dataRowArray[i]["CodeAddress"];
                        returnData.CodeSize = (int)dataRowArray[i]["CodeSize"];
                        returnData.SrcRow = (int)dataRowArray[i]["SrcRow"];
                        returnData.MethodName = (string)dataRowArray[i]["MethodName"];
                    }
                    catch (Exception)
                    {
                        returnData.SrcRow = 0;
                    }
                }
            }

            return returnData;
        }


        /// <summary>
        /// Finds an instruction for a source line in a file. The result has SrcRow 0 when no row
        /// matches or when a needed field fails to cast.
        /// </summary>
        public GlobalProperties.SourceLineInstructionInfo GetSourceLineInstructionInfo(int sourceLineNo, string fileName)
        {
            GlobalProperties.SourceLineInstructionInfo returnData;
            returnData = new GlobalProperties.SourceLineInstructionInfo();
            DataRow[] matchingRows;

            if (GlobalProperties.UseLikeOperator)
            {
                // In LIKE mode, stored paths that end with the given name match
                // case-insensitively. For example, a query for "main.nvm" matches the stored
                // "c:\proj\main.nvm".
                matchingRows = m_InstructionDetails.Select("SrcRow=" + sourceLineNo + " AND SrcFile LIKE " + "'*" + EscapeLikeValue(fileName) + "'");

                if (matchingRows.Length == 0)
                {
                    // This fallback reverses the test, so a stored short name matches a longer
                    // query path. For example, the stored "main.nvm" matches the query
                    // "c:\proj\main.nvm" because the stored value becomes the pattern.
                    matchingRows = m_InstructionDetails.Select("SrcRow=" + sourceLineNo + " AND ('" + EscapeFilterValue(fileName)
                        + "' LIKE '*'+SrcFile)");
                }
            }
            else
            {
                // Without LIKE mode, the query name is lowercased and compared exactly, matching
                // the lowercased names stored during parsing.
                matchingRows = m_InstructionDetails.Select("SrcRow=" + sourceLineNo
                    + " AND SrcFile='" + EscapeFilterValue(fileName.ToLower()) + "'");

            }

            // When several instructions share the line, the row at index 0 of the matches is used.
            if (matchingRows.Length >= 1)
            {
                int index = 0;
                try
                {
                    returnData.SrcFileName = (string)matchingRows[index]["SrcFile"];
                    returnData.CodeAddress = (int)matchingRows[index]["CodeAddress"];
                    returnData.CodeSize = (int)matchingRows[index]["CodeSize"];
                    returnData.SrcRow = (int)matchingRows[index]["SrcRow"];
                    returnData.MethodName = matchingRows[index]["MethodName"] as string;
                }
                catch (Exception)
                {
                    // SrcRow is reset to 0, the same value a default result carries when nothing
                    // matched.
                    returnData.SrcRow = 0;
                }
            }
            return returnData;
        }

        //Functions

        public GlobalProperties.VariableInfo[] GetFunctionParameters(int AppPC)
        {
            // Collects the parameters valid at the program counter. Both range ends are inclusive,
            // so with a function range 0x100..0x11F, pc 0x11F still includes the parameters.
            variableInfoList = new List<GlobalProperties.VariableInfo>();

            GlobalProperties.VariableInfo variableInfo;
            DataRow[] ValidRows = m_VariableDetails.Select("Type=" + ((int)ScopeType.pvar).ToString()
                + " AND ValidFrom<=" + AppPC + " AND ValidTo>=" + AppPC);

            foreach (DataRow ValidRow in ValidRows)
            {
                variableInfo = new GlobalProperties.VariableInfo();
                LoadVarInfo(ref variableInfo, ValidRow);

                // Entries with zero or negative size are dropped unless their type is "bit", which
                // is kept even with size 0.
                if (variableInfo.ByteSize > 0 || variableInfo.TypeName == "bit")
                {
                    // Entries named "super" are skipped in these scope lists. GetClassFields
                    // expands them into the base class's fields instead.
                    if (variableInfo.Name == "super")
                    {
                    }
                    else
                        variableInfoList.Add(variableInfo);
                }
            }
            return variableInfoList.ToArray();

        }

        /// <summary>
        /// Collects the locals whose block range contains the program counter. With nested blocks,
        /// locals from every enclosing block that covers the program counter are returned together.
        /// </summary>
        public GlobalProperties.VariableInfo[] GetLocalVariables(int AppPC)
        {
            variableInfoList = new List<GlobalProperties.VariableInfo>();

            GlobalProperties.VariableInfo variableInfo;
            DataRow[] ValidRows = m_VariableDetails.Select("Type=" + ((int)ScopeType.var).ToString()
                + " AND ValidFrom<=" + AppPC + " AND ValidTo>=" + AppPC);

            foreach (DataRow ValidRow in ValidRows)
            {
                variableInfo = new GlobalProperties.VariableInfo();
                LoadVarInfo(ref variableInfo, ValidRow);

                if (variableInfo.ByteSize > 0 || variableInfo.TypeName == "bit")
                {
                    if (variableInfo.Name == "super")
                    {
                    }
                    else variableInfoList.Add(variableInfo);
                }
            }
            return variableInfoList.ToArray();
        }

        /// <summary>
        /// Selects instance fields by program-counter range. Because the parser stores them with
        /// the empty range 1..0, this filter finds rows only if they were stored with some other
        /// range.
        /// </summary>
        public GlobalProperties.VariableInfo[] GetClassVariables(int AppPC)
        {
            variableInfoList = new List<GlobalProperties.VariableInfo>();

            GlobalProperties.VariableInfo variableInfo;
            DataRow[] ValidRows = m_VariableDetails.Select("Type=" + ((int)ScopeType.ivar).ToString()
                + " AND ValidFrom<=" + AppPC + " AND ValidTo>=" + AppPC);

            foreach (DataRow ValidRow in ValidRows)
            {
                variableInfo = new GlobalProperties.VariableInfo();
                LoadVarInfo(ref variableInfo, ValidRow);

                if (variableInfo.ByteSize > 0 || variableInfo.TypeName == "bit")
                {
                    if (variableInfo.Name == "super")
                    {

                    }
                    else variableInfoList.Add(variableInfo);
                }
            }
            return variableInfoList.ToArray();
        }


        /// <summary>
        /// Selects variables of the three global scope types. The parser gives these a range from 0
        /// to a fixed large bound, and the same size and "super" filtering as the other scope lists
        /// applies.
        /// </summary>
        public GlobalProperties.VariableInfo[] GetGlobalVariables(int AppPC)
        {
            variableInfoList = new List<GlobalProperties.VariableInfo>();

            GlobalProperties.VariableInfo variableInfo;
            DataRow[] ValidRows = m_VariableDetails.Select("Type=" + ((int)ScopeType.gvar_ram).ToString()
                + " OR Type=" + ((int)ScopeType.gvar_rom).ToString()
                + " OR Type=" + ((int)ScopeType.gvar_e2p).ToString()
                + " AND ValidFrom<=" + AppPC + " AND ValidTo>=" + AppPC);

            foreach (DataRow ValidRow in ValidRows)
            {
                variableInfo = new GlobalProperties.VariableInfo();
                LoadVarInfo(ref variableInfo, ValidRow);

                if (variableInfo.ByteSize > 0 || variableInfo.TypeName == "bit")
                {
                    if (variableInfo.Name == "super")
                    {

                    }
                    else variableInfoList.Add(variableInfo);
                }
            }
            return variableInfoList.ToArray();
        }

        /// <summary>
        /// Resolves a name at a program counter to the innermost visible declaration. Among the
        /// rows whose range contains the program counter, the one with the smallest span wins.
        /// </summary>
        public GlobalProperties.VariableInfo GetVarInfo(string varName, int AppPC)
        {
            GlobalProperties.VariableInfo variableInfo = new GlobalProperties.VariableInfo();

            string selectString = "name = '" + EscapeFilterValue(varName) + "'" +
                                  " AND ValidFrom<=" + AppPC +
                                  " AND ValidTo>=" + AppPC;
            DataRow[] varDetailsArray = m_VariableDetails.Select(selectString);

            int minDist = Int32.MaxValue;
            DataRow relevantRow = null;

            foreach (DataRow ValidRow in varDetailsArray)
            {
                // Span is the inclusive range length. A local valid over 0x470..0x481 has span 18
                // and beats a global whose span covers almost the whole range, so inner
                // declarations shadow outer ones. When two spans tie, the first row is kept.
                int span = (int)ValidRow["ValidTo"] - (int)ValidRow["ValidFrom"] + 1;

                if (span < minDist)
                {
                    relevantRow = ValidRow;
                    minDist = span;
                }
            }

            // With no visible declaration, a default VariableInfo is returned.
            if (relevantRow != null)
            {
                LoadVarInfo(ref variableInfo, relevantRow);
            }

            return variableInfo;
        }

        /// <summary>
        /// Copies one variable row into a VariableInfo and derives its memory type from the scope
        /// type. Missing name, type, address or size values make the casts throw.
        /// </summary>
        private void LoadVarInfo(ref GlobalProperties.VariableInfo variableInfo, DataRow ValidRow)
        {
            variableInfo.Name = (string)ValidRow["name"];
            variableInfo.TypeName = (string)ValidRow["typename"];
            variableInfo.Type = (int)ValidRow["Type"];
            variableInfo.Address = (int)ValidRow["address"];
            variableInfo.ByteSize = (int)ValidRow["ByteSize"];
            // -1 here marks the value as not addressing an array element.
            variableInfo.ArrayIndex = -1;

            // Globals map to their own memory kinds by their mem attribute: E2P, RAM, or CONST for
            // ROM. Every other scope, including instance fields, is treated as stack memory.
            if (variableInfo.Type == (int)XmlHandler.ScopeType.gvar_e2p)
                variableInfo.MemType = MemoryType.NVM_MEME2P;
            else if (variableInfo.Type == (int)XmlHandler.ScopeType.gvar_ram)
                variableInfo.MemType = MemoryType.NVM_MEMRAM;
            else if (variableInfo.Type == (int)XmlHandler.ScopeType.gvar_rom)
                variableInfo.MemType = MemoryType.NVM_MEMCONST;
            else if (variableInfo.Type == (int)XmlHandler.ScopeType.pvar)
                variableInfo.MemType = MemoryType.NVM_MEMSTACK;
            else if (variableInfo.Type == (int)XmlHandler.ScopeType.@var)
                variableInfo.MemType = MemoryType.NVM_MEMSTACK;
            else
                variableInfo.MemType = MemoryType.NVM_MEMSTACK;

            if (ValidRow["bitoffset"] != DBNull.Value)
                variableInfo.bitoffset = (short)ValidRow["bitoffset"];
            else
                variableInfo.bitoffset = 0;

            if (ValidRow["ClassOrFunctionName"] != DBNull.Value)
            {
                variableInfo.ClassName = (string)ValidRow["ClassOrFunctionName"];
            }
            else
            {
                variableInfo.ClassName = string.Empty;
            }
            // The parser always stores IsReference as a bool, so this conversion receives a real
            // value. RefByteSize is read only for references.
            variableInfo.IsReference = Convert.ToBoolean(ValidRow["IsReference"]);
            if (variableInfo.IsReference)
            {
                variableInfo.RefByteSize = Convert.ToInt32(ValidRow["RefByteSize"]);
            }
            else
            {
                variableInfo.RefByteSize = 0;
            }
        }

        //Classes
        public GlobalProperties.ClassInfo GetClassInfo(string className)
        {
            // Looks up a class by exact name and builds its ClassInfo from the first match. No
            // match makes classRows[0] throw IndexOutOfRangeException, and a missing attribute
            // makes its cast throw.
            DataRow[] classRows = m_ClassDetails.Select("name = '" + EscapeFilterValue(className) + "'");
            return new GlobalProperties.ClassInfo()
            {
                Name = (string)classRows[0]["name"],
                Address = (int)classRows[0]["address"],
                ByteSize = (int)classRows[0]["ByteSize"],
                CodeAddress = (int)classRows[0]["CodeAddress"],
                CodeSize = (int)classRows[0]["CodeSize"],
                SrcFile = (string)classRows[0]["SrcFile"]
            };
        }

        /// <summary>
        /// Picks a declaration of varName for a function. A single declaration is returned whatever
        /// its scope. Among several, the one owned by functionName wins, then the first global.
        /// Otherwise an empty VariableInfo with ArrayIndex -1 results.
        /// </summary>
        public GlobalProperties.VariableInfo CheckForVariableValidity(string varName, string functionName)
        {
            GlobalProperties.VariableInfo variableInfo = new GlobalProperties.VariableInfo();
            try
            {
                DataRow[] dataRowArray;
                string selectString = "name='" + EscapeFilterValue(varName) + "'";

                dataRowArray = m_VariableDetails.Select(selectString);

                int classOrFunctionIndex = 0;
                int projectIndex = -1;

                //if more than one definition of this variable exists
                if (dataRowArray.Length > 1)
                {
                    // This loop records the index of the first global declaration, or leaves -1
                    // when none is found.
                    foreach (DataRow dr in dataRowArray)
                    {
                        if ((int)dr["Type"] == (int)XmlHandler.ScopeType.gvar_e2p
                            || (int)dr["Type"] == (int)XmlHandler.ScopeType.gvar_ram
                            || (int)dr["Type"] == (int)XmlHandler.ScopeType.gvar_rom)
                        {
                            projectIndex = classOrFunctionIndex;
                            break;
                        }
                        classOrFunctionIndex++;
                    }
                }

                if (dataRowArray.Length == 0)
                {
                    variableInfo.Name = string.Empty;
                    variableInfo.TypeName = string.Empty;
                    variableInfo.Address = 0;
                    variableInfo.ByteSize = 0;
                    variableInfo.Type = 0;
                    variableInfo.CodeAddress = 0;
                    variableInfo.CodeSize = 0;
                    variableInfo.ClassName = string.Empty;
                    variableInfo.IsReference = false;
                    variableInfo.RefByteSize = 0;
                    variableInfo.ArrayIndex = -1;
                }
                else
                {
                    // The index is reused to find the first declaration whose owner equals
                    // functionName. When no owner matches, the loop ends with the index equal to
                    // the row count.
                    classOrFunctionIndex = 0;

                    if (dataRowArray.Length > 1)
                    {
                        foreach (DataRow dr in dataRowArray)
                        {
                            if (dr["ClassOrFunctionName"] != DBNull.Value && functionName.Equals((string)dr["ClassOrFunctionName"]))
                            {
                                break; //assume only one function with that name.
                            }
                            classOrFunctionIndex++;
                        }
                    }

                    // Trace: with rows [local of "f", global] and functionName "g", the owner loop
                    // ends at 2, which equals the row count, and projectIndex is 1. That falls
                    // through to the else branch and selects the global.
                    if (dataRowArray.Length == classOrFunctionIndex /* full loop complete*/
                        && projectIndex == -1)
                    {
                        variableInfo.Name = string.Empty;
                        variableInfo.TypeName = string.Empty;
                        variableInfo.Address = 0;
                        variableInfo.ByteSize = 0;
                        variableInfo.Type = 0;
                        variableInfo.CodeAddress = 0;
                        variableInfo.CodeSize = 0;
                        variableInfo.ClassName = string.Empty;
                        variableInfo.IsReference = false;
                        variableInfo.RefByteSize = 0;
                        variableInfo.ArrayIndex = -1;
                    }
                    else
                    {
                        // No owner matched but a global exists, so the global's index is used.
                        if (dataRowArray.Length == classOrFunctionIndex)
                        {
                            classOrFunctionIndex = projectIndex;
                        }
                        variableInfo.Name = varName;
                        variableInfo.TypeName = (string)dataRowArray[classOrFunctionIndex]["typename"];
                        variableInfo.Type = (int)dataRowArray[classOrFunctionIndex]["Type"];
                        variableInfo.Address = (int)dataRowArray[classOrFunctionIndex]["address"];
                        variableInfo.ByteSize = (int)dataRowArray[classOrFunctionIndex]["ByteSize"];
                        variableInfo.ArrayIndex = -1;
                        // Without an explicit CodeAddress, the data address stands in. Likewise
                        // CodeSize falls back to ByteSize a few lines below.
                        if (dataRowArray[classOrFunctionIndex]["CodeAddress"] != DBNull.Value)
                        {
                            variableInfo.CodeAddress = (int)dataRowArray[classOrFunctionIndex]["CodeAddress"];
                        }
                        else
                        {
                            variableInfo.CodeAddress = variableInfo.Address;
                        }
                        if (dataRowArray[classOrFunctionIndex]["CodeSize"] != DBNull.Value)
                        {
                            variableInfo.CodeSize = (int)dataRowArray[classOrFunctionIndex]["CodeSize"];
                        }
                        else
                        {
                            variableInfo.CodeSize = variableInfo.ByteSize;
                        }
                        if (dataRowArray[classOrFunctionIndex]["ClassOrFunctionName"] != DBNull.Value)
                        {
                            variableInfo.ClassName = (string)dataRowArray[classOrFunctionIndex]["ClassOrFunctionName"];
                        }
                        else
                        {
                            variableInfo.ClassName = string.Empty;
                        }
                        variableInfo.IsReference = Convert.ToBoolean(dataRowArray[classOrFunctionIndex]["IsReference"]);
                        if (variableInfo.IsReference)
                        {
                            variableInfo.RefByteSize = Convert.ToInt32(dataRowArray[classOrFunctionIndex]["RefByteSize"]);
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

        /// <summary>
        /// Decides whether a variable is usable at a program counter. Globals are always accepted.
        /// Any other variable must be owned by the first method whose code range covers the program
        /// counter, compared by exact name.
        /// </summary>
        public bool CheckForContextValidityOfVariable(GlobalProperties.VariableInfo variableInfo, int appPC)
        {
            // Method details are looked up first, even for globals, whose branch does not use
            // them.
            GlobalProperties.FunctionInfo[] functionInfoList = GetFunctionDetails(appPC);

            if (variableInfo.Type == (int)ScopeType.gvar_rom ||
                variableInfo.Type == (int)ScopeType.gvar_ram ||
                variableInfo.Type == (int)ScopeType.gvar_e2p)
            {
                // Supports file level scope.
                return true;
            }
            else if (functionInfoList.Length == 0)
            {
                return false;
            }
            else if (variableInfo.ClassName.Equals(functionInfoList[0].Name))
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Returns true when typeName equals the name of some class row. Basic data types return
        /// false without scanning, and the class table is scanned linearly with an exact,
        /// case-sensitive comparison.
        /// </summary>
        public bool CheckVariableTypeIsClass(string typeName)
        {
            DataRow[] ValidRows = m_ClassDetails.Select();
            if (GlobalProperties.IsBasicDataType(typeName)) return false;

            foreach (DataRow dr in ValidRows)
            {
                if (dr["name"].Equals(typeName)) return true;
            }
            return false;
        }

        /// <summary>
        /// Lists a class's fields by owner name. A field named "super" is replaced by the
        /// recursively listed fields of its type, so base-class fields appear at the super row's
        /// position in the row order.
        /// </summary>
        public GlobalProperties.VariableInfo[] GetClassFields(string typeName)
        {
            variableInfoList = new List<GlobalProperties.VariableInfo>();
            DataRow[] ValidRows = m_VariableDetails.Select("ClassOrFunctionName = '" + EscapeFilterValue(typeName) + "'");

            GlobalProperties.VariableInfo variableInfo;
            foreach (DataRow ValidRow in ValidRows)
            {
                variableInfo = new GlobalProperties.VariableInfo();
                LoadVarInfo(ref variableInfo, ValidRow);

                if (variableInfo.ByteSize > 0 || variableInfo.TypeName == "bit")
                {
                    if (variableInfo.Name == "super")
                    {
                        // The recursive call reassigns variableInfoList, so this class's list is
                        // saved first and restored afterwards, before the base fields are
                        // appended.
                        List<GlobalProperties.VariableInfo> ownFields = variableInfoList;
                        GlobalProperties.VariableInfo[] tempVarInfoArray = GetClassFields(variableInfo.TypeName);
                        variableInfoList = ownFields;
                        variableInfoList.AddRange(tempVarInfoArray);
                    }
                    else
                        variableInfoList.Add(variableInfo);
                }
            }
            return variableInfoList.ToArray();
        }


        /// <summary>
        /// Returns the leaf (non-class) fields of a class, flattened through any class-typed
        /// fields, using variableInfoList as the accumulator for PopulateVariableDetailsList.
        /// </summary>
        public GlobalProperties.VariableInfo[] GetVariableDetailsForClass(string typeName)
        {
            variableInfoList = new List<GlobalProperties.VariableInfo>();

            PopulateVariableDetailsList(typeName);

            GlobalProperties.VariableInfo[] variableInfoArray = variableInfoList.ToArray();

            return variableInfoArray;
        }

        /// <summary>
        /// Appends the leaf fields owned by typeName to variableInfoList. A class-typed field
        /// recurses into that class's own rows, and its leaf fields use that class's CodeAddress as
        /// base.
        /// </summary>
        private void PopulateVariableDetailsList(String typeName)
        {
            DataRow[] ValidRows = m_VariableDetails.Select("ClassOrFunctionName = '" + EscapeFilterValue(typeName) + "'");

            if (ValidRows.Length == 0)
            {
            }
            else
            {
                GlobalProperties.VariableInfo variableInfo;
                string variableType;
                GlobalProperties.ClassInfo classInfo;

                foreach (DataRow ValidRow in ValidRows)
                {
                    variableType = (string)ValidRow["typename"];

                    if (CheckVariableTypeIsClass(variableType))
                    {
                        // typeName = type name of class
                        // recursion
                        PopulateVariableDetailsList(variableType);
                    }
                    else
                    {
                        variableInfo = new GlobalProperties.VariableInfo();
                        if (ValidRow["address"] != DBNull.Value)
                        {
                            variableInfo.Address = (int)ValidRow["address"];
                        }
                        if (ValidRow["bitoffset"] != DBNull.Value)
                        {
                            variableInfo.bitoffset = (short)ValidRow["bitoffset"];
                        }
                        if (ValidRow["ByteSize"] != DBNull.Value)
                        {
                            variableInfo.ByteSize = (int)ValidRow["ByteSize"];
                        }
                        if (ValidRow["ClassOrFunctionName"] != DBNull.Value)
                        {
                            variableInfo.ClassName = (string)ValidRow["ClassOrFunctionName"];
                        }

                        // The owner's class row supplies the base address. An owner with no class
                        // row makes GetClassInfo throw.
                        classInfo = GetClassInfo(variableInfo.ClassName);
                        if (ValidRow["CodeAddress"] != DBNull.Value)
                        {
                            variableInfo.CodeAddress = (int)ValidRow["CodeAddress"];
                        }
                        else
                        {
                            // Without its own CodeAddress, a field sits at the class base plus its
                            // offset. For example, class CodeAddress 0x200 plus field address 4
                            // gives 0x204.
                            variableInfo.CodeAddress = classInfo.CodeAddress + variableInfo.Address;
                        }
                        if (ValidRow["CodeSize"] != DBNull.Value)
                        {
                            // DataColumnCollection falls back to a case-insensitive name match, so
                            // this reads the CodeSize column.
                            variableInfo.CodeSize = (int)ValidRow["codeSize"];
                        }
                        else
                        {
                            variableInfo.CodeSize = variableInfo.ByteSize;
                        }
                        if (ValidRow["name"] != DBNull.Value)
                        {
                            variableInfo.Name = (string)ValidRow["name"];
                        }
                        if (ValidRow["Type"] != DBNull.Value)
                        {
                            variableInfo.Type = (int)ValidRow["Type"];
                        }
                        if (ValidRow["typename"] != DBNull.Value)
                        {
                            variableInfo.TypeName = (string)ValidRow["typename"];
                        }
                        variableInfo.ArrayIndex = -1;

                        if (ValidRow["IsReference"] != DBNull.Value)
                        {
                            variableInfo.IsReference = (bool)ValidRow["IsReference"];
                        }
                        if (ValidRow["RefByteSize"] != DBNull.Value)
                        {
                            variableInfo.RefByteSize = (int)ValidRow["RefByteSize"];
                        }
                        else
                        {
                            variableInfo.RefByteSize = 0;
                        }

                        variableInfoList.Add(variableInfo);
                    }
                }
            }
        }

        /// <summary>
        /// Closes any reader and removes all rows and defines while keeping the table schemas, so
        /// LoadXmlFile can fill them again. BlockInfo, the context flags and the address fields
        /// keep their current values.
        /// </summary>
        public void ClearAllTables()
        {
            if (m_DebuggerXMLDocReader != null)
            {
                m_DebuggerXMLDocReader.Close();
            }
            m_InstructionDetails.Clear();
            m_VariableDetails.Clear();
            m_MethodDetails.Clear();
            m_ClassDetails.Clear();
            m_ArrayVariableDetails.Clear();
            DefineList.Clear();
            m_sourceFileName = string.Empty;
            m_ClassName = null;
            m_FunctionName = string.Empty;
            m_SrcFile = string.Empty;
        }
        /// <summary>
        /// Rebuilds an array's shape from its dimension rows, keyed by "Owner::Name". For int[3][4]
        /// this gives two dimensions {3, 4} and element type "int", taken from the last row.
        /// IsReference comes from the first row.
        /// </summary>
        public GlobalProperties.ArrayVariableInfo GetArrayInfo(GlobalProperties.VariableInfo arrayVariable)
        {
            GlobalProperties.ArrayVariableInfo arrayInformation = new GlobalProperties.ArrayVariableInfo();
            DataRow[] dataRow = m_ArrayVariableDetails.Select("name='" + EscapeFilterValue(arrayVariable.ClassName + "::" + arrayVariable.Name) + "'");

            // When there are no dimension rows, the result has empty names, zero dimensions and a
            // null size array.
            if (dataRow.Length == 0)
            {
                arrayInformation.Name = string.Empty;
                arrayInformation.TypeName = string.Empty;
                arrayInformation.NoOfDimensions = 0;
                arrayInformation.DimensionSizeArray = null;
                arrayInformation.IsReference = false;
            }
            else
            {
                arrayInformation.Name = (string)dataRow[0]["name"];
                arrayInformation.NoOfDimensions = dataRow.Length;
                arrayInformation.TypeName = (string)dataRow[dataRow.Length - 1]["typename"];
                arrayInformation.DimensionSizeArray = new int[dataRow.Length];
                arrayInformation.IsReference = ((int)dataRow[0]["reference"] == 0) ? false : true;
                for (int i = 0; i < dataRow.Length; i++)
                {
                    arrayInformation.DimensionSizeArray[i] = Convert.ToInt32(dataRow[i]["maxlen"]);
                }
            }

            return arrayInformation;
        }

        /// <summary>
        /// Returns this instance. It is virtual, so a derived class can return a different handler.
        /// </summary>
        public virtual XmlHandler GetBaseXmlHandler()
        {
            return this;
        }

        /// <summary>
        /// Saved inclusive code range of an enclosing block, pushed and popped around nested instr
        /// elements.
        /// </summary>
        public struct TBlockInfo
        {
            public int BlockStartAddr;
            public int BlockEndAddr;

            public TBlockInfo(int blockStartAddr, int blockEndAddr)
            {
                BlockStartAddr = blockStartAddr;
                BlockEndAddr = blockEndAddr;
            }
        }

        /// <summary>
        /// Stored as an int in the method table's Type column: funct elements map to Function and
        /// meth elements to Method.
        /// </summary>
        public enum MethodType : int
        {
            Method = 0,
            Function = 1,
        }

        /// <summary>
        /// Stored as an int in the variable table's Type column. The query filters and LoadVarInfo
        /// compare against these values, so changing a number breaks the match with rows already
        /// loaded.
        /// </summary>
        public enum ScopeType : int
        {
            gvar_ram = 0,
            gvar_rom = 1,
            gvar_e2p = 2,
            ivar = 3,
            @var = 4,
            pvar = 5,
            retvar = 6,
        }

        /// <summary>
        /// Temporary name/value pair that AddDefineRow fills before adding it to DefineList.
        /// </summary>
        public struct TDefineInfo
        {
            public string name;
            public string value;
        }
    }
}
