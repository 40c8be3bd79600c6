/*
 * Evaluates a text expression in three steps: a regex tokenizer splits the string into a token
 * tree, ParseExpr rewrites that tree in place by operator priority so each operator, call, index
 * and group becomes a TOKEN_METHODCALL node whose SubTokens are its operands, and EvaluateAll
 * walks the tree bottom-up to compute a value. The compiled tree and the error list stay in
 * fields, so EvaluateExpr() can re-run the last parsed expression. Errors come back as the first
 * TParseError's text, and runtime exceptions as their message string. Subclasses extend evaluation
 * through EvaluateUserMeth and TranslateToStandardType.
 */
using System;
using System.Text;
using System.Collections.Generic;

namespace veldadex
{
    class TExprEval
    {
        /// <summary>
        /// Root of the rewritten token tree from the last EvaluateExpr(string) call; null until a
        /// parse succeeds without tokenizer errors.
        /// </summary>
        public TToken CompiledExpr;
        /// <summary>
        /// The tokenizer's own list, taken by reference, so tokenizer, parser and evaluator errors
        /// all land in one list; nothing here clears it between evaluations of the same compiled
        /// tree.
        /// </summary>
        public List<TParseError> ParseErrors;
        bool ConstantExpr;

        /// <summary>
        /// Tokenizes, parses and evaluates in one call; tokenizer errors stop before parsing, while
        /// errors added by ParseExpr only surface after evaluation through the check in
        /// EvaluateExpr().
        /// </summary>
        public object EvaluateExpr(string expr)
        {
            CompiledExpr = null;
            ConstantExpr = true;

            // Comments, newlines and spaces are dropped so the parser sees only operands,
            // operators and groups.
            TTokenizer Tk = new TRegexTokenizer();
            Tk.IgnoreCOMMENT = true;
            Tk.IgnoreNEWLINE = true;
            Tk.IgnoreSPACE = true;

            Tk.ParseAll(expr);
            ParseErrors = Tk.ParseErrors;
            if (ParseErrors.Count > 0)
            {
                return ParseErrors[0].ToString();
            }
            // ParseExpr must run before CompiledExpr is set, because it turns the root into the
            // empty-named call that EvaluateAll treats as "value of the last argument".
            ParseExpr(Tk.Token);
            CompiledExpr = Tk.Token;
            return EvaluateExpr();
        }

        /// <summary>
        /// Re-evaluates CompiledExpr; needs a prior EvaluateExpr(string) so ParseErrors is set.
        /// Errors are checked after evaluating because EvaluateAll can add "Unknown name" errors,
        /// and any such error replaces the computed value.
        /// </summary>
        public object EvaluateExpr()
        {
            object ret = EvaluateAll(CompiledExpr);
            if (ParseErrors.Count > 0)
            {
                return ParseErrors[0].ToString();
            }
            return ret;
        }

        /// <summary>
        /// Records a message at the token's line and column; severity 1 is used for a wrong
        /// bracket, 2 for missing operands or names, 9 for an unhandled token type.
        /// </summary>
        private void AddParseError(int severity, string msg, TToken pos)
        {
            ParseErrors.Add(new TParseError("", pos.Line, pos.Column, severity, msg));
        }

        /// <summary>
        /// Parses the root's children as one top-level list at priority 0, then makes the root an
        /// empty-named call, so "1, 2+3" evaluates to its last value, 5.
        /// </summary>
        private void ParseExpr(TToken tk)
        {
            ParseExpr(tk.SubTokens, 0, 0);
            tk.Type = TTokenType.TOKEN_METHODCALL;
            tk.s = "";
        }

        /// <summary>
        /// Precedence climbing over a flat token list, changed in place: each operator recursively
        /// reduces the tokens to its right at its own priority, then absorbs its neighbours into
        /// itself. For "1+2*3", "+" (30) recurses, "*" (40) folds 2 and 3, then "+" folds 1 and
        /// that node, leaving one token. A token whose priority is at or below CurrPriority ends
        /// the loop, which gives left associativity: in "8-3-2" the second "-" stops the first
        /// one's recursion.
        /// </summary>
        private void ParseExpr(List<TToken> lst, int Start, int CurrPriority)
        {
            for (int iTok = Start; iTok < lst.Count; iTok++)
            {
                TToken tk = lst[iTok];
                // When a number follows something that is not an operator, as a signed literal
                // like "-3" after "8" would, its first character is split off as a separate symbol
                // token so it acts as a binary operator; Start keeps the first token of each
                // expression from being split.
                if ((iTok > Start) && (tk.IsNumber()))
                {
                    if (lst[iTok - 1].Type != TTokenType.TOKEN_SYMBOL)
                    {
                        TToken op = new TToken();
                        op.Type = TTokenType.TOKEN_SYMBOL;
                        op.s = tk.s.Substring(0, 1);
                        op.Column = tk.Column;
                        op.Line = tk.Line;
                        lst.Insert(iTok, op);
                        tk.s = tk.s.Substring(1);
                        // The rest of this pass handles the new operator; the shortened number now
                        // sits at iTok+1, where the operator's recursive parse picks it up.
                        tk = op;
                    }
                }
                // Already-built call nodes are left unchanged.
                if (tk.Type == TTokenType.TOKEN_METHODCALL)
                {

                }
                else if (tk.Type == TTokenType.TOKEN_GROUP)
                {
                    // A "[" group after another token is indexing: the previous token becomes the
                    // first operand and the parsed index expression follows, so "a[2]" becomes a
                    // "[" call with operands a and 2.
                    if ((iTok > 0) && tk.s == "[")
                    {
                        int cOpTy;
                        int iOpPriority = GetOperatorPriority(tk.s, out cOpTy);
                        // "[" has priority 85, so this break happens only inside the right side of
                        // ".", which has priority 90.
                        if (iOpPriority <= CurrPriority)
                        {
                            break;
                        }
                        ParseExpr(tk.SubTokens, 0, 0);
                        tk.SubTokens.Insert(0, lst[iTok - 1]);
                        tk.s = "[";
                        tk.Type = TTokenType.TOKEN_METHODCALL;
                        lst.RemoveAt(iTok - 1);
                        iTok--;
                    }
                    else
                    {
                        // Any other group, including a "[" at the very start, is treated as
                        // parentheses after an error is recorded.
                        if (tk.s != "(")
                        {
                            AddParseError(1, "expected '('", tk);
                        }
                        ParseExpr(tk.SubTokens, 0, 0);
                        // An empty group disappears, a single-expression group is replaced by its
                        // one parsed token, and a comma list becomes an empty-named call that
                        // evaluates to its last value.
                        if (tk.SubTokens.Count == 0)
                        {
                            lst.RemoveAt(iTok);
                            iTok--;
                        }
                        else if (tk.SubTokens.Count == 1)
                        {
                            lst[iTok] = tk.SubTokens[0];
                        }
                        else
                        {
                            tk.Type = TTokenType.TOKEN_METHODCALL;
                            tk.s = "";
                        }
                    }
                }
                else if ((tk.Type == TTokenType.TOKEN_SYMBOL) && (tk.s == ","))
                {
                    // Inside an operator's operand a comma ends the operand; only at priority 0 is
                    // the comma consumed as an argument separator.
                    if (CurrPriority > 0) break;
                    // Moving Start to the comma position makes the token after it count as the
                    // start of a new expression for number splitting.
                    Start = iTok;
                    lst.RemoveAt(iTok);
                    iTok--;
                }
                else if (tk.Type == TTokenType.TOKEN_WORD)
                {
                    List<TToken> Args;
                    if ((iTok + 1 < lst.Count) && (lst[iTok + 1].Type == TTokenType.TOKEN_GROUP) && (lst[iTok + 1].s == "("))
                    {
                        Args = lst[iTok + 1].SubTokens;
                        lst.RemoveAt(iTok + 1);
                        ParseExpr(Args, 0, 0);
                    }
                    else
                    {
                        Args = new List<TToken>();
                    }
                    // Slot 0 of every word call is reserved for the receiver, filled by "."
                    // handling below; it is inserted after the arguments are parsed so the parser
                    // never sees it, and stays null for a plain call.
                    Args.Insert(0, (TToken)null);
                    tk.SubTokens = Args;
                    tk.Type = TTokenType.TOKEN_METHODCALL;
                }
                else if (!tk.IsNumber() && !tk.IsString() && (tk.Type == TTokenType.TOKEN_SYMBOL))
                {
                    int cOpTy;
                    int iOpPriority = GetOperatorPriority(tk.s, out cOpTy);
                    if (iOpPriority <= CurrPriority)
                    {
                        break;
                    }
                    // Reduces everything to the operator's right that binds tighter, so lst[iTok +
                    // 1] is a single operand afterwards.
                    ParseExpr(lst, iTok + 1, iOpPriority);
                    // A binary or postfix operator needs a left operand, so it cannot be first in
                    // the list; a prefix operator such as "!" can.
                    if ((iTok > 0) || (cOpTy == 2))
                    {
                        // "a.f(1)" puts a into f's receiver slot and removes both a and the dot,
                        // leaving just the call node.
                        if (tk.s == ".")
                        {
                            if ((iTok + 1 < lst.Count) && (lst[iTok + 1].Type == TTokenType.TOKEN_METHODCALL))
                            {
                                lst[iTok + 1].SubTokens[0] = lst[iTok - 1];
                                lst.RemoveRange(iTok - 1, 2);
                                iTok--;
                            }
                            else
                            {
                                AddParseError(2, "expected identifier", tk);
                            }
                        }
                        else
                        {
                            // The operator token itself becomes the call node, keeping its symbol
                            // as the name; postfix operators take only the left operand, prefix
                            // ones only the right, binary ones both.
                            tk.Type = TTokenType.TOKEN_METHODCALL;
                            tk.SubTokens = new List<TToken>();
                            if (cOpTy != 2)
                            {
                                tk.SubTokens.Add(lst[iTok - 1]);
                                lst.RemoveAt(iTok - 1);
                                iTok--;
                            }
                            if (cOpTy != 1)
                            {
                                if (iTok + 1 < lst.Count)
                                {
                                    tk.SubTokens.Add(lst[iTok + 1]);
                                    lst.RemoveAt(iTok + 1);
                                }
                                else
                                {
                                    AddParseError(2, "expected expression", tk);
                                }
                            }
                        }
                    }
                    else
                    {
                        AddParseError(2, "expected subject", tk);
                    }
                }
            }

        }

        /// <summary>
        /// Looks the operator up in a table of 4-character cells; the cell index divided by 4
        /// selects the priority, so every entry must keep that width and the two lists must stay
        /// aligned. Priority 80 marks unary operators: "!" and "~" return type 2 (prefix), "++" and
        /// "--" type 1 (postfix); all others return 0 (binary).
        /// </summary>
        protected virtual int GetOperatorPriority(string op, out int op_type)
        {
            const string Operators = "    .   ++  --  [   !   ~   -   +   *   /   %   >=  <=  ==  >   <   !=  &   |   ^   &&  ||  =   +=  -=  *=  /=  %=  ^=  <<  >>  ";
            int[] Priorities = {0,90,80,80,85,80,80,30,30,40,40,40,
                                20,20,20,20,20,20,15,15,15,10,10,
                                5,5,5,5,5,5,5,25,25};

            // An empty operator pads to four spaces and matches the first cell, priority 0; a
            // symbol not in the table gets priority 1, below every real operator.
            int j = Operators.IndexOf(op.PadRight(4));
            int Priority; 
            if (j >= 0)
            {
                Priority = (Priorities[j / 4]);
            }
            else
            {
                Priority = 1;
            }

            if (Priority == 80)
            {
                op_type = (op == "!" || op == "~") ? 2 : 1;
            }
            else
            {
                op_type = 0;
            }
            return Priority;
        }

        /// <summary>
        /// Computes the value of one node: literals convert directly, and a call node first
        /// evaluates every operand, then dispatches on its name.
        /// </summary>
        protected virtual object EvaluateAll(TToken tk)
        {
            object ret = null;
            if (tk == null)
            {
                ret = null;
            }
            else if (tk.Type == TTokenType.TOKEN_DOUBLE)
            {
                ret = tk.GetDouble();
            }
            else if (tk.Type == TTokenType.TOKEN_INTEGER)
            {
                long v = tk.GetInt64();
                // Values from int.MinValue up to uint.MaxValue become int, so an unsigned 32-bit
                // literal such as 4294967295 wraps to -1 in the default unchecked context; larger
                // values stay long.
                ret = (v >= int.MinValue && v <= uint.MaxValue) ? (object)(int)v : (object)v;
            }
            else if (tk.IsString())
            {
                ret = tk.GetString();
            }
            else if (tk.Type == TTokenType.TOKEN_METHODCALL)
            {
                bool[] Constants = new bool[tk.SubTokens.Count];
                object[] pars = new object[tk.SubTokens.Count];
                // All operands are evaluated before dispatch, so "&&" and "||" never
                // short-circuit.
                for (int ipar = 0; ipar < tk.SubTokens.Count; ipar++)
                {
                    TToken par = tk.SubTokens[ipar];
                    ConstantExpr = true;
                    pars[ipar] = EvaluateAll(par);
                    Constants[ipar] = ConstantExpr;
                }
                try
                {
                    // Empty-named calls come from groups, comma lists and the root, and yield
                    // their last operand; with no operands, as for an empty expression, the name
                    // "" falls through to "Unknown name".
                    if ((tk.s == "") && (pars.Length > 0))
                    {
                        ret = pars[pars.Length - 1];
                    }
                    else if (EvaluateUserMeth(tk, tk.s, pars, out ret))
                    {
                    }
                    else if ((tk.s == "[") && (pars.Length >= 2))
                    {
                        // A non-array subject yields the text "unknown array type" as a value, not
                        // an error; an out-of-range index throws and its message is returned by
                        // the catch below.
                        if (pars[0] is System.Array)
                        {
                            ret = ((System.Array)pars[0]).GetValue(GetInt(pars[1]));
                        }
                        else
                        {
                            ret = "unknown array type";
                        }
                    }
                    else
                    {
                        for (int ipar = 0; ipar < pars.Length; ipar++)
                        {
                            if (pars[ipar] != null)
                            {
                                // Lets a subclass convert its own value types into double, int,
                                // long or string so the type tests below recognise them.
                                TranslateToStandardType(ref pars[ipar]);
                            }
                        }
                        // A string left operand concatenates, a double on either side gives
                        // double, an int left operand gives int; any other combination, such as a
                        // long left operand, assigns no result.
                        if ((tk.s == "+") && (pars.Length >= 2))
                        {
                            if (pars[0] is string)
                            {
                                ret = (string)pars[0] + pars[1];
                            }
                            else if ((pars[0] is double) || (pars[1] is double))
                            {
                                ret = GetDouble(pars[0]) + GetDouble(pars[1]);
                            }
                            else if (pars[0] is int)
                            {
                                ret = GetInt(pars[0]) + GetInt(pars[1]);
                            }
                        }
                        else if ((tk.s == "-") && (pars.Length >= 2))
                        {
                            if ((pars[0] is double) || (pars[1] is double))
                            {
                                ret = GetDouble(pars[0]) - GetDouble(pars[1]);
                            }
                            else if (pars[0] is int)
                            {
                                ret = GetInt(pars[0]) - GetInt(pars[1]);
                            }
                        }
                        else if ((tk.s == "*") && (pars.Length >= 2))
                        {
                            if ((pars[0] is double) || (pars[1] is double))
                            {
                                ret = GetDouble(pars[0]) * GetDouble(pars[1]);
                            }
                            else if (pars[0] is int)
                            {
                                ret = GetInt(pars[0]) * GetInt(pars[1]);
                            }
                        }
                        else if ((tk.s == "/") && (pars.Length >= 2))
                        {
                            if ((pars[0] is double) || (pars[1] is double))
                            {
                                ret = GetDouble(pars[0]) / GetDouble(pars[1]);
                            }
                            else if (pars[0] is int)
                            {
                                // Integer division truncates toward zero; dividing an int by zero
                                // throws, and the caught message becomes the result, while double
                                // division yields infinity.
                                ret = GetInt(pars[0]) / GetInt(pars[1]);
                            }
                        }
                        else if ((tk.s == "%") && (pars.Length >= 2))
                        {
                            ret = GetInt(pars[0]) % GetInt(pars[1]);
                        }
                        else if ((tk.s == "^") && (pars.Length >= 2))
                        {
                            // "^" is bitwise XOR on ints; powers use the named pow call.
                            ret = GetInt(pars[0]) ^ GetInt(pars[1]);
                        }
                        else if ((tk.s == "&") && (pars.Length >= 2))
                        {
                            ret = GetInt(pars[0]) & GetInt(pars[1]);
                        }
                        else if ((tk.s == "|") && (pars.Length >= 2))
                        {
                            ret = GetInt(pars[0]) | GetInt(pars[1]);
                        }
                        else if ((tk.s == "<<") && (pars.Length >= 2))
                        {
                            // Shift counts are masked by the language to their low five bits for
                            // int operands.
                            ret = GetInt(pars[0]) << GetInt(pars[1]);
                        }
                        else if ((tk.s == ">>") && (pars.Length >= 2))
                        {
                            ret = GetInt(pars[0]) >> GetInt(pars[1]);
                        }
                        else if ((tk.s == "!") && (pars.Length >= 1))
                        {
                            ret = GetInt(pars[0]) == 0 ? 1 : 0;
                        }
                        else if ((tk.s == "~") && (pars.Length >= 1))
                        {
                            ret = ~GetInt(pars[0]);
                        }
                        else if ((tk.s == "&&") && (pars.Length >= 2))
                        {
                            ret = (GetInt(pars[0]) == 0) || (GetInt(pars[1]) == 0) ? 0 : 1;
                        }
                        else if ((tk.s == "||") && (pars.Length >= 2))
                        {
                            ret = (GetInt(pars[0]) == 0) && (GetInt(pars[1]) == 0) ? 0 : 1;
                        }
                        else if ((tk.s == ">") && (pars.Length >= 2))
                        {
                            // Comparisons go through GetDouble, so a string operand compares as
                            // 0.0 and results are 1 or 0.
                            ret = GetDouble(pars[0]) > GetDouble(pars[1]) ? 1 : 0;
                        }
                        else if ((tk.s == ">=") && (pars.Length >= 2))
                        {
                            ret = GetDouble(pars[0]) >= GetDouble(pars[1]) ? 1 : 0;
                        }
                        else if ((tk.s == "<") && (pars.Length >= 2))
                        {
                            ret = GetDouble(pars[0]) < GetDouble(pars[1]) ? 1 : 0;
                        }
                        else if ((tk.s == "<=") && (pars.Length >= 2))
                        {
                            ret = GetDouble(pars[0]) <= GetDouble(pars[1]) ? 1 : 0;
                        }
                        else if ((tk.s == "==") && (pars.Length >= 2))
                        {
                            // With a string left operand the right one is cast to string, so a
                            // non-string right operand throws and the caught message becomes the
                            // result.
                            if (pars[0] is string)
                            {
                                ret = (string)pars[0] == (string)pars[1] ? 1 : 0;
                            }
                            else
                            {
                                ret = GetDouble(pars[0]) == GetDouble(pars[1]) ? 1 : 0;
                            }
                        }
                        else if ((tk.s == "!=") && (pars.Length >= 2))
                        {
                            if (pars[0] is string)
                            {
                                ret = (string)pars[0] != (string)pars[1] ? 1 : 0;
                            }
                            else
                            {
                                ret = GetDouble(pars[0]) == GetDouble(pars[1]) ? 0 : 1;
                            }
                        }
                        else if ((tk.s == "pow") && (pars.Length >= 2))
                        {
                            ret = Math.Pow(GetDouble(pars[0]), GetDouble(pars[1]));
                        }
                        else if ((tk.s == "log") && (pars.Length >= 1))
                        {
                            ret = Math.Log(GetDouble(pars[0]));
                        }
                        else if ((tk.s == "exp") && (pars.Length >= 1))
                        {
                            ret = Math.Exp(GetDouble(pars[0]));
                        }
                        else if ((tk.s == "DateSerial") && (pars.Length >= 3))
                        {
                            DateTime dt;
                            // Three arguments give a date, six add hours, minutes and seconds;
                            // four or five use only the first three. The value is turned into a
                            // file-time count of 100-nanosecond ticks, treating the date as local
                            // time; invalid parts throw and are reported through the catch.
                            if (pars.Length >= 6)
                            {
                                dt = new DateTime(GetInt(pars[0]), GetInt(pars[1]), GetInt(pars[2]), GetInt(pars[3]), GetInt(pars[4]), GetInt(pars[5]));
                            }
                            else
                            {
                                dt = new DateTime(GetInt(pars[0]), GetInt(pars[1]), GetInt(pars[2]));
                            }
                            ret = dt.ToFileTime();
                        }
                        else
                        {
                            // The error makes EvaluateExpr() return this message instead of a
                            // value.
                            AddParseError(2, "Unknown name '" + tk.s + "'", tk);
                            ret = null;
                        }
                    }
                }
                catch (Exception es)
                {
                    // Exceptions are returned as a string value, not recorded as parse errors.
                    ret = es.Message;
                }
            }
            else
            {
                // Reached for any other token type, such as an operator left in the list after an
                // "expected subject" error.
                AddParseError(9, "unknown error", tk);
            }
            return ret;
        }

        /// <summary>
        /// Widens numeric types to double; any other object, including strings and null, becomes
        /// 0.0.
        /// </summary>
        public static double GetDouble(object o)
        {
            if (o is double)
            {
                return (double)o;
            }
            else if (o is float)
            {
                return (float)o;
            }
            else if (o is long)
            {
                return (long)o;
            }
            else if (o is int)
            {
                return (int)o;
            }
            else
            {
                return 0.0;
            }
        }
        /// <summary>
        /// Narrows numbers to int: doubles and floats truncate toward zero, longs keep their low 32
        /// bits in the default unchecked context. A non-empty string gives its first character's
        /// code, so "A" gives 65; other objects give 0.
        /// </summary>
        public static int GetInt(object o)
        {
            if (o is double)
            {
                return (int)(double)o;
            }
            else if (o is float)
            {
                return (int)(float)o;
            }
            else if (o is long)
            {
                return (int)(long)o;
            }
            else if (o is int)
            {
                return (int)o;
            }
            else if (o is string)
            {
                string s = (string)o;
                if (s.Length > 0)
                {
                    return s.Substring(0, 1)[0];
                }
                else
                {
                    return 0;
                }
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Hook for named calls and operators; an override returns true and sets ret to claim the
        /// call. The base version sets ret to null and so always returns false.
        /// </summary>
        public virtual bool EvaluateUserMeth(TToken tk, string cMeth, Object[] parlst, out Object ret)
        {
            ret = null;
            return (ret != null);
        }

        /// <summary>
        /// Hook run on each non-null operand before built-in operators; the base version leaves the
        /// value unchanged.
        /// </summary>
        public virtual void TranslateToStandardType(ref object o)
        {
            return;
        }
    }
}
