/*
 * Turns a query model (a starting point plus an ordered list of filter, sort and grouping steps)
 * back into query text, and resolves that starting point into the object ids and entity type to
 * query. The text is built by writing the root and then appending each step in list order. The
 * context comes from metadata lookups and searches on a DbSession, and unknown names raise
 * QueryParseException.
 */
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;

namespace IXDATOR.Data.Querying;

sealed record IxdatorQueryModel(
    QueryRoot Root,
    List<QueryOp> Operations)
{
    /// <summary>
    /// Operations of any type other than WhereOp, SortOp and GroupByOp match no case and add
    /// nothing to the text.
    /// </summary>
    public string ToQueryText()
    {
        var sb = Root switch {
            TypeRoot t => $"typ({t.EntityDefinitionId})",
            TypeKeyRoot tk => tk.EntityKey,
            ObjectAssocRoot o => $"obj({o.ObjectId}).aso({o.AssociationFieldId})",
            ObjectAssocKeyRoot o => $"obj({o.ObjectId}).{o.AssocKey}",
            ObjectListRoot o => $"objs({string.Join(", ", o.ObjectIds)})",
            _ => throw new ArgumentOutOfRangeException(),
        };
        // Only the first SortOp in the whole list becomes OrderBy, even with a Where or GroupBy in
        // between. For example, Sort asc, Where, Sort desc gives
        // .OrderBy(...).Where(...).ThenByDescending(...).
        var firstSort = true;

        foreach (var op in Operations)
        {
            switch (op)
            {
                case WhereOp w:
                    sb += $".Where({w.Text})";
                    break;

                case SortOp s:
                    var sortMethod = GetSortMethod(firstSort, s.Direction);
                    firstSort = false;

                    sb += $".{sortMethod}({s.Parameter} => {s.Parameter}.{s.Member})";
                    break;

                case GroupByOp g:
                    sb += $".GroupBy({g.Parameter} => {g.Parameter}.{g.Member})";
                    break;
            }
        }

        return sb;
    }

    /// <summary>
    /// Any direction other than Dir.Descending gives the ascending method.
    /// </summary>
    private static string GetSortMethod(bool firstSort, Dir direction) => firstSort switch
    {
        true => direction == Dir.Descending ? "OrderByDescending" : "OrderBy",
        _ => direction == Dir.Descending ? "ThenByDescending" : "ThenBy"
    };
}

sealed record SortOp(string Parameter, string Member, Dir Direction) : QueryOp;
sealed record GroupByOp(string Parameter, string Member) : QueryOp;

readonly record struct QueryContext(
    Guid[] ObjectIds,
    EntityDefinition? Entity)
{
    /// <summary>
    /// Only an object list root gives a null Entity, and its ids are used as given. Type roots
    /// return every id that Searcher finds for the resolved entity.
    /// </summary>
    public static QueryContext Create(DbSession s, QueryRoot root)
    {
        return root switch {
            ObjectListRoot o => new (o.ObjectIds, Entity: null),
            TypeRoot t => QueryMetadata.Entity(s, t.EntityDefinitionId) is { } entity
                ? new(Searcher.Search(s, entity.Id), entity)
                : throw new QueryParseException($"Unknown entity '{t.EntityDefinitionId}'."),
            TypeKeyRoot tk => QueryMetadata.Entity(s, tk.EntityKey) is { } entity
                ? new(Searcher.Search(s, entity.Id), entity)
                : throw new QueryParseException($"Unknown entity '{tk.EntityKey}'."),
            ObjectAssocRoot a => CreateAssoc(s, a),
            ObjectAssocKeyRoot a => CreateAssoc(s, a),
            _ => throw new ArgumentOutOfRangeException(nameof(root)),
        };
    }

    /// <summary>
    /// The object's own type is looked up first, so that the association id is checked against that
    /// entity's fields. The result holds the linked object ids, typed as the field's other entity.
    /// </summary>
    private static QueryContext CreateAssoc(DbSession s, ObjectAssocRoot r)
    {
        if (!s.ModelCollection.TryGetById<EntityDefinition>(s.GetTypId(r.ObjectId), out var objectEntity))
            throw new QueryParseException($"Unknown object '{r.ObjectId}'.");

        var field = QueryMetadata.Assoc(s, objectEntity, r.AssociationFieldId)
                 ?? throw new QueryParseException($"Unknown association '{r.AssociationFieldId}'.");

        return new(
            s.EnumerateAso(r.ObjectId, field.Id)
              .Select(static x => x.ObjId)
              .ToArray(),
            field.OtherEntity);
    }

    /// <summary>
    /// Same steps as the id overload, but the association is found by its key.
    /// </summary>
    private static QueryContext CreateAssoc(DbSession s, ObjectAssocKeyRoot r)
    {
        if (!s.ModelCollection.TryGetById<EntityDefinition>(s.GetTypId(r.ObjectId), out var objectEntity))
            throw new QueryParseException($"Unknown object '{r.ObjectId}'.");

        var field = QueryMetadata.Assoc(s, objectEntity, r.AssocKey)
                 ?? throw new QueryParseException($"Unknown association '{r.AssocKey}'.");

        return new(
            s.EnumerateAso(r.ObjectId, field.Id)
             .Select(static x => x.ObjId)
             .ToArray(),
            field.OtherEntity);
    }
}
