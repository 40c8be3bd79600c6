/*
 * Turns C-like source text into TToken objects. When GroupBrackets is set, tokens between matching
 * brackets are nested into TOKEN_GROUP tokens under one root group. TTokenizer drives the loop:
 * NextToken asks the virtual NextTokenL for a token at CurrPos, advances position, line and column
 * by its text, and drops spaces, newlines or comments as the Ignore flags say. ParseGroup collects
 * the tokens and folds a group each time a close bracket arrives. TRegexTokenizer supplies
 * NextTokenL by trying one regex per token type, and problems are recorded as TParseError entries
 * in ParseErrors. Reset must run before parsing.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Globalization;

namespace veldadex {
	#region Tokenizer
	
	/// <summary>
	/// A token for the tokenizer
	/// </summary>
	public class TToken {
		public TTokenType Type;
		public string s; // numbers = the string; strings = C-code of the string (with quotes)
		public int Line;
		public int Column;
		public List<TToken> SubTokens; // for token group and method call
		
		public TToken()
		{
		}
		
		// construct a token group with all tokens from the list
		public TToken(List<TToken> lst)
		{
			Type = TTokenType.TOKEN_GROUP;
			s = "(";
			SubTokens = lst;
			// Position is copied from the first subtoken; an empty or null list, or a null first
			// entry, leaves line and column at 0.
			if ((lst != null) && (lst.Count > 0) && (lst[0] != null)) {
				Line = lst[0].Line;
				Column = lst[0].Column;
			}
		}
		
		public TToken(TToken tk)
		{
			Type = tk.Type;
			s = tk.s;
			Line = tk.Line;
			Column = tk.Column;
			// Shallow: the copy shares the same SubTokens list, and Clone replaces it with a
			// recursively cloned one.
			SubTokens = tk.SubTokens; // for token group
		}
		
		public virtual TToken Clone()
		{
			TToken tk = new TToken(this);
			if (SubTokens != null) {
				tk.SubTokens = new List<TToken>();
				for (int j = 0; j < SubTokens.Count; j++) {
					tk.SubTokens.Add(SubTokens[j].Clone());
				}
			}
			return tk;
		}
		
		/// <summary>
		/// Accepts "0x" hex, "0b" binary, forms containing "E" and plain decimals; any other token
		/// type, or any parse failure, yields 0. Example: "0x1F" gives 31 and "1E3" gives 1000.
		/// </summary>
		public virtual long GetInt64()
		{
			if (Type == TTokenType.TOKEN_INTEGER) {
				try {
					if (s.StartsWith("0x")) {
						return Convert.ToInt64(s.Substring(2), 16);
					} else if (s.StartsWith("0b")) {
						return Convert.ToInt64(s.Substring(2), 2);
					} else {
						if (s.Contains("E")) {
							// exponential notation
							long val = 0;
							const NumberStyles NUMBER_STYLES =
								NumberStyles.Integer |
								NumberStyles.AllowExponent;
							CultureInfo culture;
							// NUMBER_STYLES never includes AllowCurrencySymbol, so
							// InvariantCulture is always chosen.
							if ((NUMBER_STYLES & NumberStyles.AllowCurrencySymbol) != 0) {
								culture = new CultureInfo("en-US");
							} else {
								culture = CultureInfo.InvariantCulture;
							}
							if (long.TryParse(s, NUMBER_STYLES, culture, out val)) {
								return val;
							}
							return long.Parse(s);
						} else {
							return long.Parse(s);
						}
					}
				} catch {
					// ignored
				}
			}
			return 0;
		}
		
		public virtual double GetDouble()
		{
			// Integer tokens are widened through GetInt64; double text is parsed with
			// InvariantCulture, so '.' is the decimal separator, and a failure yields 0.
			if (Type == TTokenType.TOKEN_INTEGER) {
				return GetInt64();
			}
			if (Type == TTokenType.TOKEN_DOUBLE) {
				try {
					return double.Parse(s, CultureInfo.InvariantCulture);
				} catch {
					// ignored
				}
			}
			return 0;
		}
		
		public string GetString()
		{
			string res = s;
			if (IsString()) { // strip initial and final quotes
				// Text shorter than two characters cannot hold a pair of quotes and gives an empty
				// string.
				if (res.Length < 2) {
					return "";
				}
				char cQuotes = res[0];
				// Outer quotes are stripped and a doubled quote character collapses to one.
				// Backslash escapes are then decoded: \xHH, \n, \r and \t, while any other
				// backslash is dropped and the next character kept. Example: a\x41\nb becomes aA,
				// a newline, then b. j++ steps past the produced character, so the backslash left
				// by \\ is not read again.
				res = res.Substring(1, res.Length - 2).Replace("" + cQuotes + cQuotes, "" + cQuotes);
				// remove single backslashes
				int j = 0;
				do {
					j = res.IndexOf('\\', j);
					if ((j >= 0) && (j + 1 < res.Length)) {
						if ((j + 3 < res.Length) && (res[j + 1] == 'x') && Uri.IsHexDigit(res[j + 2]) && Uri.IsHexDigit(res[j + 3])) {
							int val = Convert.ToInt32(res.Substring(j + 2, 2), 16);
							res = res.Substring(0, j) + (char)val + res.Substring(j + 4);
						} else if (res[j + 1] == 'n') {
							res = res.Substring(0, j) + '\n' + res.Substring(j + 2);
						} else if (res[j + 1] == 'r') {
							res = res.Substring(0, j) + '\r' + res.Substring(j + 2);
						} else if (res[j + 1] == 't') {
							res = res.Substring(0, j) + '\t' + res.Substring(j + 2);
						} else {
							res = res.Substring(0, j) + res.Substring(j + 1);
						}
						j++;
					} else {
						j = -1;
					}
				} while (j >= 0);
			}
			return res;
		}
		
		/// <summary>
		/// Debug form: a type letter prefix, groups listed in parentheses, and method calls as
		/// name(args), with null arguments shown as null and no parentheses when there are none.
		/// </summary>
		public override string ToString()
		{
			switch (Type) {
				case TTokenType.TOKEN_INTEGER:
					return "I:" + GetInt64();
				case TTokenType.TOKEN_DOUBLE:
					return "N:" + GetDouble();
				case TTokenType.TOKEN_STRING:
					return "S:\"" + GetString() + "\"";
				case TTokenType.TOKEN_WORD:
					return "W:" + s;
				case TTokenType.TOKEN_CHAR:
					return "C:'" + GetString() + "'";
				case TTokenType.TOKEN_COMMENT:
					return "CM";
				case TTokenType.TOKEN_NEWLINE:
					return "NL";
				case TTokenType.TOKEN_SPACE:
					return "SP";
				case TTokenType.TOKEN_SYMBOL:
					return "Y:" + s;
				case TTokenType.TOKEN_OPEN_BRACKET:
				case TTokenType.TOKEN_CLOSE_BRACKET:
					return "B:" + s;
				case TTokenType.TOKEN_GROUP:
					string strv = "";
					foreach (TToken tk in SubTokens) {
						if (strv != "") {
							strv += ", ";
						}
						strv += tk.ToString();
					}
					return "(" + strv + ")";
				case TTokenType.TOKEN_METHODCALL:
					strv = "";
					for (int j = 0; j < SubTokens.Count; j++) {
						if (j > 0) {
							strv += ", ";
						}
						if (SubTokens[j] == null) {
							strv += "null";
						} else {
							strv += SubTokens[j].ToString();
						}
					}
					if (strv == "") {
						return s;
					} else {
						return s + "(" + strv + ")";
					}
				case TTokenType.TOKEN_EOF:
					return "EOF";
				default:
					return "???";
			}
		}
		
		public bool IsNumber()
		{
			return (Type == TTokenType.TOKEN_INTEGER) || (Type == TTokenType.TOKEN_DOUBLE);
		}
		
		public bool IsString()
		{
			return (Type == TTokenType.TOKEN_STRING) || (Type == TTokenType.TOKEN_CHAR);
		}
		
		/// <summary>
		/// Rebuilds source-like text: symbols are padded with spaces and comments vanish. Groups
		/// are wrapped in [] when s is "[" and in parentheses for any other opening text.
		/// </summary>
		public string ToPlainText()
		{
			string ris;
			switch (Type) {
				case TTokenType.TOKEN_SPACE:
				case TTokenType.TOKEN_NEWLINE:
				case TTokenType.TOKEN_DOUBLE:
				case TTokenType.TOKEN_INTEGER:
				case TTokenType.TOKEN_WORD:
				case TTokenType.TOKEN_OPEN_BRACKET:
				case TTokenType.TOKEN_CLOSE_BRACKET:
					return s;
				case TTokenType.TOKEN_SYMBOL:
					return " " + s + " ";
				case TTokenType.TOKEN_STRING:
				case TTokenType.TOKEN_CHAR:
					return s;
				case TTokenType.TOKEN_COMMENT:
					return "";
				case TTokenType.TOKEN_GROUP:
					ris = "";
					for (int j = 0; j < SubTokens.Count; j++) {
						ris += SubTokens[j].ToPlainText();
					}
					if (s == "[") {
						return "[" + ris + "]";
					} else {
						return "(" + ris + ")";
					}
				case TTokenType.TOKEN_METHODCALL:
					{
						string sPar1 = "";
						ris = "";
						// SubTokens[0] is the target: a non-letter s gives an operator form, a
						// letter s a member call, and the remaining entries become arguments.
						// Example: s "Foo" with x,1,2 gives x.Foo(1, 2); s "+" with a,b gives (a)
						// + (b).
						if ((SubTokens != null) && (SubTokens.Count >= 1) && (SubTokens[0] != null)) {
							sPar1 = SubTokens[0].ToPlainText();
						}
						if (sPar1.Length > 0) {
							if ((s.Length > 0) && (!char.IsLetter(s[0]))) {
								ris += "(" + sPar1 + ") " + s + " ";
							} else {
								ris += sPar1 + "." + s;
							}
						} else {
							ris += s;
						}
						if ((SubTokens != null) && (SubTokens.Count > 1)) {
							ris += "(";
							for (int j = 1; j < SubTokens.Count; j++) {
								if (j > 1) {
									ris += ", ";
								}
								ris += SubTokens[j].ToPlainText();
							}
							ris += ")";
						}
						return ris;
					}
				default:
					return "";
			}
		}
	}
	
	public class TParseError {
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
		
		public override string ToString()
		{
			string sPrefix;
			// Severity above 1 is an error, otherwise a warning; Column is stored but never
			// printed.
			if (Severity > 1) {
				sPrefix = "error:";
			} else {
				sPrefix = "warning:";
			}
			if ((File != null) && (File.Length > 0)) {
				return File + ":" + Line + ": " + sPrefix + " " + Error;
			} else {
				return sPrefix + " " + Error;
			}
		}
	}

	public class TTokenizer {
		/// <summary>Code doesn't see this tokens</summary>
		public bool IgnoreSPACE = false;
		/// <summary>Code doesn't see this tokens</summary>
		public bool IgnoreNEWLINE = false;
		/// <summary>Code doesn't see this tokens</summary>
		public bool IgnoreCOMMENT = false;
		/// <summary>List of errors found during parsing</summary>
		public List<TParseError> ParseErrors = new List<TParseError>();
		/// <summary>Group open-close brackets</summary>
		public bool GroupBrackets = true;
		/// <summary>Name of the file parsed</summary>
		public string CurrFile;
		/// <summary>Current line number</summary>
		public int CurrLine;
		/// <summary>Current column</summary>
		public int CurrColumn;
		/// <summary>Position of the tokenizer in Source string</summary>
		public int CurrPos;
		/// <summary>This is the root element found by Parse(). It's a token group.</summary>
		public TToken Token;
		protected string Source;
		protected bool InsideMultilineComment; // when DetectCommentType is enabled
		/// <summary>
		/// Set when the previous NextToken call returned a newline.
		/// </summary>
		private bool LastWasNL;
		
		/// <summary>
		/// Starts line and column at 1, clears errors and makes a fresh empty root group; ParseLine
		/// is the one that sets CurrPos to zero.
		/// </summary>
		public virtual void Reset()
		{
			CurrLine = 1;
			CurrColumn = 1;
			ParseErrors.Clear();
			LastWasNL = false;
			InsideMultilineComment = false;
			Token = CreateNewToken();
			Token.Type = TTokenType.TOKEN_GROUP;
			Token.SubTokens = new List<TToken>();
		}
		
		/// <summary>
		/// Substituding method. When this method is called the only unprocessed part of
		/// the text is in Source string starting at CurrPos. This method should identify
		/// the next token in the text and return it. The token identification is left to subclasses.
		/// </summary>
		/// <returns>Returns the recognized token</returns>
		protected virtual TToken NextTokenL() {
			TToken tk = CreateNewToken();
			tk.Type = TTokenType.TOKEN_SYMBOL;
			tk.Line = CurrLine;
			tk.Column = CurrColumn;
			tk.s = Source.Substring(CurrPos, 1);
			return tk;
		}
		
		/// <summary>
		/// Should allow the creation of specialized token
		/// </summary>
		/// <returns>Return a new token</returns>
		protected virtual TToken CreateNewToken()
		{
			return new TToken();
		}

		public virtual TToken NextToken()
		{
			bool IgnoreNewlines = IgnoreNEWLINE;
			// After a returned newline, a newline reached in the next call is skipped even when
			// IgnoreNEWLINE is false.
			if (LastWasNL) {
				// This patch is for CPP
				IgnoreNewlines = true;
			}
			bool bSkipping = true;
			TToken tk = null;
			while (bSkipping) {
				if (CurrPos >= Source.Length) { // END OF TEXT
					tk = CreateNewToken();
					tk.Type = TTokenType.TOKEN_EOF;
					break;
				}
				tk = NextTokenL();
				LastWasNL = false;
				bSkipping = false;
				if (tk != null) {
					// Position and column advance by the token text; a number carrying SubTokens
					// also skips its first subtoken's text.
					int iDelta = tk.s.Length;
					if (tk.IsNumber() && (tk.SubTokens != null)) {
						iDelta += tk.SubTokens[0].s.Length;
					}
					CurrColumn += iDelta;
					CurrPos += iDelta;
					// suppress ignorable tokens
					if (tk.Type == TTokenType.TOKEN_NEWLINE) {
						CurrColumn = 1;
						// Every character of a newline token counts as one line, so "\n\n\n"
						// advances three lines and the column goes back to 1.
						CurrLine += tk.s.Length;
						if (IgnoreNewlines) {
							bSkipping = true;
						}
						LastWasNL = true;
					} else if (tk.Type == TTokenType.TOKEN_SPACE) {
						if (IgnoreSPACE) {
							bSkipping = true;
						}
					} else if (tk.Type == TTokenType.TOKEN_COMMENT) {
						int colAfter = CurrColumn;
						int it = 0;
						while (it >= 0) {
							it = tk.s.IndexOf('\n', it);
							if (it >= 0) {
								colAfter = tk.s.Length - it;
								CurrLine++;
								it++;
							}
						}
						CurrColumn = colAfter;
						if (IgnoreCOMMENT) {
							bSkipping = true;
						}
					}
				}
			} // while skipping;
			return tk;
		}
		
		public static string GetCloseBracket(string OpenBracket)
		{
			if (OpenBracket == "(") {
				return ")";
			}
			if (OpenBracket == "[") {
				return "]";
			}
			if (OpenBracket == "{") {
				return "}";
			}
			if (OpenBracket == "<") {
				return ">";
			}
			return "?";
		}
		
		/// <summary>
		/// Group tokens when GroupBrackets is true
		/// </summary>
		private void ParseGroup()
		{
			// Tokens collect in the root's SubTokens, and runs of comment tokens or of newline
			// tokens are merged into one. A close bracket is never stored: it turns the nearest
			// earlier open bracket into a TOKEN_GROUP holding every token after it. Inner groups
			// are already converted, so the backward search skips them. Example: f(a[1]) yields
			// W:f, then a ( group holding W:a and a [ group holding I:1.
			while (true) {
				TToken tk = NextToken();
				if (tk == null) {
					continue;
				}
				if (tk.Type == TTokenType.TOKEN_EOF) {
					break;
				}
				if ((tk.Type == TTokenType.TOKEN_COMMENT) && (Token.SubTokens.Count > 0) && (Token.SubTokens[Token.SubTokens.Count - 1].Type == TTokenType.TOKEN_COMMENT)) {
					Token.SubTokens[Token.SubTokens.Count - 1].s += tk.s;
					continue;
				}
				if ((tk.Type == TTokenType.TOKEN_NEWLINE) && (Token.SubTokens.Count > 0) && (Token.SubTokens[Token.SubTokens.Count - 1].Type == TTokenType.TOKEN_NEWLINE)) {
					Token.SubTokens[Token.SubTokens.Count - 1].s += tk.s;
					continue;
				}
				if (GroupBrackets && (tk.Type == TTokenType.TOKEN_CLOSE_BRACKET)) {
					bool bFound = false;
					for (int j = Token.SubTokens.Count - 1; j >= 0; j--) {
						if (Token.SubTokens[j].Type == TTokenType.TOKEN_OPEN_BRACKET) {
							if (GetCloseBracket(Token.SubTokens[j].s) != tk.s) {
								// A mismatched pair is only a warning (severity 1), and the group
								// is still closed.
								AddParseError(1, "Close bracket mismatch, found '" + tk.s + "' expected '" + GetCloseBracket(Token.SubTokens[j].s) + "'");
							}
							Token.SubTokens[j].Type = TTokenType.TOKEN_GROUP;
							Token.SubTokens[j].SubTokens = Token.SubTokens.GetRange(j + 1, Token.SubTokens.Count - j - 1);
							//removing tokens inside parenthesis
							Token.SubTokens.RemoveRange(j + 1, Token.SubTokens.Count - j - 1);
							bFound = true;
							break;
						}
					}
					if (bFound) {
						continue;
					}
					// A close bracket with no open one ends parsing and leaves the rest of the
					// source untokenized; open brackets never closed stay as plain tokens.
					AddParseError(1, "End of file expected.");
					break;
				}
				Token.SubTokens.Add(tk);
			}
		}
		
		/// <summary>
		/// Call tokenizer asking if it contains open block
		/// </summary>
		/// <param name="src">A line of C code entered</param>
		public void ParseLine(string src)
		{
			// ParseLine does not Reset, so repeated calls append to the same root and keep
			// counting lines, and a bracket opened on one line can close on a later one. Reset
			// must have run first so the root group exists, along with the regexes in
			// TRegexTokenizer.
			CurrPos = 0;
			Source = src.Replace("\r\n", "\n");
			ParseGroup();
		}
		
		/// <summary>
		/// Call tokenizer for parsing at once the full file
		/// </summary>
		/// <param name="src">Complete C file</param>
		public void ParseAll(string src)
		{
			Reset();
			// Null or empty input leaves an empty root group.
			if (string.IsNullOrEmpty(src)) {
				return;
			}
			ParseLine(src);
		}

		public void AddParseError(int severity, string msg)
		{
			// The position recorded is the tokenizer's current one, after the offending token was
			// consumed.
			TParseError err = new TParseError(CurrFile, CurrLine, CurrColumn, severity, msg);
			ParseErrors.Add(err);
		}
	}
	
	public class TRegexTokenizer : TTokenizer {
		/// <summary>
		/// Regex for recognizing tokens
		/// </summary>
		private Regex[] TokenRegex;
		/// <summary>
		/// Regex definitions for recognizing tokens. Replace as you need before calling Reset()
		/// </summary>
		public string[] TokenDef = new string[20];
		
		public TRegexTokenizer()
		{
			// Each pattern sits at the index of its TTokenType value; NextTokenL tries them in
			// index order, so where two match at the same position the lower index wins.
			TokenDef[(int)TTokenType.TOKEN_SPACE] = "[ \\t]+";
			TokenDef[(int)TTokenType.TOKEN_NEWLINE] = "\\n+";
			TokenDef[(int)TTokenType.TOKEN_COMMENT] = "(//[^\\n]*|/\\*(.*?)\\*/)";
			TokenDef[(int)TTokenType.TOKEN_DOUBLE] = "[-+]?[0-9]+\\.[0-9]+";
			TokenDef[(int)TTokenType.TOKEN_INTEGER] = "(0x[0-9A-Fa-f]+|0b[01]+|[-+]?[0-9]+)";
			// Inside a string, a doubled quote and a backslash-quote do not end it; GetString
			// later undoes both forms.
			TokenDef[(int)TTokenType.TOKEN_STRING] = "\"(\"\"|\\\\.|[^\"])*\"";
			TokenDef[(int)TTokenType.TOKEN_WORD] = "[a-zA-Z_]+[a-zA-Z_0-9]*";
			TokenDef[(int)TTokenType.TOKEN_SYMBOL] = "(\\+\\+|\\-\\-|>=|<=|\\+=|\\-=|\\*=|/=|%=|\\^=|!=|==|&&|\\|\\||<<|>>|[/!%&=@#<>,:;~\\-\\\\\\$\\*\\+\\?\\^\\.\\|])";
			TokenDef[(int)TTokenType.TOKEN_CHAR] = "'(\\\\.|[^'])*'";
			TokenDef[(int)TTokenType.TOKEN_OPEN_BRACKET] = "[\\(\\[\\{]";
			TokenDef[(int)TTokenType.TOKEN_CLOSE_BRACKET] = "[\\)\\]\\}]";
		}
		
		public override void Reset()
		{
			base.Reset();
			TokenRegex = new Regex[TokenDef.Length];
			// Patterns are compiled here, so TokenDef edits take effect only at the next Reset.
			for (int j = 0; j < TokenDef.Length; j++) {
				if ((TokenDef[j] != null) && (TokenDef[j] != "")) {
					TokenRegex[j] = new Regex(TokenDef[j], RegexOptions.Singleline | RegexOptions.CultureInvariant);
				}
			}
		}
		
		/// <summary>
		/// Substituding method. When this method is called the only unprocessed part of
		/// the text is in Source string starting at CurrPos. This method should identify
		/// the next token in the text and return it. The token identification is left to subclasses.
		/// </summary>
		/// <returns>Returns the recognized token</returns>
		protected override TToken NextTokenL() {
			TToken tk = null;
			for (int j = 0; j < TokenDef.Length; j++) {
				if (TokenDef[j] != null) {
					// Match searches onward from CurrPos; a match found further along is
					// discarded, and only one starting exactly at CurrPos counts.
					Match match = TokenRegex[j].Match(Source, CurrPos);
					if (match.Success && (match.Index == CurrPos)) {
						tk = CreateNewToken();
						tk.Line = CurrLine;
						tk.Column = CurrColumn;
						tk.Type = (TTokenType)j;
						tk.s = match.Value;
						break;
					}
				}
			}
			// When no pattern matches, one character becomes a symbol, so each call consumes at
			// least one character.
			if (tk == null) {
				tk = CreateNewToken();
				tk.Line = CurrLine;
				tk.Column = CurrColumn;
				tk.Type = TTokenType.TOKEN_SYMBOL;
				tk.s = Source.Substring(CurrPos, 1);
			}
			return tk;
		}
	}

	#endregion
}
