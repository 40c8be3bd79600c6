using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;

namespace NorsaTec
{
    /// <summary>
    /// One token: its type, the exact source text in s, the line and column where it starts, and,
    /// for groups and method calls, the child tokens.
    /// </summary>
    public class TToken
    {
        public TTokenType Type;
        public string s;
        public int Line;
        public int Column;
        public List<TToken> SubTokens;

        /// <summary>
        /// Reads s as 0x-prefixed hex, 0b-prefixed binary or signed decimal; other token types, or
        /// text that fails to parse, give 0. For example "0x1F" gives 31 and "12a" gives 0.
        /// </summary>
        public Int64 GetInt64()
        {
            if (Type == TTokenType.TOKEN_INTEGER)
                try
                {
                    if (s.StartsWith("0x")) return Convert.ToInt64(s.Substring(2), 16);
                    if (s.StartsWith("0b")) return Convert.ToInt64(s.Substring(2), 2);
                    return Int64.Parse(s);
                }
                catch { }
            return 0;
        }

        /// <summary>
        /// Integers are widened from GetInt64. Only DOUBLE text is parsed, using the invariant
        /// culture so the decimal point is always '.', and a failure gives 0.
        /// </summary>
        public Double GetDouble()
        {
            if (Type == TTokenType.TOKEN_INTEGER)
                return GetInt64();

            if (Type == TTokenType.TOKEN_DOUBLE)
                try { return double.Parse(s, CultureInfo.InvariantCulture); }
                catch { }
            return 0;
        }

        /// <summary>
        /// For STRING and CHAR tokens this drops the first and last character, turns a doubled
        /// quote into one, and then resolves backslash escapes; other token types return s
        /// unchanged.
        /// </summary>
        public string GetString()
        {
            // remove the quotes first:
            string str = s;
            if (IsString())
            {
                // Text shorter than a pair of quotes yields an empty string.
                if (str.Length < 2)
                    return "";
                char quote = str[0];
                str = str.Substring(1, str.Length - 2);
                
                // Replace all "" or \" with " or ' and so on 
                str = str.Replace(quote.ToString() + quote.ToString(), quote.ToString());
                // Walks each backslash from left to right, rewriting str as it goes. For example
                // a\x41b becomes aAb, a\nb gets a real newline, and \q becomes q.
                int pos = 0;
                do
                {
                    pos = str.IndexOf('\\', pos);
                    if ((pos >= 0) && (pos + 1 < str.Length))
                    {
                        int v;
                        // \xHH needs both hex digits present, the second at pos + 3; otherwise the
                        // x falls to the last branch and only loses its backslash.
                        if ((pos + 3 < str.Length) && (str[pos + 1] == 'x') && int.TryParse(str.Substring(pos + 2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out v))
                        {
                            str = str.Substring(0, pos) + (char)v + str.Substring(pos + 4);
                        }
                        else if (str[pos + 1] == 'n')
                        {
                            str = str.Substring(0, pos) + "\n" + str.Substring(pos + 2);
                        }
                        else if (str[pos + 1] == 'r')
                        {
                            str = str.Substring(0, pos) + "\r" + str.Substring(pos + 2);
                        }
                        else if (str[pos + 1] == 't')
                        {
                            str = str.Substring(0, pos) + "\t" + str.Substring(pos + 2);
                        }
                        else
                        {
                            str = str.Substring(0, pos) + str.Substring(pos + 1);
                        }
                        // Skips the character just produced, so \\ leaves one backslash that is
                        // not read as the start of another escape.
                        pos++;
                    }
                    else
                    {
                        // A trailing backslash with nothing after it is kept and ends the scan.
                        pos = -1;
                    }
                }
                while (pos >= 0);
            }
            return str;
        }

        /// <summary>
        /// Compact debug form: a type letter plus the value, e.g. "I:31" or "W:foo", with groups
        /// shown as a comma-separated list in parentheses.
        /// </summary>
        public override string ToString()
        {
            switch (Type)
            {
                case TTokenType.TOKEN_INTEGER: return "I:" + GetInt64(); 
                case TTokenType.TOKEN_DOUBLE: return "N:" + GetDouble();
                case TTokenType.TOKEN_STRING: return "S:\"" + GetString() + "\"";
                case TTokenType.TOKEN_WORD: return "W:" + s;
                case TTokenType.TOKEN_CHAR: return "C:'" + GetString() + "'"; 
                case TTokenType.TOKEN_COMMENT: return "CM";
                case TTokenType.TOKEN_NEWLINE: return "NL";
                case TTokenType.TOKEN_SPACE: return "SP";
                case TTokenType.TOKEN_SYMBOL: return "Y:" + s;
                case TTokenType.TOKEN_OPEN_BRACKET: 
                case TTokenType.TOKEN_CLOSE_BRACKET: 
                    return "B:" + s;
                case TTokenType.TOKEN_GROUP:
                    {
                        string sg = "";
                        foreach (TToken tg in SubTokens)
                        {
                            if (sg != "") sg += ", ";
                            sg += tg.ToString();
                        }
                        return "(" + sg + ")";
                    }
                case TTokenType.TOKEN_METHODCALL:
                    {
                        string smc = "M:" + s;
                        for (int i = 0; i < SubTokens.Count; i++)
                        {
                            if (i == 0) smc += "("; else smc += ", ";
                            // Method-call arguments may be null slots; these print as null rather
                            // than being skipped.
                            if (SubTokens[i] == null) smc += "null";
                            else smc += SubTokens[i].ToString();
                        }
                        return smc + ")";
                    }
                case TTokenType.TOKEN_EOF: return "EOF";
                default: return "???";
            }
        }

        public Boolean IsNumber()
        {
            return ((Type == TTokenType.TOKEN_INTEGER) || (Type == TTokenType.TOKEN_DOUBLE));
        }

        public Boolean IsString()
        {
            return ((Type == TTokenType.TOKEN_STRING) || (Type == TTokenType.TOKEN_CHAR));
        }
    }

    public class TParseError
    {
        public string File;
        public int Line;
        public int Column;
        public int Severity;
        public string Error;

        public TParseError() : this("", 0, 0, 0, "")
        {
        }

        public TParseError(string file, int line, int col, int severity, string msg)
        {
            File = file;
            Line = line;
            Column = col;
            Severity = severity;
            Error = msg;
        }

        /// <summary>
        /// Formats as file:line: error|warning: message, leaving out file and line when File is
        /// empty. Severity 2 or more is an error, so the tokenizer's own severity-1 reports read as
        /// warnings.
        /// </summary>
        public override string ToString()
        {
            string sev;
            if (Severity > 1) 
              sev = "error:"; 
            else
              sev = "warning:";
            if (File.Length > 0)
                return File + ":" + Line + ": " + sev + " " + Error;
            else
                return sev + " " + Error;
        }
    }

    /// <summary>
    /// Base tokenizer. It keeps the cursor (CurrPos into Source, plus CurrLine and CurrColumn) and
    /// the root group Token that parsing fills. Subclasses override NextTokenL to recognise one
    /// token at CurrPos.
    /// </summary>
    public class TTokenizer
    {
        /// <summary>
        /// When set, NextToken skips tokens of these types instead of returning them.
        /// </summary>
        public bool IgnoreSPACE = false;
        public bool IgnoreNEWLINE = false;
        public bool IgnoreCOMMENT = false;

        public string CurrFile;
        public int CurrLine;
        public int CurrColumn;
        /// <summary>
        /// Index into Source; NextToken advances it by the length of each token returned from
        /// NextTokenL.
        /// </summary>
        public int CurrPos;
        /// <summary>
        /// Root GROUP token created by Reset; ParseGroup appends the top-level tokens to its
        /// SubTokens.
        /// </summary>
        public TToken Token;
        public List<TParseError> ParseErrors = new List<TParseError>();

        protected string Source;
        protected bool InsideMultilineComment = false;
        /// <summary>
        /// True when the last token read was a newline, so that NextToken can drop a newline that
        /// directly follows it.
        /// </summary>
        private bool LastWasNL = false;

        /// <summary>
        /// Starts a fresh parse: the counters go back to 1, errors and comment state are cleared,
        /// and a new empty root group is made. CurrPos is left alone here, because ParseLine zeroes
        /// it.
        /// </summary>
        public virtual void Reset()
        {
            CurrLine = 1;
            CurrColumn = 1;
            ParseErrors.Clear();
            this.LastWasNL = false;
            this.InsideMultilineComment = false;
            this.Token = CreateNewToken();
            this.Token.Type = TTokenType.TOKEN_GROUP;
            this.Token.SubTokens = new List<TToken>();
        }


        /// <summary>
        /// Fallback recogniser: the single character at CurrPos becomes a SYMBOL, stamped with the
        /// current position.
        /// </summary>
        protected virtual TToken NextTokenL()
        {
            TToken o = CreateNewToken();
            o.Type = TTokenType.TOKEN_SYMBOL;
            o.Line = this.CurrLine;
            o.Column = this.CurrColumn;
            o.s = this.Source.Substring(CurrPos, 1);
            return o;
        }

        // derived class can overwrite it
        protected virtual TToken CreateNewToken()
        {
            return new TToken();
        }

        /// <summary>
        /// Returns the next token that is not skipped. CurrPos and CurrColumn advance by the
        /// token's length, and the line count is fixed up for newline and comment tokens. At the
        /// end of Source it returns a fresh EOF token, which carries no position.
        /// </summary>
        public virtual TToken NextToken()
        {
            bool WasNLBefore = true;
            bool IgnoreNewLine = this.IgnoreNEWLINE;
            bool IgnoreIt = true;
            TToken o = null;
            // WasNLBefore is always true, so a newline is dropped whenever the previous call ended
            // on a newline, even with IgnoreNEWLINE off.
            if ((this.LastWasNL) && (WasNLBefore)) 
              IgnoreNewLine = true;
            do
            {
                if (this.CurrPos >= this.Source.Length)
                {
                    o = CreateNewToken();
                    o.Type = TTokenType.TOKEN_EOF;
                    return o;
                }
                o = NextTokenL();
                // Cleared for every token read, so it stays set only when a newline is the last
                // token read.
                this.LastWasNL = false;
                IgnoreIt = false;
                if (o != null)
                {
                    int len = o.s.Length;
                    this.CurrColumn += len;
                    this.CurrPos += len;
                    if (o.Type == TTokenType.TOKEN_NEWLINE)
                    {
                        this.CurrColumn = 1;
                        this.CurrLine += o.s.Length;
                        if (IgnoreNewLine)
                        {
                            IgnoreIt = true;
                        }
                        this.LastWasNL = true;
                    }
                    else if (o.Type == TTokenType.TOKEN_SPACE)
                    {
                        if (IgnoreSPACE)
                            IgnoreIt = true;
                    }
                    else if (o.Type == TTokenType.TOKEN_COMMENT)
                    {
                        // Special case for multiline comments:
                        int NewColumn = this.CurrColumn;
                        int pos = 0;
                        while (pos >= 0)
                        {
                            pos = o.s.IndexOf('\n', pos);
                            if (pos >= 0)
                            {
                                NewColumn = o.s.Length - pos;
                                this.CurrLine++;
                                pos++;
                            }
                        }
                        this.CurrColumn = NewColumn;
                        if (this.IgnoreCOMMENT)
                        {
                            IgnoreIt = true;
                        }
                    }
                }
            }
            while (IgnoreIt);
            return o;
        }

        public virtual string GetCloseBracket(string OpenBracket)
        {
            if (OpenBracket == "(") return ")";
            if (OpenBracket == "[") return "]";
            if (OpenBracket == "{") return "}";
            if (OpenBracket == "<") return ">";
            return "?";
        }

        // Build Subtokens for Bracket Tokens
        private void ParseGroup()
        {
            // Reads tokens until EOF into the root's SubTokens as a flat list and folds brackets
            // on the fly. Open brackets are appended as they come, and at each close bracket the
            // nearest bracket still open takes every token after it as its children.
            while (true)
            {
                TToken o = NextToken();
                // Null tokens are skipped and reading goes on.
                if (o == null)
                    continue;
                if (o.Type == TTokenType.TOKEN_EOF)
                    return;
                // Consecutive comment tokens, and consecutive newline tokens, are merged into the
                // earlier one by appending text, which keeps its line and column.
                if ((o.Type == TTokenType.TOKEN_COMMENT) && (this.Token.SubTokens.Count > 0) && (this.Token.SubTokens[this.Token.SubTokens.Count - 1].Type == TTokenType.TOKEN_COMMENT))
                {
                    this.Token.SubTokens[this.Token.SubTokens.Count - 1].s += o.s;
                }
                else if ((o.Type == TTokenType.TOKEN_NEWLINE) && (this.Token.SubTokens.Count > 0) && (this.Token.SubTokens[this.Token.SubTokens.Count - 1].Type == TTokenType.TOKEN_NEWLINE))
                {
                    this.Token.SubTokens[this.Token.SubTokens.Count - 1].s += o.s;
                }
                else
                {
                    if (o.Type == TTokenType.TOKEN_CLOSE_BRACKET)
                    {
                        bool found = false;
                        // Searches backwards. Groups already closed have type GROUP, so the match
                        // is the innermost bracket still open. For f(a,b), at ')' the '(' takes [a
                        // , b] and the root becomes [f, group].
                        for (int i = this.Token.SubTokens.Count - 1; i >= 0; i--)
                            if (this.Token.SubTokens[i].Type == TTokenType.TOKEN_OPEN_BRACKET)
                            {
                                if (GetCloseBracket(this.Token.SubTokens[i].s) != o.s)
                                {
                                    // A mismatched pair such as ( ... ] is recorded with severity
                                    // 1 but is still closed as a group.
                                    AddParseError(1, "Close bracket mismatch, found '" + o.s + "' expected '" + GetCloseBracket(this.Token.SubTokens[i].s) + "'");
                                }
                                // The close bracket token itself is not stored; the group keeps
                                // the open bracket's text, line and column.
                                this.Token.SubTokens[i].Type = TTokenType.TOKEN_GROUP;
                                this.Token.SubTokens[i].SubTokens = this.Token.SubTokens.GetRange(i + 1, this.Token.SubTokens.Count - i - 1);
                                this.Token.SubTokens.RemoveRange(i + 1, this.Token.SubTokens.Count - i - 1);
                                found = true;
                                break;
                            }
                        if (found) continue;
                        // A close bracket with no open bracket before it stops parsing, and the
                        // rest of the source is not read. Brackets still open at EOF stay
                        // OPEN_BRACKET tokens, with their contents as siblings.
                        AddParseError(1, "End of file expected.");
                        return;
                    }
                    this.Token.SubTokens.Add(o);
                }
            }

        }

        public void ParseLine(string src)
        {
            this.CurrPos = 0;
            // Replace "\r\n" with "\n"
            this.Source = src.Replace("\r\n", "\n");

            ParseGroup();
        }

        /// <summary>
        /// Parses one complete source from scratch.
        /// </summary>
        public void ParseAll(string src)
        {
            Reset();
            ParseLine(src);
        }

        /// <summary>
        /// Stamps the error with CurrLine and CurrColumn as they stand at the call. From ParseGroup
        /// that is the position after the offending token; inside NextTokenL it is the token's
        /// start.
        /// </summary>
        public void AddParseError(int severity, string msg)
        {
            ParseErrors.Add(new TParseError(CurrFile, CurrLine, CurrColumn, severity, msg));
        }
    }

    /// <summary>
    /// Tokenizer driven by a table of regular expressions, one per token type.
    /// </summary>
    public class TRegexTokenizer : TTokenizer
    {
        private Regex[] TokenRegex;

        /// <summary>
        /// Patterns are indexed by (int)TTokenType, and null slots are not tried. Change entries
        /// before Reset, because Reset compiles them.
        /// </summary>
        public string[] TokenDef = new string[20];

        public TRegexTokenizer()
        {
            TokenDef[(int)TTokenType.TOKEN_SPACE] = "[ \\t]+";
            TokenDef[(int)TTokenType.TOKEN_NEWLINE] = "\\n+";
            TokenDef[(int)TTokenType.TOKEN_COMMENT] = "(//[^\\n]*|/\\*(.*?)\\*/)";

            // -- For C/C++/C#/Pascal/Basic/SQL etc.
            TokenDef[(int)TTokenType.TOKEN_DOUBLE] = "[-+]?[0-9]+\\.[0-9]+";
            // Hex and binary forms take no sign; only the decimal form accepts a leading + or -.
            TokenDef[(int)TTokenType.TOKEN_INTEGER] = "(0x[0-9A-Fa-f]+|0b[01]+|[-+]?[0-9]+)";
            // A string may contain doubled quotes or backslash escapes, both of which GetString
            // resolves.
            TokenDef[(int)TTokenType.TOKEN_STRING] = "\"(\"\"|\\\\.|[^\"])*\"";
            TokenDef[(int)TTokenType.TOKEN_WORD] = "[a-zA-Z_]+[a-zA-Z_0-9]*";
            TokenDef[(int)TTokenType.TOKEN_SYMBOL] = @"(\+\+|\-\-|>=|<=|\+=|\-=|\*=|/=|%=|\^=|!=|==|&&|\|\||<<|>>|[/!%&=@#<>,:;~\-\\\$\*\+\?\^\.\|])";

            TokenDef[(int)TTokenType.TOKEN_CHAR] = @"'(\\.|[^'])*'";

            TokenDef[(int)TTokenType.TOKEN_OPEN_BRACKET] = @"[\(\[\{]";
            TokenDef[(int)TTokenType.TOKEN_CLOSE_BRACKET] = @"[\)\]\}]";
        }

        /// <summary>
        /// Compiles every non-empty pattern after the base reset; NextTokenL relies on this having
        /// run.
        /// </summary>
        public override void Reset()
        {
            base.Reset();
            TokenRegex = new Regex[TokenDef.Length];
            for (int i = 0; i < TokenDef.Length; i++)
            {
                if ((TokenDef[i] != null) && (TokenDef[i] != ""))
                {
                    TokenRegex[i] = new Regex(TokenDef[i], RegexOptions.Singleline | RegexOptions.CultureInvariant);
                }
            }
        }

        /// <summary>
        /// Tries the patterns in index order and takes the first match that begins exactly at
        /// CurrPos, not the longest one. So if INTEGER had a lower TTokenType value than DOUBLE,
        /// "1.5" would yield "1".
        /// </summary>
        protected override TToken NextTokenL() {
            TToken o = null;
            for (int s = 0; s < TokenDef.Length; s++)
            if (TokenDef[s] != null)
            {
                // Match searches forward from CurrPos, so it can find a hit further on; the Index
                // check rejects that.
                Match m = TokenRegex[s].Match(this.Source, this.CurrPos);
                if (m.Success && m.Index == this.CurrPos)
                {
                    o = CreateNewToken();
                    o.Line = this.CurrLine;
                    o.Column = this.CurrColumn;
                    o.Type = (TTokenType)s;
                    o.s = m.Value;
                    break;
                }
            }
            // Text that no pattern matches becomes a one-character SYMBOL, so scanning always
            // advances.
            if (o == null)
            {
                o = CreateNewToken();
                o.Line = this.CurrLine;
                o.Column = this.CurrColumn;
                o.Type = TTokenType.TOKEN_SYMBOL;
                o.s = this.Source.Substring(this.CurrPos, 1);
            }
            return o;

        }

    }

    /// <summary>
    /// Hand-written scanner for C-like source that picks the token type from the current character
    /// and the one after it.
    /// </summary>
    public class TCTokenizer : TTokenizer
    {

        /// <summary>
        /// Scans ahead with p and returns the text from CurrPos to p as one token; NextToken does
        /// the advancing. When c is the last character, nc is a space, which no branch treats as
        /// the second half of a pair.
        /// </summary>
        protected override TToken NextTokenL()
        {
            TTokenType Type = TTokenType.TOKEN_EOF;
            System.Char c;
            System.Char nc = ' '; // dummy
            int p = CurrPos;
            c = this.Source[p];
            if (p + 1 < this.Source.Length)
            {
                nc = this.Source[p + 1];
            }

            if (this.InsideMultilineComment)
            {
                Type = TTokenType.TOKEN_COMMENT;
                p++;
                if (this.Source.Length > 1)
                {
                    while ((p < this.Source.Length) && (this.Source[p - 1] != '*' || this.Source[p] != '/')) p++;
                    if (p < this.Source.Length)
                    {
                        this.InsideMultilineComment = false;
                        p++;
                    }
                }
            }
            else if ((c == ' ') || (c == '\t'))
            {
                Type = TTokenType.TOKEN_SPACE;
                while ((p < this.Source.Length) && ((this.Source[p] == ' ') || (this.Source[p] == '\t'))) p++;
            }
            else if (c == '\n')
            {
                Type = TTokenType.TOKEN_NEWLINE;
                while ((p < this.Source.Length) && (this.Source[p] == '\n')) p++;
            }
            else if ((c == '/') && (nc == '/'))
            {
                Type = TTokenType.TOKEN_COMMENT;
                // A line comment runs up to, but not including, the '\n'.
                p += 2;
                while ((p < this.Source.Length) && (this.Source[p] != '\n')) p++;
            }
            else if ((c == '/') && (nc == '*'))
            {
                Type = TTokenType.TOKEN_COMMENT;
                p += 3;
                while ((p < this.Source.Length) && (this.Source[p - 1] != '*' || this.Source[p] != '/')) p++;
                if (p >= this.Source.Length)
                {
                    this.InsideMultilineComment = true;
                }
                else
                {
                    p++;
                }
            }
            else if (c == '(' || c == '[' || c == '{')
            {
                Type = TTokenType.TOKEN_OPEN_BRACKET;
                p++;
            }
            else if (c == ')' || c == ']' || c == '}')
            {
                Type = TTokenType.TOKEN_CLOSE_BRACKET;
                p++;
            }
            else if ((c == '"') || (c == '\''))
            {
                // Each pass moves to the next quote character or newline. A stop preceded by an
                // odd number of backslashes, or a quote that is part of a doubled quote, does not
                // end the literal; for example "a""b" is one STRING token.
                if (c == '"') Type = TTokenType.TOKEN_STRING; else Type = TTokenType.TOKEN_CHAR;
                while (true)
                {
                    p++;
                    while ((p < this.Source.Length) && (this.Source[p] != c) && (this.Source[p] != '\n')) p++;
                    if (p >= this.Source.Length) break;
                    // This guard keeps the opening quote from counting as the first half of a
                    // doubled quote, so "" ends at its second character.
                    if (p - 1 > CurrPos)
                    {
                        int bs = p - 1;
                        while ((bs > CurrPos) && (this.Source[bs] == '\\')) bs--;
                        // An odd run of backslashes escapes the stop character, including a
                        // newline, so the literal continues.
                        if ((p - 1 - bs) % 2 == 1) continue;
                        if (this.Source[p - 1] == c) continue;
                    }
                    if ((p + 1 < this.Source.Length) && (this.Source[p + 1] == c))
                        continue;
                    break;
                }
                // Takes in the character where scanning stopped. If the source ran out, p ends one
                // past it and the check below reports the unexpected end.
                p++;
            }
            else if (((((c == '-') || (c == '+')) && (nc >= '0') && (nc <= '9')) || ((c >= '0') && (c <= '9'))))
            {
                Type = TTokenType.TOKEN_INTEGER;
                p++;
                while ((p < this.Source.Length) && ((this.Source[p] >= '0') && (this.Source[p] <= '9'))) p++;
                // A '.' counts only when a digit follows it: "1." gives INTEGER "1" and then the
                // symbol ".", while "1.25" is one DOUBLE.
                if ((p + 1 < this.Source.Length) && (this.Source[p] == '.') && (this.Source[p + 1] >= '0') && (this.Source[p + 1] <= '9'))
                {
                    Type = TTokenType.TOKEN_DOUBLE;
                    p++;
                    while ((p < this.Source.Length) && (this.Source[p] >= '0') && (this.Source[p] <= '9')) p++;
                }
                else if ((p + 1 < this.Source.Length) && ((this.Source[p] == 'x') || (this.Source[p] == 'b')) && isHexDigit(this.Source[p + 1]))
                {
                    p++;
                    while ((p < this.Source.Length) && isHexDigit(this.Source[p])) p++;
                }
            }
            else if ((c == '_') || ((Uppercase(c) >= 'A') && (Uppercase(c) <= 'Z')))
            {
                // Words are an ASCII letter or '_' followed by letters, digits or '_'.
                Type = TTokenType.TOKEN_WORD;
                p++;
                while ((p < this.Source.Length) && (
                       (this.Source[p] == '_') ||
                       (Uppercase(this.Source[p]) >= 'A') && (Uppercase(this.Source[p]) <= 'Z') ||
                       (this.Source[p] >= '0') && (this.Source[p] <= '9'))) p++;
            }
            else
            {
                Type = TTokenType.TOKEN_SYMBOL;
                p++;
                // Any other character is a one-character symbol unless it forms one of the listed
                // pairs with the next character.
                if (nc != ' ')
                {
                    // Entries are padded to four columns, so a search for space, c, nc, space can
                    // only hit a two-character entry. For example ">=" matches " >= ", while "=>"
                    // finds nothing and yields "=".
                    string MultiSymbolChars = "    .   ++  --  $   [   !   ~   -   +   *   /   %   >=  <=  ==  >   <   !=  &   |   ^   &&  ||  =   +=  -=  *=  /=  %=  ^=  <<  >>  ";
                    string Search = " " + c + nc + " ";
                    if (MultiSymbolChars.IndexOf(Search) >= 0) p++;
                }
            }
            if (p > this.Source.Length)
            {
                AddParseError(1, "Unexpected end of source");
                p = this.Source.Length;
                Type = TTokenType.TOKEN_EOF;
            }
            TToken o = CreateNewToken();
            o.Type = Type;
            o.Line = this.CurrLine;
            o.Column = this.CurrColumn;
            o.s = this.Source.Substring(CurrPos, p - CurrPos);
            return o;
        }


        /// <summary>
        /// Maps a-z to A-Z by subtracting 32 and passes all other characters unchanged, so
        /// non-ASCII letters never count as word characters.
        /// </summary>
        private char Uppercase(char c)
        {
            if ((c >= 'a') && (c <= 'z'))
            {
                return (char)(c - 97 + 65);
            }
            else return c;
        }

        /// <summary>
        /// Accepts 0-9 and A-F in either case.
        /// </summary>
        private bool isHexDigit(char c)
        {
            return (c >= '0') && (c <= '9') || (Uppercase(c) >= 'A') && (Uppercase(c) <= 'F');
        }
    }
}
