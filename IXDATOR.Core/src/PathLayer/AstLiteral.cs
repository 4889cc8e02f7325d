/*
 * Abstract base for literal nodes, so each concrete literal kind must derive from it.
 */
using IXDATOR.Core.DataSource;

namespace IXDATOR.Core.PathLayer;

public abstract record AstLiteral(TextView Range) : AstNode(Range)
{
}
