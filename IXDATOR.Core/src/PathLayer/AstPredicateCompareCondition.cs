/*
 * Condition node comparing a named predicate's result on an argument expression with a literal.
 */
using IXDATOR.Core.DataSource;

namespace IXDATOR.Core.PathLayer;

public sealed record AstPredicateCompareCondition(AstIdent PredicateName, AstExpr Argument, AstCompareOp Op, AstLiteral Value, TextView Range) : AstCondition(Range)
{
}
