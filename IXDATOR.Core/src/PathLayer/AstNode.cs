/*
 * Base records of the path-layer syntax tree: every node keeps the source range it was read from;
 * expressions, identifiers and conditions derive from it.
 */
using IXDATOR.Core.DataSource;

namespace IXDATOR.Core.PathLayer;

public abstract record AstNode(TextView Range);

public abstract record AstExpr(TextView Range) : AstNode(Range);

public sealed record AstIdent(TextView Range) : AstExpr(Range);

public abstract record AstCondition(TextView Range) : AstNode(Range);
