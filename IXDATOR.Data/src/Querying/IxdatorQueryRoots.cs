/*
 * Two static factories build an IxdatorQuery for a struct transaction-object type, rooted either
 * at an entity definition id or at root text.
 */
namespace IXDATOR.Data.Querying;
/// <summary>
/// Entry points for building typed queries.
/// </summary>
public static class IxdatorQueryRoots
{
    public static IxdatorQuery<T> Query<T>(Guid entityDefinitionId) where T : struct, ITransactionObject
    {
        return new IxdatorQuery<T>(entityDefinitionId);
    }

    /// <summary>
    /// Hands the text unchanged to the query constructor.
    /// </summary>
    public static IxdatorQuery<T> Query<T>(string rootText) where T : struct, ITransactionObject
    {
        return new IxdatorQuery<T>(rootText);
    }
}
