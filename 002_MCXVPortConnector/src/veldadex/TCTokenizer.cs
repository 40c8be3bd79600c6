/*
 * Splits source text into C-style tokens, one per call, starting at the base class's CurrPos.
 * NextTokenL picks the token kind from the current character and the one after it, scans ptr
 * forward to the token's end, and returns a token whose text runs from CurrPos up to ptr. The
 * InsideMultilineComment flag carries an unclosed block comment over to later calls, so the next
 * call resumes inside the comment.
 */
using System;

namespace veldadex
{
    public class TCTokenizer : TTokenizer
    {
        protected override TToken NextTokenL()
        {
            char c;
            // Past the last character nc stays a space, so no two-character pattern matches there.
            char nc = ' ';
            int ptr;
            TToken tk;

            TTokenType hType = TTokenType.TOKEN_EOF;
            ptr = CurrPos;
            c = Source[ptr];
            if (ptr + 1 < Source.Length)
                nc = Source[ptr + 1];

            //  discover Token type
            if (InsideMultilineComment)
            {
                hType = TTokenType.TOKEN_COMMENT;
                // Resuming a block comment: each step tests Source[ptr-1] and Source[ptr] for the
                // closing pair; if found, the flag clears and ptr moves past the '/'.
                ptr++;
                if (Source.Length > 1)
                {
                    for (; ptr < Source.Length; ptr++)
                    {
                        if (Source[ptr - 1] == '*' && Source[ptr] == '/')
                            break;
                    }
                    if (ptr < Source.Length)
                    {
                        InsideMultilineComment = false;
                        ptr++;
                    }
                }
            }
            else if ((c == ' ') || (c == '\t'))
            {
                hType = TTokenType.TOKEN_SPACE;
                for (; (ptr < Source.Length) && ((Source[ptr] == ' ') || (Source[ptr] == '\t')); ptr++)
                { }
            }
            else if ((c == '\\') && (nc == '\n'))
            {
                // A backslash right before a newline joins the lines: it is read as space and only
                // CurrLine is advanced.
                hType = TTokenType.TOKEN_SPACE;
                ptr += 2;
                CurrLine++;
            }
            else if (c == '\n')
            {
                hType = TTokenType.TOKEN_NEWLINE;
                for (; (ptr < Source.Length) && (Source[ptr] == '\n'); ptr++)
                { }
            }
            else if (c == '/' && nc == '/')
            {
                hType = TTokenType.TOKEN_COMMENT;
                ptr += 2;
                // The scan stops before the '\n', so the newline becomes its own token.
                for (; ptr < Source.Length; ptr++)
                {
                    if (Source[ptr] == '\n')
                        break;
                }
                
            }
            else if (c == '/' && nc == '*')
            {
                hType = TTokenType.TOKEN_COMMENT;
                ptr += 3;
                for (; ptr < Source.Length; ptr++)
                {
                    if (Source[ptr-1] == '*' && Source[ptr] == '/')
                        break;
                }
                if (ptr >= (Source.Length))
                {
                    // No closing pair was found, so the token runs to the end and later calls
                    // resume inside the comment.
                    InsideMultilineComment = true;
                }
                else
                {
                    ptr++;
                }

            }

            else if ((c == '(') || (c == '[') || (c == '{'))
            {
                hType = TTokenType.TOKEN_OPEN_BRACKET;
                ptr++;
            }
            else if ((c == ')') || (c == ']') || (c == '}'))
            {
                hType = TTokenType.TOKEN_CLOSE_BRACKET;
                ptr++;
            }
            else if ((c == '\"') || (c == '\''))
            {
                if (c == '\"')
                    hType = TTokenType.TOKEN_STRING;
                else
                    hType = TTokenType.TOKEN_CHAR;

                // Scans to the matching quote or a newline, and scans again if that quote is
                // escaped; for "a\"b" the inner quote has one backslash before it, so the token
                // ends at the final quote.
                do
                {
                    ptr++;
                    for (; ptr < Source.Length; ptr++)
                    {
                        if ((Source[ptr] == c) || (Source[ptr] == '\n'))
                            break;
                    }
                }
                while (ptr < Source.Length && isEscaped(ptr));

                // Steps past the closing quote; an unclosed literal leaves ptr one past the end,
                // which the check below turns into an error.
                ptr++;

            }
            else if (((c == '-') || (c == '+')) && ((nc >= '0') && (nc <= '9')) || ((c >= '0') && (c <= '9')))
            {
                hType = TTokenType.TOKEN_INTEGER;
                ptr++;
                while ((ptr < Source.Length) && (Source[ptr] >= '0' && Source[ptr] <= '9'))
                    ptr++;
                if (((ptr + 1) < Source.Length) && (Source[ptr] == '.') && (Source[ptr + 1] >= '0') && (Source[ptr + 1] <= '9'))
                {
                    hType = TTokenType.TOKEN_DOUBLE;
                    ptr++;
                    while ((ptr < Source.Length) && (Source[ptr] >= '0' && Source[ptr] <= '9'))
                        ptr++;
                }
                else if (((ptr + 1) < Source.Length) && (Source[ptr] == 'x' || Source[ptr] == 'b') && (isHexDigit(Source[ptr + 1])))
                {
                    ptr += 1;
                    while ((ptr < Source.Length) && (isHexDigit(Source[ptr])))
                        ptr += 1;
                }
            }
            else if ((c == '_') || (Uppercase(c) >= 'A' && Uppercase(c) <= 'Z'))
            {
                hType = TTokenType.TOKEN_WORD;
                ptr++;
                for (; ptr < Source.Length; ptr++)
                {
                    if (!(Source[ptr] == '_' || Uppercase(Source[ptr]) >= 'A' && Uppercase(Source[ptr]) <= 'Z' || Source[ptr] >= '0' && Source[ptr] <= '9'))
                        break;
                }
            }
            else
            {
                hType = TTokenType.TOKEN_SYMBOL;
                ptr++;
                // A symbol is at most two characters; it grows to two only when " c nc " occurs in
                // the table, e.g. "+=".
                if (nc != ' ')
                {
                    const string symbols = "" + "    .   ++  --  $   [   !   ~   -   +   *   /   %   >=  <=  ==  >   <   !=  &   |   ^   &&  ||  =   +=  -=  *=  /=  %=  ^=  <<  >>  ->  ##  &=  |= >>= <<= ";
                    String s2 = " " + c + nc + " ";

                    int idx = symbols.IndexOf(s2);
                    if (idx >= 0)
                        ptr += 1;
                }
            }

            // Reached when a scan ran past the end, e.g. an unclosed string.
            if (ptr > Source.Length)
            {
                AddParseError(1, "Unexpected end of source");
                ptr = Source.Length;
                hType = TTokenType.TOKEN_EOF;
            }

            tk = CreateNewToken();
            tk.Type = hType;
            tk.Line = CurrLine;
            tk.Column = CurrColumn;
            tk.s = Source.Substring(CurrPos, ptr - CurrPos);

            return tk;
        }

        /// <summary>
        /// Handles ASCII letters only; other characters are returned unchanged.
        /// </summary>
        char Uppercase(char c)
        {
            if (c >= 'a' && c <= 'z')
                return (char)(c - 'a' + 'A');
            return c;
        }
        bool isEscaped(int pos)
        {
            int n = 0;
            // Counts the backslashes just before pos, without reaching CurrPos where the opening
            // quote is; an odd count means the character is escaped.
            while ((pos - 1 - n) > CurrPos && Source[pos - 1 - n] == '\\')
                n++;
            return (n % 2) == 1;
        }
        bool isHexDigit(char c)
        {
            if (c >= '0' && c <= '9' || Uppercase(c) >= 'A' && Uppercase(c) <= 'F')
                return true;
            return false;
        }
    }
}
