/*
 * Lists token kinds, numbered implicitly from zero in declared order, so reordering members
 * changes their values.
 */
namespace veldadex
{
    public enum TTokenType
    {
        /// <summary>
        /// Value 0, so an unset TTokenType reads as this.
        /// </summary>
        TOKEN_EOF,
        TOKEN_SPACE,
        TOKEN_NEWLINE,
        TOKEN_COMMENT,
        TOKEN_USERDEF1,
        TOKEN_USERDEF2,
        TOKEN_USERDEF3,
        TOKEN_USERDEF4,
        TOKEN_USERDEF5,
        TOKEN_DOUBLE,
        TOKEN_INTEGER,
        TOKEN_STRING,
        TOKEN_WORD,
        TOKEN_OPEN_BRACKET,
        TOKEN_CLOSE_BRACKET,
        TOKEN_SYMBOL,
        TOKEN_CHAR,
        TOKEN_GROUP,
        TOKEN_METHODCALL
    };
}
