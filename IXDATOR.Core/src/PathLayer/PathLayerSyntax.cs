/*
 * Vocabulary of the path language's syntax: the token kinds a lexer produces, the condition,
 * comparison and logical operators of its syntax tree, and the severities of its diagnostics.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using IXDATOR.Data.Querying;

namespace IXDATOR.Core.PathLayer;

public enum TokenKind : byte {
    /// <summary>
    /// Because EndOfFile is zero, an uninitialised TokenKind, such as default(TokenKind), reads as
    /// EndOfFile.
    /// </summary>
    EndOfFile = 0,

    Identifier = 1,
    Number = 2,
    String = 3,

    KeywordThis = 4,
    KeywordRepeat = 5,
    KeywordAnd = 6,
    KeywordOr = 7,
    KeywordTrue = 8,
    KeywordFalse = 9,

    Dollar = 10,
    Arrow = 11,
    Dot = 12,
    Comma = 13,
    Colon = 14,
    LParen = 15,
    RParen = 16,
    LBracket = 17,
    RBracket = 18,
    Equals = 19,
    NotEquals = 20,
}

public enum AstConditionOp {
    And,
    Or,
}

public enum AstCompareOp {
    Equals,
    NotEquals,
}

public enum AstLogicalOp {
    And,
    Or,
}

public enum PathLangDiagnosticSeverity : byte {
    Warning,
    Error,
}
