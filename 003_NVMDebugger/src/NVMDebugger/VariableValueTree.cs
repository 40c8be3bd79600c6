/*
 * Parses a debugger value string of the form {name = value, name = {...}} into a tree of
 * VariableValueNode objects and renders it back as MI-style name/value lists or in a brace
 * display. The constructor normalises the input, then parseArgList and findNextArg recurse through
 * the string while sharing one character index, each returning where it stopped so the caller
 * resumes there. getSubTree walks a parsed node by a dotted expression.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace NVMDebugger
{
    class VariableValueTree
    {
        /// <summary>
        /// 各ノード
        /// </summary>
        public class VariableValueNode
        {
            /// <summary>
            /// root変数名
            /// </summary>
            public string headOfName;

            /// <summary>
            /// 値の種類
            /// </summary>
            public VarType type;

            /// <summary>
            /// 値の名称
            /// </summary>
            public string name;

            /// <summary>
            /// 整数値
            /// </summary>
            public string intValue;

            /// <summary>
            /// 文字列値
            /// </summary>
            public string stringValue;

            /// <summary>
            /// 再帰値（var1.hoge.fugaなら、hoge）
            /// </summary>
            public VariableValueNode[] structValue;

            /// <summary>
            /// Fields start as empty strings and a zero-length child array, so the formatting
            /// methods can read any field of a fresh node; a node whose value is never parsed stays
            /// Unknown.
            /// </summary>
            public VariableValueNode()
            {
                headOfName = "";
                name = "";
                intValue = "";
                stringValue = "";
                structValue = new VariableValueNode[0];

                type = VarType.Unknown;
            }

            public override string ToString()
            {
                switch (type)
                {
                    case VarType.Number:
                        return intValue;

                    case VarType.Struct:
                        return myToString2(structValue);

                    case VarType.String:
                        return stringValue;

                    default:
                        return stringValue;
                }
            }

            /// <summary>
            /// Builds one child entry: for head "var1", a Number node named "x" yields
            /// name="var1.x",exp="x",numchild="0",type="Number". The type field carries the VarType
            /// name.
            /// </summary>
            public string getOneVarListChildrenString(string head)
            {
                string varListChildresStr;
                varListChildresStr = "name=\"" 
                    + head + "." + name 
                    + "\"" + ",exp=\"" + name + "\""
                    + ",numchild=\"";

                switch (type)
                {
                    case VarType.Number:
                    case VarType.String:
                        varListChildresStr += "0";
                        break;
                    case VarType.Struct:
                        varListChildresStr += structValue.Length;
                        break;
                }
                varListChildresStr += "\""
                    + ",type=\"" + type.ToString() + "\"";

                return varListChildresStr;
            }
        }

        /// <summary>
        /// 値の種類
        /// </summary>
        public enum VarType
        {
            Number,
            String,
            Struct,
            Unknown,
        }
        /// <summary>
        /// Holds top-level nodes keyed by name; it stays null when parsing throws before the
        /// dictionary is created.
        /// </summary>
        public Dictionary<string, VariableValueNode> m_argDic;

        //読み込んだ文字列　
        private VariableValueNode[]    m_argArray;

        /// <summary>
        /// コンストラクタ。文字列を読み込んで、木構造を構築する。
        /// </summary>
        /// <param name="argStr">木構造のもとになる文字列</param>
        /// <param name="head">ルートの変数名</param>
        public VariableValueTree(string argStr , string head)
        {
            // Any exception in parsing, such as a missing " = " or an unterminated value, is
            // caught and leaves the tree with no top-level nodes.
            try
            {
                //出力から変数値を解析
                string bracedArgStr = argStr;
                int i;
                // A value wrapped in parentheses is rewrapped in braces so the parser sees one
                // format; for "(x)", LastIndexOf gives 2 and the result is "{x}".
                if (bracedArgStr[0] == '(')
                {
                    //L"exampleA" のような値格納時にL必要あのため
                    //("exampleA",number=<optimized out>)　ー＞　{"exampleA",number=<optimized out>} 
                    i = bracedArgStr.LastIndexOf(')');
                    bracedArgStr = '{' + bracedArgStr.Substring(1, i - 1) + '}';
                }
                parseArgList(0, bracedArgStr , head , out m_argArray);
                
                m_argDic = new Dictionary<string, VariableValueNode>();
                // Only top-level nodes are indexed; a repeated name makes Add throw, which the
                // catch below turns into an empty m_argArray.
                foreach (var child in m_argArray)
                {
                    m_argDic.Add(child.name, child);
                }
            }
            catch (Exception)
            {
                m_argArray = new VariableValueNode[0];
            }
        }

        /// <summary>
        /// Parses the members of the brace group opening at idx and returns the index of its
        /// closing brace. For "{a = 1, b = \"x\"}", the first member ends at the comma at 6, ", "
        /// is skipped to 8, the second member ends past its quote at 15, and the loop stops on '}'.
        /// </summary>
        private int parseArgList(int idx , string argStr , string head , out VariableValueNode[] argArray)
        {
            idx++;
            VariableValueNode  nextArg;
            ArrayList arrayList = new ArrayList();

            // Catches a top-level "{}" (length 2, idx 1); a nested empty group is handled by the
            // loop seeing '}' at once.
            if (argStr.Length <= (idx + 2))
            {
                //{ }の場合
                argArray = new VariableValueNode[0];
                return idx;
            }

            while (argStr[idx] != '}')
            {
                // Members are assumed to be separated by exactly ", ", so two characters are
                // skipped.
                if (argStr[idx] == ',') { idx += 2; }
                idx = findNextArg(idx, argStr , head ,  out nextArg);
                arrayList.Add(nextArg);  
            }

            argArray = new VariableValueNode[arrayList.Count];
            for (int i = 0; i < arrayList.Count; i++)
            {
                argArray[i] = (VariableValueNode)arrayList[i];
            }

            return (idx);
        }

        /// <summary>
        /// Reads one "name = value" member starting at idx and returns where the caller resumes:
        /// just past a closing quote or brace, or at the ", " or '}' ending a plain value.
        /// </summary>
        private int findNextArg(int idx, string argStr, string head, out VariableValueNode nextArg)
        {
            int idxArgEnd = -1;

            nextArg = new VariableValueNode();
            // If no " = " follows, IndexOf gives -1 and Substring throws, which the constructor
            // catches.
            idxArgEnd = argStr.IndexOf(" = ", idx);
            nextArg.name = argStr.Substring(idx, idxArgEnd - idx);
            nextArg.headOfName = head;

            idx = idxArgEnd + 3;
            string nextHeadName;

            switch (argStr[idx])
            {
                case '"':
                    {
                        idxArgEnd = findNextUnEscapedQuotationmark(idx + 1, argStr);
                        ++idxArgEnd;
                        nextArg.type = VarType.String;
                        // idxArgEnd is one past the closing quote, so the length idxArgEnd - idx -
                        // 2 drops both quotes; escape sequences are kept as written.
                        nextArg.stringValue = argStr.Substring(idx + 1, idxArgEnd - idx - 2);
                    }
                    break;
                case '{':
                    //構造体（arrayも含む）
                    if (string.CompareOrdinal(argStr, idx, "{...}", 0, 5) == 0)
                    {
                        nextArg.type = VarType.String;
                        nextArg.stringValue = "{...}";
                        idxArgEnd = idx + 5;
                    }
                    else
                    {
                        nextArg.type = VarType.Struct;
                        nextHeadName = head + "." + nextArg.name;
                        idxArgEnd = parseArgList(idx, argStr, nextHeadName, out nextArg.structValue);
                        ++idxArgEnd;
                    }
                    break;
                default:
                    {

                        // 次の文字列の区切りは、} もしくは ,のどっちか
                        int idxComma = argStr.IndexOf('}', idx);                      
                        int idxNextComma = argStr.IndexOf(", ", idx);
                        if (idxNextComma < idxComma && idxNextComma >= 0) { idxComma = idxNextComma; }
                        idxArgEnd = idxComma;
                        nextArg.type = VarType.Number;
                        nextArg.intValue = argStr.Substring(idx, idxArgEnd - idx);
                    }
                    break;
            }
            return idxArgEnd;
        }

        /// <summary>
        /// エスケープされていない、"を見つける。　
        /// </summary>
        /// <param name="idxStart"></param>
        /// <param name="argStr"></param>
        /// <returns></returns>
        private int findNextUnEscapedQuotationmark(int idxStart, string argStr)
        {
            if (argStr[idxStart] == '"')
            {
                return idxStart;
            }
            int idxEscape = argStr.IndexOf('\\', idxStart);
            int idxQuote = argStr.IndexOf('"', idxStart);

            // Each backslash before the next quote escapes one character, so the search resumes
            // two places after it; for a\"b" from 0, the search restarts at 3 and returns the
            // quote at 4. With no closing quote the result is -1.
            while (idxEscape >= 0 && idxEscape < idxQuote)
            {
                idxStart = idxEscape + 2;
                idxEscape = argStr.IndexOf('\\', idxStart);
                idxQuote = argStr.IndexOf('"', idxStart);
            }

            return idxQuote;
        }

        public override string ToString()
        {
            return myToString(m_argArray);
        }

        /// <summary>
        /// 各変数値をフラットにしてemacs風の表示を作る
        /// </summary>
        private static string myToString(VariableValueNode[] args)
        {
            // Produces {name="a",value="1"},{name="b",value="x"}; a struct value is this form one
            // level down, cut to "{...}" above 1000 characters, with backslashes and quotes
            // escaped to fit inside value="...".
            string toStr = "";

            for (int i = 0; i < args.Length; ++i)
            {
                if (i > 0) { toStr += ","; }
                toStr += "{name=\"" + args[i].name + "\",value=\"";

                switch (args[i].type)
                {
                    case VarType.Number:
                        toStr += args[i].intValue;
                        break;

                    case VarType.Struct:
                        string subinfo;
                        subinfo = myToString(args[i].structValue);
                        if (subinfo.Length > 1000) { subinfo = "{...}"; }
                        toStr += subinfo.Replace("\\", "\\\\").Replace("\"", "\\\"");
                        break;

                    case VarType.String:
                        toStr += args[i].stringValue;
                        break;
                }
                toStr += "\"}";
            }
            return toStr;
        }

        /// <summary>
        /// 各変数値をフラットにしてvisualStudio風の表示を作る
        /// </summary>
        private static string myToString2(VariableValueNode[] args)
        {
            // Produces {a = 1, b = x}; members whose name starts with '[' are shown without a
            // name, and nested groups over 1000 characters become "{...}". No members gives "{}".
            string toStr = "{";

            for (int i = 0; i < args.Length; ++i)
            {
                if (i > 0) { toStr += ", "; }

                if(args[i].name.Length > 0 && args[i].name[0]=='['){
                }
                else{
                    toStr += args[i].name + " = ";
                }

                switch (args[i].type)
                {
                    case VarType.Number:
                        toStr += args[i].intValue;
                        break;

                    case VarType.Struct:
                        string subinfo;
                        subinfo = myToString2(args[i].structValue);
                        if (subinfo.Length > 1000) { subinfo = "{...}"; }
                        toStr += subinfo;
                        break;

                    case VarType.String:
                        toStr += args[i].stringValue;
                        break;
                }
            }
            toStr += "}";
            return toStr;
        }

        /// <summary>
        /// 各変数値名のみをフラットにして表示を作る
        /// </summary>
        public string ToStringNamesOnly()
        {
            return myToStringNamesOnly(m_argArray);
        }

        private string myToStringNamesOnly(VariableValueNode[] args)
        {
            // Lists only the top-level names, as name="a",name="b".
            string toStr = "";

            for (int i = 0; i < args.Length; ++i)
            {
                if (i > 0) { toStr += ","; }
                toStr += "name=\"" + args[i].name + "\"";
            }
            return toStr;
        }


        /// <summary>
        /// Follows exp through nested struct members and returns the deepest node reached, or the
        /// current node when exp is empty, the node is not a struct, or nothing matches. A
        /// non-empty varObjName must equal the first part of exp, which is then dropped.
        /// </summary>
        public static VariableValueNode getSubTree(VariableValueNode topNode, string varObjName, string exp)
        {
            if (exp.Length == 0)
            {
                return topNode;
            }

            if (topNode.type != VarType.Struct)
            {
                return topNode;
            }

            string head = NVMDebugger.getHeadOfVarName(exp);
            string Tile = NVMDebugger.getTailOfVarName(exp);

            if (varObjName.Length > 0) 
            {
                if (head.Equals(varObjName))
                {
                    return getSubTree(topNode, "", Tile);
                }
                else
                {
                    return topNode;
                }
            }

            if (exp.Length > 0)
            {
                foreach (VariableValueNode subNode in topNode.structValue)
                {
                    if (subNode.name.Equals(head))
                    {
                        return getSubTree(subNode, "", Tile);
                    }
                }
                return topNode;
            }

            return topNode;
        }
    }


}
