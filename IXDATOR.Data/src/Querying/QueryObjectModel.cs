/*
 * Defines MemoryPack-serializable query result shapes and an immutable builder that records
 * LINQ-style calls as query operations over a root. A result carries a success flag, errors, a
 * kind, object ids and groups, where each group nests a further result. Every builder call copies
 * the current operation list, appends one translated operation and returns a new query, so earlier
 * instances stay unchanged and call order becomes operation order.
 */
using MemoryPack;
using System.Linq.Expressions;

namespace IXDATOR.Data.Querying;

[MemoryPackable]
internal partial struct QueryResult
{
    public bool Success;
    public QueryError[]? Errors;
    public QueryResultKind Kind;
    public Guid[]? ObjectIds;
    public QueryGroup[]? Groups;

    /// <summary>
    /// The attribute makes MemoryPack serialize this internal field along with the public ones.
    /// </summary>
    [MemoryPackInclude]
    internal NetworkObjContainer Objects;
}

[MemoryPackable]
internal partial struct QueryError
{
    public string? Code;
    public string? Message;
}

[MemoryPackable]
internal partial struct QueryGroup
{
    public QueryValue Key;
    /// <summary>
    /// Holding a whole result per group lets grouped results nest to any depth.
    /// </summary>
    public QueryResult Items;
}

public sealed class IxdatorQuery<T> where T : struct, ITransactionObject
{
    private readonly IxdatorQueryModel _model;

    public IxdatorQuery(Guid entityDefinitionId)
    {
        _model = new IxdatorQueryModel(new TypeRoot(entityDefinitionId), []);
    }

    public IxdatorQuery(string rootText)
    {
        var parsed = IxdatorQueryParser.Parse(rootText);
        _model = new IxdatorQueryModel(parsed.Root, []);
    }

    private IxdatorQuery(IxdatorQueryModel model)
    {
        _model = model;
    }

    public IxdatorQuery<T> Where(Expression<Func<T, bool>> predicate)
        => Add(IxdatorQueryExpressionTranslator.Where(predicate));

    public IxdatorQuery<T> OrderBy<TKey>(Expression<Func<T, TKey>> key)
        => Add(IxdatorQueryExpressionTranslator.Sort("OrderBy", key));

    public IxdatorQuery<T> OrderByDescending<TKey>(Expression<Func<T, TKey>> key)
        => Add(IxdatorQueryExpressionTranslator.Sort("OrderByDescending", key));

    public IxdatorQuery<T> ThenBy<TKey>(Expression<Func<T, TKey>> key)
        => Add(IxdatorQueryExpressionTranslator.Sort("ThenBy", key));

    public IxdatorQuery<T> ThenByDescending<TKey>(Expression<Func<T, TKey>> key)
        => Add(IxdatorQueryExpressionTranslator.Sort("ThenByDescending", key));

    public IxdatorQuery<T> GroupBy<TKey>(Expression<Func<T, TKey>> key)
        => Add(IxdatorQueryExpressionTranslator.GroupBy(key));

    internal IxdatorQueryModel ToModel() => _model;

    public string ToQueryText() => ToModel().ToQueryText();

    private IxdatorQuery<T> Add(QueryOp op)
    {
        // Copying rather than appending in place keeps the query this was called on unchanged.
        var ops = new List<QueryOp>(_model.Operations) { op };
        return new(new IxdatorQueryModel(_model.Root, ops));
    }
}
