/*
 * Parses a debugger's printed argument or value text, such as {a = 1, s = "x", p = {q = 2}}, into
 * a tree of named nodes and renders it back in several forms. The constructor passes the text to
 * parseArgList, which calls findNextArg for each name = value pair; findNextArg in turn recurses
 * into parseArgList for nested braces, and each step returns the index where reading continues.
 * Top-level nodes are also indexed by name in m_argDic. ToString produces MI-style name/value
 * tuples, myToString2 rebuilds C-like brace text, and getSubTree walks the tree by the head and
 * tail of an expression.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace GarneTra
{
    class VariableValueTree
    {
        /// <summary>
        /// findNextArg marks any unquoted, non-brace value as Number, so text such as &lt;optimized
        /// out&gt; is also stored as a Number.
        /// </summary>
        public enum VarType
        {
            Number,
            String,
            Struct,
            Unknown
        }
        public class VariableValueNode
        {
            /// <summary>
            /// The parent path: the head passed to the constructor, extended with "." and the
            /// struct name for each nested level.
            /// </summary>
            public string headOfName;
            public VarType type;
            public string name;
            public string intValue;
            public string stringValue;
            public VariableValueNode[] structValue;
            public VariableValueNode()
            {
                headOfName = "";
                name = "";
                intValue = "";
                stringValue = "";
                structValue = new VariableValueNode[0] { };
                type = VarType.Unknown;
            }
            /// <summary>
            /// Struct nodes render their children through myToString2. Unknown behaves like String
            /// and returns stringValue, which is empty for a fresh node.
            /// </summary>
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
            /// Builds one MI-style child record. For example, head "var1" and a struct named p with
            /// 2 children gives name="var1.p",exp="p",numchild="2",type="Struct". Unknown nodes get
            /// an empty numchild value.
            /// </summary>
            public string getOneVarListChildrenString(string head)
            {
                string theString = "name=\"" + head + "." + name + "\",exp=\"" + name + "\",numchild=\"";
                switch (type)
                {
                    case VarType.Number:
                    case VarType.String:
                        theString += "0";
                        break;
                    case VarType.Struct:
                        theString += structValue.Length;
                        break;
                }
                theString += "\",type=\"" + type.ToString() + "\"";
                return theString;
            }
        }
        private VariableValueNode[] m_argArray;
        public Dictionary<string, VariableValueNode> m_argDic;

        public VariableValueTree(string argStr, string head)
        {
            try
            {
                string tempArgStr = argStr;
                // Text wrapped in parentheses is rewritten with braces, keeping everything up to
                // the last ')', so both forms parse the same way: "(a = 1)" becomes "{a = 1}". An
                // empty argStr throws here and ends in the catch.
                if (tempArgStr[0] == '(')
                {
                    int idx = tempArgStr.LastIndexOf(')');
                    tempArgStr = "{" + tempArgStr.Substring(1, idx - 1) + "}";
                }

                parseArgList(0, tempArgStr, head, out m_argArray);

                // Now make the value tree node Dictionary, indexed by name
                m_argDic = new Dictionary<string, VariableValueNode>();
                foreach (VariableValueNode n in m_argArray)
                {
                    // Add throws on a repeated name. The catch then empties m_argArray, while
                    // m_argDic keeps the entries added so far; a parse error earlier leaves
                    // m_argDic null.
                    m_argDic.Add(n.name, n);
                }
            }
            catch (Exception)
            {
                m_argArray = new VariableValueNode[0] { };
            }
        }

        /// <summary>
        /// Expects idx at an opening '{' and returns the index of the matching '}'; callers step
        /// past that brace themselves.
        /// </summary>
        private int parseArgList(int idx, string argStr, string head, out VariableValueNode[] argArray)
        {
            // Skip opening curly brace
            idx += 1;

            // Restart the arg array
            VariableValueNode m_nextArg;
            ArrayList argList = new ArrayList(); ;

            // Text too short to hold a pair, such as "{}" with idx 1, gives an empty array.
            if (argStr.Length <= idx + 2)
            {
                argArray = new VariableValueNode[0] { };
                return idx;
            }

            // Loops until this level's closing brace. Each findNextArg call returns the index just
            // past its value, which holds either the ", " before the next pair or the '}'.
            while (argStr[idx] != '}')
            {
                // Skip an optional separating comma
                if (argStr[idx] == ',')
                {
                    // Assumes the separator is exactly a comma and one space; any other spacing
                    // shifts where the next name starts.
                    idx += 2;   // skip comma and space
                }

                // Get name
                idx = findNextArg(idx, argStr, head, out m_nextArg);
                // Add to argument list
                argList.Add(m_nextArg);
            }
            // convert arglist to args array
            argArray = new VariableValueNode[argList.Count];
            for (int idx2 = 0; idx2 < argList.Count; idx2++)
            {
                argArray[idx2] = (VariableValueNode)argList[idx2];
            }
            // The postfix increment hands back idx before incrementing, so the caller receives the
            // position of the '}'.
            return idx++;
        }
        private int findNextArg(int idx, string argStr, string head, out VariableValueNode nextArg)
        {
            int idxEndValue = -1;
            nextArg = new VariableValueNode();

            // Get name of this name=value pair
            idxEndValue = argStr.IndexOf(" = ", idx);
            // The name is everything from idx up to the next " = ". If none is found, IndexOf
            // gives -1 and Substring throws, which the constructor catches.
            nextArg.name = argStr.Substring(idx, idxEndValue - idx);
            nextArg.headOfName = head;

            // Skip to start of value
            idx = idxEndValue + 3;

            switch (argStr[idx])
            {
                // This is like  value => "<ptr> "dat"}, c=2 ...">
                case '"':
                    // Skip to end of quoted string, don't forget escaped quotes
                    // in this case they would be escaped by a backslash like as:
                    // => "<ptr> \"dat\"}..."
                    idxEndValue = findNextUnEscapedQuotationmark(idx + 1, argStr);
                    // now include the end quote
                    idxEndValue += 1;
                    nextArg.type = VarType.String;
                    // Trace: for s = "hi" with the opening quote at p, the closing quote is at
                    // p+3, idxEndValue becomes p+4, and the substring from p+1 has length 2,
                    // giving hi. Escaping backslashes are kept in stringValue.
                    nextArg.stringValue = argStr.Substring(idx + 1, idxEndValue - idx - 2);
                    break;

                // This is like  attr => "{year=1996, book={...}}"> 
                case '{':
                    nextArg.type = VarType.Struct;
                    string newHead = head + "." + nextArg.name;
                    // A literal "{...}" is not parsed: it ends at idx+4, its closing brace, and
                    // the node keeps an empty children array. Any other brace value is parsed as a
                    // nested list under the extended head.
                    idxEndValue = (string.CompareOrdinal(argStr, idx, "{...}", 0, 5) == 0) ? idx + 4 : parseArgList(idx, argStr, newHead, out nextArg.structValue);
                    idxEndValue += 1; // Move past closing '}'
                    break;

                // This is like  v => "1, b=<optimized out>"...">
                default:
                    // NOTE: This could bite if we have a "," in a structure in another format above.
                    int closingBracketIdx = argStr.IndexOf('}', idx);
                    // The value ends at whichever comes first, the next ", " or the next '}'. In
                    // "v = 1, b = 2}" the value for v is "1", and for b it is "2".
                    int nextCommaIdx = argStr.IndexOf(", ", idx);
                    if (nextCommaIdx < closingBracketIdx && nextCommaIdx >= 0)
                    {
                        closingBracketIdx = nextCommaIdx;
                    }
                    idxEndValue = closingBracketIdx;
                    nextArg.type = VarType.Number;
                    nextArg.intValue = argStr.Substring(idx, idxEndValue - idx);
                    break;
            }
            return idxEndValue;
        }

        /// <summary>
        /// Returns idxStart itself when the string is empty. Otherwise it scans forward, skipping
        /// the character after each backslash so that \" does not end the string, and returns -1 if
        /// no closing quote exists, which makes findNextArg's Substring throw.
        /// </summary>
        private int findNextUnEscapedQuotationmark(int idxStart, string argStr)
        {
            // It is the next opening double quote
            if (argStr[idxStart] == '"')
            {
                return idxStart;
            }
            int idx = idxStart;
            while (idx < argStr.Length && argStr[idx] != '"')
            {
                // skip escaped character after a backslash
                idx += (argStr[idx] == '\\') ? 2 : 1;
            }
            return (idx < argStr.Length) ? idx : -1;

        }
        public override string ToString()
        {
            return myToString(m_argArray);
        }
        /// <summary>
        /// Produces {name="a",value="1"},{name="p",value="..."}. Nested struct text longer than
        /// 1000 characters is replaced by {...}, and struct text has its backslashes and quotes
        /// escaped so it fits inside the quoted value. String values are inserted as parsed.
        /// </summary>
        private static string myToString(VariableValueNode[] args)
        {
            string returnString = "";
            for (int idx = 0; idx < args.Length; idx++)
            {
                if (idx > 0)
                {
                    returnString += ",";  // Don't add space now.  It is not needed
                }
                returnString += "{name=\"" + args[idx].name + "\",value=\"";
                switch (args[idx].type)
                {
                    case VarType.Number:
                        returnString += args[idx].intValue;
                        break;
                    case VarType.Struct:
                        string temp = myToString(args[idx].structValue);
                        if (temp.Length > 1000)
                        {
                            temp = "{...}";
                        }
                        returnString += temp.Replace("\\", "\\\\").Replace("\"", "\\\"");
                        break;
                    case VarType.String:
                        returnString += args[idx].stringValue;
                        break;
                    default:
                        break;
                }
                returnString += "\"}";
            }
            return returnString;
        }
        /// <summary>
        /// Rebuilds brace text such as {a = 1, p = {q = 2}}. Children whose name starts with '['
        /// are printed without the "name = " part, so they appear as bare values. Nested text
        /// longer than 1000 characters collapses to {...}.
        /// </summary>
        private static string myToString2(VariableValueNode[] args)
        {
            string returnString = "{";
            for (int idx = 0; idx < args.Length; idx++)
            {
                if (idx > 0)
                {
                    returnString += ", ";
                }
                if (args[idx].name.Length > 0 && args[idx].name[0] == '[')
                {
                    returnString += "";
                }
                else
                {
                    returnString += args[idx].name + " = ";
                }
                switch (args[idx].type)
                {
                    case VarType.Number:
                        returnString += args[idx].intValue;
                        break;
                    case VarType.Struct:
                        string temp = myToString2(args[idx].structValue);
                        if (temp.Length > 1000)
                        {
                            temp = "{...}";
                        }
                        returnString += temp;
                        break;
                    case VarType.String:
                        returnString += args[idx].stringValue;
                        break;
                    default:
                        break;
                }
            }
            returnString += "}";
            return returnString;
        }
        public string ToStringNamesOnly()
        {
            return myToStringNamesOnly(m_argArray);
        }
        /// <summary>
        /// Gives name="a",name="b" for the top-level nodes only; nested children are not listed.
        /// </summary>
        private string myToStringNamesOnly(VariableValueNode[] args)
        {
            string returnString = "";
            for (int idx = 0; idx < args.Length; idx++)
            {
                if (idx > 0)
                {
                    returnString += ",";  // Don't add space now.  It is not needed
                }
                returnString += "name=\"" + args[idx].name + "\"";
            }
            return returnString;
        }
        // This is for a recursive search of its name and children
        public static VariableValueNode getSubTree(VariableValueNode topNode, string varObjName, string exp)
        {
            // topNode must contain an ardData variable object
            if (exp.Length == 0)
            {
                return topNode;
            }
            // A non-struct node has no children to descend into, so it is returned even if exp
            // still has parts left.
            if (topNode.type != VarType.Struct)
            {
                return topNode;
            }
            string varHead, varTail;
            // The walk matches varHead at the current level and recurses with varTail, both taken
            // from the NVMDebugger helpers.
            varHead = NVMDebugger.getHeadOfVarName(exp);
            varTail = NVMDebugger.getTailOfVarName(exp);

            // This is the first time thru, so we are looking for the
            // object by varobj name.  But we don't know what the var
            // name is.  So strip it off and recurse
            if (varObjName.Length > 0)
            {
                // On the first call varObjName is set: the head must equal it, and the same node
                // is then searched with the tail. If the head differs, topNode is returned
                // unchanged.
                if (varHead.Equals(varObjName))
                {
                    return getSubTree(topNode, "", varTail);
                }
                return topNode;
            }
            // This is after we've retrieved the toplevel structure based on its varObjName
            // This topNode should be the toplevel structure.
            if (exp.Length > 0)
            {
                // Descends into the child whose name equals the head. When no child matches, the
                // current node is returned rather than null, so callers get the deepest node that
                // was matched.
                foreach (VariableValueNode child in topNode.structValue)
                {
                    if (child.name.Equals(varHead))
                    {
                        return getSubTree(child, "", varTail);
                    }
                }
                return topNode;
            }
            return topNode;
         }
    }
}
