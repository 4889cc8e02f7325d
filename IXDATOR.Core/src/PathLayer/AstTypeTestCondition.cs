/*
 * Condition node holding only the type name to test plus its source range.
 */
using IXDATOR.Core.DataSource;

namespace IXDATOR.Core.PathLayer;

public sealed record AstTypeTestCondition(AstIdent TypeName, TextView Range) : AstCondition(Range)
{
}
