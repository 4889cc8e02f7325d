using IXDATOR.Data;
using IXDATOR.Data.Querying;

namespace IXDATOR.Core.Querying;

/// <summary>
/// Executes an <see cref="IxdatorQuery{T}"/> through the given server procedures.
/// </summary>
internal static class IxdatorQueryInvocation
{
    /// <summary>
    /// Sends the query's text, not the expression tree, and returns the
    /// result the server procedures produce for it.
    /// </summary>
    public static Task<QueryResult> InvokeAsync<T>(this IxdatorQuery<T> query, IServerProcedures serverProcedures)
        where T : struct, ITransactionObject
        => serverProcedures.ExecuteQueryText(query.ToQueryText());
}
