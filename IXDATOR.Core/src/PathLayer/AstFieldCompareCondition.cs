/*
 * Condition node comparing a named field, with an optional type guard, against a literal.
 */
using IXDATOR.Core.DataSource;

namespace IXDATOR.Core.PathLayer;

public sealed record AstFieldCompareCondition(AstIdent? TypeGuard, AstIdent FieldName, AstCompareOp Op, AstLiteral Value, TextView Range) : AstCondition(Range)
{
}
