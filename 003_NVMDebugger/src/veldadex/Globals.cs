/*
 * Splits source text into tokens and nests bracketed runs into group tokens, collecting warnings
 * and errors along the way. ParseAll calls Reset, then ParseLine turns CRLF into LF and runs
 * ParseGroup, which pulls tokens through NextToken. NextToken calls the overridable NextTokenL,
 * advances the shared CurrPos, CurrLine and CurrColumn by the token text, and drops spaces,
 * newlines or comments as the Ignore flags ask. TRegexTokenizer fills NextTokenL by trying one
 * regex per token type, and TCTokenizer by scanning characters by hand. Tokens can turn themselves
 * into numbers, unquoted strings, debug text or rebuilt source text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;

using System.Windows.Forms;

namespace veldadex
{
	/// <summary>
	/// One lexical item: its type, its raw text s (quotes included for strings and chars), the
	/// 1-based line and column where it starts, and child tokens for groups and method calls.
	/// </summary>
	public class TToken
	{
		public TTokenType Type;
		public string s;
		public int Line, Column;
		public List<TToken> SubTokens;

		public TToken()
		{ }
		/// <summary>
		/// Keeps the given list itself as the children, so later changes to lst show up in the
		/// group; position is taken from the first element.
		/// </summary>
		public TToken( List<TToken> lst )		// token makes a group token out of a token list
		{ Type = TTokenType.TOKEN_GROUP; s = "("; SubTokens = lst; 
			if ( lst != null && lst.Count > 0 && lst[0] != null )
			{ Line = lst[0].Line; Column = lst[0].Column; }
		}
		/// <summary>
		/// Shallow copy: the new token shares the same SubTokens list object; Clone replaces it
		/// with copies.
		/// </summary>
		public TToken( TToken tk )
		{ Type = tk.Type; s = tk.s; Line = tk.Line; Column = tk.Column; SubTokens = tk.SubTokens; }

		/// <summary>
		/// Deep copy: each child is copied through its own virtual Clone, so the whole subtree is
		/// duplicated and subclasses can copy their own fields.
		/// </summary>
		public virtual TToken Clone()
		{
			TToken tk = new TToken( this );
			if ( SubTokens != null )
			{
				tk.SubTokens = new List<TToken>();
				for ( int i = 0; i < SubTokens.Count; i++  )
					tk.SubTokens.Add( SubTokens[i].Clone() );
			}
			return tk;
		}

		/// <summary>
		/// Reads integer text as "0x" hex, "0b" binary or plain decimal, e.g. "0x1F" gives 31 and
		/// "0b101" gives 5; any other token type, or text that fails to parse, gives 0.
		/// </summary>
		public virtual Int64 GetInt64()
		{
			if ( Type == TTokenType.TOKEN_INTEGER )
			{
				try
				{
					if ( s.StartsWith("0x") ) return Convert.ToInt64( s.Substring(2), 16 );
					if ( s.StartsWith("0b") ) return Convert.ToInt64( s.Substring(2), 2 );
					if ( s.Contains("E") )
					{
						Int64 result = 0;
						// AllowExponent lets text such as "1E3" parse to 1000; since these flags
						// lack AllowThousands, the check below always picks InvariantCulture.
						System.Globalization.NumberStyles NumFlags = System.Globalization.NumberStyles.AllowLeadingWhite | System.Globalization.NumberStyles.AllowTrailingWhite | System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowExponent;
						System.Globalization.CultureInfo culture;
						if ( (NumFlags & System.Globalization.NumberStyles.AllowThousands) > 0 )
							culture = new System.Globalization.CultureInfo("en-US");
						else culture = System.Globalization.CultureInfo.InvariantCulture;
						if ( Int64.TryParse( s, NumFlags, culture, out result ) )
						{ return result; }
						return Int64.Parse( s );
					}
					return Int64.Parse( s );
				}
				catch {}
			}
			return 0;
		}
		/// <summary>
		/// Integer tokens go through GetInt64, so hex and binary forms also work here; invariant
		/// culture makes '.' the decimal separator whatever the machine locale is.
		/// </summary>
		public virtual double GetDouble()
		{
			if ( Type == TTokenType.TOKEN_INTEGER )
				return GetInt64();
			if ( Type == TTokenType.TOKEN_DOUBLE )
			{
				try { return Double.Parse( s, System.Globalization.CultureInfo.InvariantCulture ); }
				catch {}
			}
			return 0;
		}

		/// <summary>
		/// For string and char tokens, strips the outer quote pair, folds a doubled quote of the
		/// same kind into one, then decodes escapes; other token types return s unchanged.
		/// </summary>
		public string GetString()
		{
			string str = s;
			if ( IsString() )
			{
				if ( str.Length < 2 ) return ""; // empty token
				char quote = str[0];
				str = str.Substring( 1, str.Length - 2 );
				str = str.Replace( quote.ToString() + quote.ToString(), quote.ToString() );

				// find escape sequences
				for ( int i = 0; ; )
				{
					i = str.IndexOf( '\\', i );
					// A lone backslash as the last character is left as it is.
					if ( i < 0 || i + 1 >= str.Length ) break;
					// \xHH becomes one character, e.g. "a\x41b" gives "aAb"; \n, \r and \t become
					// control characters, and any other backslash is dropped while the character
					// after it is kept.
					if ( i + 3 < str.Length && str[i+1] == 'x' && Uri.IsHexDigit( str[i+2] ) && Uri.IsHexDigit( str[i+3] ) )
					{
						Int32 num = Convert.ToInt32( str.Substring( i + 2, 2 ), 16 );
						str = str.Substring( 0, i ) + (char)num + str.Substring( i + 4 );
					}
					else if ( str[i+1] == 'n' ) str = str.Substring( 0, i ) + '\n' + str.Substring( i+2 );
					else if ( str[i+1] == 'r' ) str = str.Substring( 0, i ) + '\r' + str.Substring( i+2 );
					else if ( str[i+1] == 't' ) str = str.Substring( 0, i ) + '\t' + str.Substring( i+2 );
					else str = str.Substring( 0, i ) + str.Substring( i+1 );
					// Steps past the character just produced, so "\\" leaves one backslash that is
					// not read again as the start of an escape.
					i++;
				}
			}
			return str;
		}

		/// <summary>
		/// Debug form with a type tag, e.g. integer text "0x10" gives "I:16"; groups list their
		/// children in parentheses, and a method call with no children prints only its name.
		/// </summary>
		public override string ToString()
		{ 
			switch ( Type )
			{
				case TTokenType.TOKEN_INTEGER:	return "I:" + GetInt64();
				case TTokenType.TOKEN_DOUBLE:	return "N:" + GetDouble();
				case TTokenType.TOKEN_STRING:	return "S:\"" + GetString() + "\"";
				case TTokenType.TOKEN_WORD:		return "W:" + s;
				case TTokenType.TOKEN_CHAR:		return "C:'" + GetString() + "'";
				case TTokenType.TOKEN_COMMENT:	return "CM";
				case TTokenType.TOKEN_NEWLINE:	return "NL";
				case TTokenType.TOKEN_SPACE:	return "SP";
				case TTokenType.TOKEN_SYMBOL:	return "Y:" + s;
				case TTokenType.TOKEN_OPEN_BRACKET:
				case TTokenType.TOKEN_CLOSE_BRACKET:
												return "B:" + s;
				case TTokenType.TOKEN_GROUP:
				{
					string str = "";
					foreach ( TToken v in SubTokens )
					{
						if ( str != "" ) str += ", ";
						str += v.ToString();
					}
					return "(" + str + ")";
				}
				case TTokenType.TOKEN_METHODCALL:
				{
					string args = "";
					for ( int i = 0; i < SubTokens.Count; i++ )
					{
						if ( i > 0 ) args += ", ";
						if ( SubTokens[i] == null ) args += "null";
						else args += SubTokens[i].ToString();
					}
					if ( args == "" ) return s;
					return s + '(' + args + ')';
				}
				case TTokenType.TOKEN_EOF:		return "EOF";
				default: return "???";
			}
		}
		public bool IsNumber()
		{
			return (Type == TTokenType.TOKEN_INTEGER || Type == TTokenType.TOKEN_DOUBLE);
		}
		public bool IsString()
		{
			return Type == TTokenType.TOKEN_STRING || Type == TTokenType.TOKEN_CHAR;
		}

		/// <summary>
		/// Rebuilds source-like text: symbols get padded with spaces, comments vanish, and groups
		/// are wrapped in [] when s is "[", otherwise in (), so a "{" group comes back in
		/// parentheses.
		/// </summary>
		public string ToPlainText()
		{
			string str;
			switch ( Type )
			{
				case TTokenType.TOKEN_SPACE:
				case TTokenType.TOKEN_NEWLINE:
				case TTokenType.TOKEN_DOUBLE:
				case TTokenType.TOKEN_INTEGER:
				case TTokenType.TOKEN_WORD:
				case TTokenType.TOKEN_OPEN_BRACKET:
				case TTokenType.TOKEN_CLOSE_BRACKET:
								return s;
				case TTokenType.TOKEN_SYMBOL:	return " " + s + " ";
				case TTokenType.TOKEN_STRING:
				case TTokenType.TOKEN_CHAR:		return s;
				case TTokenType.TOKEN_COMMENT:	return "";
				case TTokenType.TOKEN_GROUP:
				{
					str = "";
					for ( int i = 0; i < SubTokens.Count; i++ )
					{
						str += SubTokens[i].ToPlainText();
					}
					if ( s == "[" ) return "[" + str + "]";
					return "(" + str + ")";
				}
				// SubTokens[0] is the object and the rest are arguments; an operator name gives
				// "(a) + (b)" for s "+", object a and argument b, while a name starting with a
				// letter gives "a.name(args)".
				case TTokenType.TOKEN_METHODCALL:
				{
					string obj = "";
					str = "";
					if ( SubTokens != null && SubTokens.Count >= 1 && SubTokens[0] != null )
						obj = SubTokens[0].ToPlainText();
					if ( obj.Length > 0 )
					{
						if ( s.Length > 0 && ! Char.IsLetter(s[0]) ) // + - * / ...
							str = str + "(" + obj + ") " + s + " ";
						else str = str + obj + "." + s;
					}
					else str += s;
					if ( SubTokens != null && SubTokens.Count > 1 )
					{
						str += "(";
						for ( int i = 1; i < SubTokens.Count; i++ )
						{
							if ( i > 1 ) str += ", ";
							str += SubTokens[i].ToPlainText();
						}
						str += ")";
					}
					return str;
				}
				default: return "";
			}
		}
	}
	
	/// <summary>
	/// A diagnostic with its place; severity above 1 prints as "error:", lower as "warning:", e.g.
	/// "a.c:12: error: msg". The column is stored but not printed.
	/// </summary>
	public class TParseError
	{
		public string File;
		public int Line, Column;
		public int Severity;
		public string Error;
		
		public TParseError() : this("", 0, 0, 0, "")
		{
		}
		public TParseError( string file, int line, int col, int severity, string msg )
		{
			File = file;
			Line = line;
			Column = col;
			Severity = severity;
			Error = msg;
		}
		public override string ToString()
		{
			string lvl;
			if ( Severity > 1 ) lvl = "error:";
			else lvl = "warning:";
			if ( File != null && File.Length > 0 )
			{
				return File + ":" + Line + ": " + lvl + " " + Error;
			}
			return lvl + " " + Error;
		}
	}

	public class TTokenizer
	{
		/// <summary>
		/// Skipping controls read by NextToken; GroupBrackets tells ParseGroup whether close
		/// brackets fold the tokens before them into groups.
		/// </summary>
		public bool IgnoreSPACE = false;
		public bool IgnoreNEWLINE = false;
		public bool IgnoreCOMMENT = false;
		public bool GroupBrackets = true;

		public string CurrFile;
		public int CurrLine;
		public int CurrColumn;
		/// <summary>
		/// Index of the next unread character in Source; CurrLine and CurrColumn follow it and are
		/// stamped on each new token.
		/// </summary>
		public int CurrPos;

		protected string Source;
		
		public List<TParseError> ParseErrors = new List<TParseError>();

		public TToken Token;

		public virtual void Reset()
		{
			CurrLine = 1;
			CurrColumn = 1;
			ParseErrors.Clear();
			LastWasNL = false;
			InsideMultilineComment = false;
			Token = CreateNewToken();
			Token.Type = TTokenType.TOKEN_GROUP;	// root token is a group
			Token.SubTokens = new List<TToken>();	// create list of subtokens = content of the file
		}

		/// <summary>
		/// Fallback when a subclass does not override: returns the current character as a
		/// one-character symbol.
		/// </summary>
		protected virtual TToken NextTokenL()	// next token from source; if not overloaded create garbage
		{
			TToken TK = CreateNewToken();
			TK.Type = TTokenType.TOKEN_SYMBOL;
			TK.Line = CurrLine;
			TK.Column = CurrColumn;
			TK.s = Source.Substring( CurrPos, 1 );
			return TK;
		}

		protected bool InsideMultilineComment = false;

		protected virtual TToken CreateNewToken()
		{
			return new TToken();
		}

		private bool LastWasNL = false;
		/// <summary>
		/// Loops over NextTokenL until it gets a token that is not skipped, and returns an EOF
		/// token once CurrPos reaches the end. SkipSpace starts true only to enter the loop.
		/// </summary>
		public virtual TToken NextToken()		// get next TToken from source
		{
			bool SkipSpace = true;
			bool SkipNewLine = IgnoreNEWLINE;
			bool SkipComment = true;
			TToken TK = null;

			// last was newline? skip the next one!
			if ( LastWasNL && SkipSpace ) SkipNewLine = true;

			while ( SkipSpace || SkipComment )
			{
				if ( CurrPos >= Source.Length )				// reached end of src
				{ TK = CreateNewToken(); TK.Type = TTokenType.TOKEN_EOF; return TK; }

				TK = NextTokenL();
				LastWasNL = false;
				SkipSpace = false;
				SkipComment = false;
				if ( TK != null )
				{
					int AddPos = TK.s.Length;
					// A number that carries a sub-token also advances past that sub-token's text.
					if ( TK.IsNumber() && TK.SubTokens != null )
						AddPos += TK.SubTokens[0].s.Length;
					CurrColumn += AddPos;
					CurrPos += AddPos;
					if ( TK.Type == TTokenType.TOKEN_NEWLINE ) 
					{ 
						CurrColumn = 1; 
						// Newline tokens are runs of '\n', so their length is the number of lines
						// passed.
						CurrLine += TK.s.Length;
						if ( SkipNewLine ) SkipSpace = true;
						LastWasNL = true;
					}
					else if ( TK.Type == TTokenType.TOKEN_SPACE )		// skip whitespace?
					{ if ( IgnoreSPACE ) SkipSpace = true; }
					else if ( TK.Type == TTokenType.TOKEN_COMMENT )	// skip comments?
					{
						int col = CurrColumn;
						for ( int i = 0; i >= 0; )
						{
							i = TK.s.IndexOf( '\n', i );
							if ( i >= 0 )
							{
								col = TK.s.Length - i;
								CurrLine++;
								i++;
							}
						}
						CurrColumn = col;
						if ( IgnoreCOMMENT ) SkipComment = true;
					}
				}
			}
			return TK;
		}

		/// <summary>
		/// Unknown open brackets map to "?", which never equals a real close bracket.
		/// </summary>
		public static string GetCloseBracket( string OpenBracket )
		{
			if ( OpenBracket == "(" ) return ")";
			else if ( OpenBracket == "[" ) return "]";
			else if ( OpenBracket == "{" ) return "}";
			else if ( OpenBracket == "<" ) return ">";
			else return "?";
		}

		/// <summary>
		/// Open brackets are stored as plain tokens; a close bracket searches backward for the
		/// nearest open bracket that is still open (closed ones have become GROUP), converts it
		/// into a group and moves everything after it inside. For "a(b[c])", "]" makes [ the group
		/// {c}, then ")" makes ( the group {b, [c]}. Consecutive comments or newlines are merged
		/// into one token.
		/// </summary>
		private void ParseGroup()
		{
			while ( true ) // parse until 0 returned = end of string
			{
				TToken TK = NextToken();

				if ( TK == null ) continue;

				if ( TK.Type == TTokenType.TOKEN_EOF ) break;

				// join consecutive comments and newlines
				if ( TK.Type == TTokenType.TOKEN_COMMENT && Token.SubTokens.Count > 0
						&& Token.SubTokens[Token.SubTokens.Count-1].Type == TTokenType.TOKEN_COMMENT )
					Token.SubTokens[Token.SubTokens.Count-1].s += TK.s;
				else if ( TK.Type == TTokenType.TOKEN_NEWLINE && Token.SubTokens.Count > 0
					&& Token.SubTokens[Token.SubTokens.Count-1].Type == TTokenType.TOKEN_NEWLINE )
					Token.SubTokens[Token.SubTokens.Count-1].s += TK.s;
				// handle brackets.. make them all groups
				else if ( GroupBrackets && TK.Type == TTokenType.TOKEN_CLOSE_BRACKET )
				{
					bool found_brc = false;
					for ( int i = Token.SubTokens.Count - 1; i >= 0; i-- )
					{
						if ( Token.SubTokens[i].Type == TTokenType.TOKEN_OPEN_BRACKET )
						{
							// A wrong kind of close bracket is only a severity 1 warning; the
							// group is still closed.
							if ( GetCloseBracket( Token.SubTokens[i].s ) != TK.s )
								AddParseError( 1, "Close bracket mismatch, found '" + TK.s + "' expected '" + GetCloseBracket( Token.SubTokens[i].s ) + "'" );
							Token.SubTokens[i].Type = TTokenType.TOKEN_GROUP;	// convert bracket to group token
							Token.SubTokens[i].SubTokens = Token.SubTokens.GetRange( i + 1, Token.SubTokens.Count - i - 1 ); // add sub-tokens
							Token.SubTokens.RemoveRange( i + 1, Token.SubTokens.Count - i - 1 ); // remove sub-tokens from this
							found_brc = true;
							break;
						}
					}
					// A close bracket with no open bracket before it reports an error and ends
					// parsing; open brackets never closed stay as OPEN_BRACKET tokens.
					if ( ! found_brc ) 
					{ AddParseError( 1, "End of file expected." ); break; }
				}
				else Token.SubTokens.Add( TK );
			}
		}

		/// <summary>
		/// Changing CRLF to LF means the tokenizers only see '\n'. Line numbers, the root token and
		/// the multiline comment flag are not reset, so repeated calls append to the same tree.
		/// </summary>
		public void ParseLine( string src )
		{
			CurrPos = 0;
			Source = src.Replace("\r\n", "\n");
			ParseGroup();
		}

		public void ParseAll( string src )
		{
			Reset();
			// An empty or null text leaves the root group empty with no errors.
			if ( string.IsNullOrEmpty( src ) ) return; // empty text string
			ParseLine( src );
		}

		public void AddParseError( int severity, string msg )
		{
			// Uses the tokenizer's current position, which may already be past the start of the
			// token that caused the error.
			TParseError err = new TParseError( CurrFile, CurrLine, CurrColumn, severity, msg );
			ParseErrors.Add( err );
		}
	}

	public class TRegexTokenizer : TTokenizer
	{
		/// <summary>
		/// Indexes match TTokenType values, since NextTokenL casts the index to the type. Entries
		/// are tried in index order and the first one that matches wins, so DOUBLE (9) comes before
		/// INTEGER (10) to keep "1.5" whole, and COMMENT (3) comes before SYMBOL (15).
		/// </summary>
		private Regex[] TokenRegex; // regex object for each token
		public string[] TokenDef = new string[ 20 ];	// 0=EOF, 1=SPACE, 2=NEWLINE, 3=COMMENT, 9=DOUBLE, 10=INTEGER, 11=STRING, 12=VAR/FUNC, 15=SYMBOL, 16=CHAR, 13=OPENBRACKET, 14=CLOSEBRACKET

		public TRegexTokenizer()
		{
			// setup the token regexes
			TokenDef[1] = @"[ \t]+";				// TOKEN_SPACE
			TokenDef[2] = @"\n+";					// TOKEN_NEWLINE
			TokenDef[3] = @"(//[^\n]*|/\*(.*?)\*/)";	// COMMENT // ... | /* ... */
			TokenDef[9] = @"[-+]?[0-9]+\.[0-9]+";			// DOUBLE+ =	[ '-%' ]  Digit {Digit} . Digit {Digit}
			TokenDef[10] = @"(0x[0-9A-Fa-f]+|0b[01]+|[-+]?[0-9]+)";	// INTEGER = [ '-%' ]  Digit {Digit} | [ '0x%' | '0b%' ]  HexDigit {HexDigit}
			TokenDef[11] = @"""(""""|\\.|[^""])*""";					// STRING, keeps backslashed quotemarks
			TokenDef[12] = @"[a-zA-Z_]+[a-zA-Z_0-9]*";		// VAR/FUNCTION: Letter { Letter | Digit }
			TokenDef[15] = @"(\+\+|\-\-|>=|<=|\+=|\-=|\*=|/=|%=|\^=|!=|==|&&|\|\||<<|>>|[/!%&=@#<>,:;~\-\\\$\*\+\?\^\.\|])";			// SYMBOL: // + - * / = > < ! % & @ . : ; 
			TokenDef[16] = @"'(\\.|[^'])*'";		// CHAR -- same as with STRING
			TokenDef[13] = @"[\(\[\{]";			// OPENBRACKET: ( [ { ...
			TokenDef[14] = @"[\)\]\}]"; 			// CLOSEBRACKET: ) ] } ...
		}

		/// <summary>
		/// Compiles one regex per non-empty definition; it must run before NextTokenL, and changes
		/// to TokenDef only take effect after another Reset.
		/// </summary>
		public override void Reset()
		{
			base.Reset();
			TokenRegex = new Regex[ TokenDef.Length ];
			for ( int i = 0; i < TokenDef.Length; i++ )
			{
				if ( TokenDef[i] != null && TokenDef[i] != "" )
					TokenRegex[i] = new Regex( TokenDef[i], RegexOptions.Singleline | RegexOptions.CultureInvariant );
			}
		}

		protected override TToken NextTokenL()
		{
			// find out which token is next in source
			TToken TK = null;
			for ( int i = 0; i < TokenDef.Length; i++ )
			{
				Match m;
				if ( TokenDef[i] != null )
				{
					// Match searches forward from CurrPos, so the index check is what requires the
					// token to start exactly at the current position.
					m = TokenRegex[i].Match( Source, CurrPos );
					if ( m.Success && m.Index == CurrPos )
					{
						TK = CreateNewToken();
						TK.Line = CurrLine;
						TK.Column = CurrColumn;
						TK.Type = (TTokenType)i;
						TK.s = m.Value;
						break;
					}
				}
			}
			// A character no regex matches, such as a quote with no closing quote, becomes a
			// one-character symbol.
			if ( TK == null )								// unknown token
			{
				TK = CreateNewToken();
				TK.Line = CurrLine;
				TK.Column = CurrColumn;
				TK.Type = TTokenType.TOKEN_SYMBOL;
				TK.s = Source.Substring( CurrPos, 1 );
			}
			return TK;
		}
	}

	/// <summary>
	/// Hand-written C-like scanner: each branch moves i past the token, and the token text is
	/// Source from CurrPos to i.
	/// </summary>
	public class TCTokenizer : TTokenizer
	{
		protected override TToken NextTokenL()
		{
			TTokenType type = TTokenType.TOKEN_EOF;
			char c = Source[ CurrPos ], cc = ' ';
			int i = CurrPos;
			if ( i + 1 < Source.Length ) cc = Source[ i+1 ];

			if ( InsideMultilineComment )
			{
				type = TTokenType.TOKEN_COMMENT;
				i++;
				if ( Source.Length > 1 )
				{
					while ( i < Source.Length && ! (Source[i-1] == '*' && Source[i] == '/') ) i++;
					if ( i < Source.Length ) { InsideMultilineComment = false; i++; }
				}
			}
			else if ( c == ' ' || c == '\t' )
			{ type = TTokenType.TOKEN_SPACE; while ( i < Source.Length && (Source[i] == ' ' || Source[i] == '\t' )) i++; }
			else if ( c == '\\' && cc == '\n')	// whitespace...
			{ type = TTokenType.TOKEN_SPACE; i += 2; CurrLine++; }
			else if ( c == '\n' )
			{   type = TTokenType.TOKEN_NEWLINE; while ( i < Source.Length && Source[i] == '\n' ) i++; }
			else if ( c == '/' && cc == '/' )
			{ type = TTokenType.TOKEN_COMMENT; i+=2; while ( i < Source.Length && Source[i] != '\n' ) i++; }
			else if ( c == '/' && cc == '*' )
			{ type = TTokenType.TOKEN_COMMENT; i+=3; 
				while ( i < Source.Length && ! (Source[i-1] == '*' && Source[i] == '/') ) i++;
				if ( ! ( i < Source.Length ) ) InsideMultilineComment = true;
				else i++;
			}
			else if ( c == '(' || c == '[' || c == '{' )
			{ type = TTokenType.TOKEN_OPEN_BRACKET; i++; }
			else if ( c == ')' || c == ']' || c == '}' )
			{ type = TTokenType.TOKEN_CLOSE_BRACKET; i++; }
			else if ( c == '\"' || c == '\'' ) // " '
			{
				if ( c == '\"' ) type = TTokenType.TOKEN_STRING;
				else type = TTokenType.TOKEN_CHAR;
				while ( true ) // again the multiple quotemarks that count as one
				{
					i++;
					while ( i < Source.Length && Source[i] != c && Source[i] != '\n' ) i++;
					if ( i >= Source.Length ) break;
					int bs = 0;
					while ( i-1-bs > CurrPos && Source[i-1-bs] == '\\' ) bs++;
					if ( bs % 2 == 1 ) // and again backslash is escape, so \" gets skipped
					{ }
					else break;
				}
				i++;
			}else if ( (c == '-' || c == '+') && cc >= '0' && cc <= '9'
					|| c >= '0' && c <= '9' )
			{
				type = TTokenType.TOKEN_INTEGER; 
				i++;
				while ( i < Source.Length && Source[i] >= '0' && Source[i] <= '9' ) i++;
				if ( i+1 < Source.Length && Source[i] == '.' && Source[i+1] >= '0' && Source[i+1] <= '9' )
				{
					type = TTokenType.TOKEN_DOUBLE;
					i++; 
					while ( i < Source.Length && Source[i] >= '0' && Source[i] <= '9' ) i++;
				}
				else if ( i+1 < Source.Length && (Source[i] == 'x' || Source[i] == 'b') && isHexDigit( Source[i+1] ) )
				{
					i++;
					while( i < Source.Length && isHexDigit( Source[i] ) ) i++;
				}
			}
			else if ( c == '_' || (Uppercase(c) >= 'A' && Uppercase(c) <= 'Z') )
			{ type = TTokenType.TOKEN_WORD; i++; while ( i < Source.Length && ( Source[i] == '_' || ( Uppercase( Source[i] ) >= 'A' && Uppercase( Source[i] ) <= 'Z' ) || ( Source[i] >= '0' && Source[i] <= '9' ) ) ) i++; }
			else 
			{
				type = TTokenType.TOKEN_SYMBOL; 
				i++;
				if ( cc != ' ' )
				{
					// check for 2-char tokens
					string str = "    .   ++  --  $   [   !   ~   -   +   *   /   %   >=  <=  ==  >   <   !=  &   |   ^   &&  ||  =   +=  -=  *=  /=  %=  ^=  <<  >>  ->  ##  &=  |= >>= <<= ";
					// Looks the character pair up between spaces in the table, e.g. ">=" is found
					// and takes two characters; at most two characters are ever consumed.
					string test = " " + c + cc + " ";
					int pos = str.IndexOf( test );
					if ( pos >= 0 ) i++;
				}
			}

			// Reached when a branch overshoots the end, e.g. a source that ends inside an
			// unterminated quote; the rest of the text is returned as an EOF token.
			if ( i > Source.Length )
			{
				AddParseError( 1, "Unexpected end of source" );
				i = Source.Length;
				type = TTokenType.TOKEN_EOF;
			}

			// type is defined.  all we need to do is return the string value of this token
			TToken retval = CreateNewToken();
			retval.Type = type;
			retval.Line = CurrLine;
			retval.Column = CurrColumn;
			retval.s = Source.Substring( CurrPos, i - CurrPos );

			return retval;
		}

		private char Uppercase( char c )
		{
			if ( c >= 'a' && c <= 'z' ) return (char)(c - 'a' + 'A');
			return c;
		}

		private bool isHexDigit( char c )
		{
			if ( (c >= '0' && c <= '9') || (Uppercase(c) >= 'A' && Uppercase(c) <= 'F') ) return true;
			return false;
		}
	}
}
