using System;
using System.Text.RegularExpressions;

namespace NorsaTec
{
	public enum TTokenType
    {
        TOKEN_EOF, //! End of file

        TOKEN_SPACE, //! Space
        TOKEN_NEWLINE, //! New line

        TOKEN_COMMENT, //! Comment

        TOKEN_USERDEF1, //! User defined
        TOKEN_USERDEF2, //! User defined
        TOKEN_USERDEF3, //! User defined
        TOKEN_USERDEF4, //! User defined
        TOKEN_USERDEF5, //! User defined

        TOKEN_DOUBLE, //! Double number
        TOKEN_INTEGER, //! Integer number
        TOKEN_STRING, //! String
        TOKEN_WORD, //! Word

        TOKEN_OPEN_BRACKET, //! (
        TOKEN_CLOSE_BRACKET, //! )

        TOKEN_SYMBOL, //! Symbol
        TOKEN_CHAR, //! Char

        TOKEN_GROUP, //!Group - created by ParseGroup function
        TOKEN_METHODCALL//! Method call - created by ParseGroup function
    }
}
