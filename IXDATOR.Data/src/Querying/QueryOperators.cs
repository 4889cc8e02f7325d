/*
 * Query steps derive from one abstract record, and the filter step holds only strings.
 */
namespace IXDATOR.Data.Querying;

internal abstract record QueryOp;

internal sealed record WhereOp(string Parameter, string Body, string Text) : QueryOp;
