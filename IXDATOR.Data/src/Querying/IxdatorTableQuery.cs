/*
 * Turns a query into a table-view description that can be re-emitted with changed sort and group
 * settings, or marks it read-only with a reason when its shape cannot be represented. Parse and
 * FromModel accept only a root followed by Where filters, then sorts, then at most one GroupBy,
 * and resolve each sort or group member key to a field id of the root entity. ToQueryText rebuilds
 * text from SourceText plus the stored sorts and group, mapping field ids back to keys, while a
 * read-only query returns its original text unchanged. The three parse-related exception types
 * become read-only results instead of propagating.
 */
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;

namespace IXDATOR.Data.Querying;

internal sealed class IxdatorTableQuery
{
    /// <summary>
    /// Returned verbatim by ToQueryText whenever IsEditable is false.
    /// </summary>
    public required string OriginalQueryText;

    /// <summary>
    /// For editable queries this holds only the root and any Where filters; ToQueryText appends
    /// sorts and grouping to it on each call.
    /// </summary>
    public required string SourceText;
    public required Guid EntityDefinitionId;
    public required bool IsEditable;
    public TableQuerySort[] Sorts = [];
    public TableQueryGroup[] GroupedBy = [];
    /// <summary>
    /// Set only by ReadOnly; it stays null for editable queries.
    /// </summary>
    public string? ReadOnlyReason;

    public string ToQueryText(DbSession dbSession)
    {
        if (!IsEditable)
            return OriginalQueryText;

        var query = SourceText;

        // The first sort becomes OrderBy or OrderByDescending and later ones ThenBy or
        // ThenByDescending, so sorts A ascending then B descending give ".OrderBy(x =>
        // x.A).ThenByDescending(x => x.B)".
        for (int i = 0; i < Sorts.Length; ++i)
        {
            var sort = Sorts[i];
            string method = GetSortMethod(i == 0, sort.Direction);
            query += $$""".{{method}}(x => x.{{GetQueryMemberKey(sort.FieldId, dbSession)}})""";
        }

        // Only the first group is emitted; FromModel never stores more than one.
        if (GroupedBy.Length > 0)
        {
            var group = GroupedBy[0];
            query += $$""".GroupBy(x => x.{{GetQueryMemberKey(group.FieldId, dbSession)}})""";
        }

        return query;
    }

    private string GetQueryMemberKey(Guid fieldId, DbSession dbSession)
    {
        // If the field id no longer resolves in the session's model, the Guid text is written in
        // place of a key.
        return dbSession.ModelCollection.TryGetById(fieldId, out FieldDefinition? fieldDefinition)
            ? fieldDefinition.Key
            : fieldId.ToString();
    }

    private static string GetSortMethod(bool firstSort, Dir direction) =>
        firstSort 
            ? direction == Dir.Descending ? "OrderByDescending" : "OrderBy"
            : direction == Dir.Descending ? "ThenByDescending" : "ThenBy";

    public static IxdatorTableQuery Parse(DbSession session, string queryText)
    {
        try
        {
            IxdatorQueryModel model = IxdatorQueryParser.Parse(queryText);
            return FromModel(session, model, queryText);
        }
        catch (Exception ex) when (
            ex is QueryParseException or NotSupportedException or FormatException)
        {
            // Still tries to recover the root entity id from the raw text, so the read-only result
            // can carry the table it targets.
            return ReadOnly(queryText, TryRootEntityId(session, queryText), ex.Message);
        }
    }

    public static IxdatorTableQuery FromModel(DbSession session, IxdatorQueryModel model) =>
        FromModel(session, model, model.ToQueryText());

    private static IxdatorTableQuery FromModel(DbSession session, IxdatorQueryModel model, string originalQueryText)
    {
        try
        {
            QueryContext environment = QueryContext.Create(session, model.Root);
            // A root without an entity gives a read-only result with Guid.Empty as its entity id.
            if (environment.Entity is null)
                return ReadOnly(originalQueryText, Guid.Empty, "The query root is not a table-editable object source.");

            string sourceText = RootText(model.Root);
            var sorts = new List<TableQuerySort>();
            var groups = new List<TableQueryGroup>();
            // Enforces the order Where, then sorts, then one group: a Where after any sort or
            // group makes the whole query read-only.
            bool sawOrderingOrGroup = false;

            foreach (var op in model.Operations)
            {
                switch (op)
                {
                    case WhereOp where:
                        if (sawOrderingOrGroup)
                            return ReadOnly(originalQueryText, environment.Entity.Id, "Where after sorting/grouping is not table-editable.");
                        // The filter text is copied verbatim, so filters are kept but never
                        // edited.
                        sourceText += $".Where({where.Text})";
                        break;

                    case SortOp sort:
                    {
                        sawOrderingOrGroup = true;
                        // A sort after a GroupBy is rejected, which keeps stored sorts ahead of
                        // the group in the rebuilt text.
                        if (groups.Count > 0)
                            return ReadOnly(originalQueryText, environment.Entity.Id, "Sorting after grouping is not table-editable.");

                        var field = environment.Entity.GetFieldWithKey(sort.Member);
                        if (field is null)
                            return ReadOnly(originalQueryText, environment.Entity.Id, $"Unknown sort member '{sort.Member}'.");
                        sorts.Add(new TableQuerySort { FieldId = field.Id, Direction = sort.Direction });
                        break;
                    }

                    case GroupByOp group:
                    {
                        sawOrderingOrGroup = true;
                        if (groups.Count > 0)
                            return ReadOnly(originalQueryText, environment.Entity.Id, "Multiple GroupBy operators are not table-editable in v1.");

                        var field = environment.Entity.GetFieldWithKey(group.Member);
                        if (field is null)
                            return ReadOnly(originalQueryText, environment.Entity.Id, $"Unknown group member '{group.Member}'.");
                        groups.Add(new TableQueryGroup { FieldId = field.Id });
                        break;
                    }

                    default:
                        return ReadOnly(originalQueryText, environment.Entity.Id, "Operator is not table-editable.");
                }
            }

            return new IxdatorTableQuery
            {
                OriginalQueryText = originalQueryText,
                SourceText = sourceText,
                EntityDefinitionId = environment.Entity.Id,
                IsEditable = true,
                Sorts = sorts.ToArray(),
                GroupedBy = groups.ToArray(),
            };
        }
        catch (Exception ex) when (
            ex is QueryParseException or NotSupportedException or FormatException)
        {
            return ReadOnly(originalQueryText, Guid.Empty, ex.Message);
        }
    }

    private static IxdatorTableQuery ReadOnly(string queryText, Guid entityDefinitionId, string reason) =>
        new()
        {
            OriginalQueryText = queryText,
            SourceText = queryText,
            EntityDefinitionId = entityDefinitionId,
            IsEditable = false,
            ReadOnlyReason = reason,
        };

    /// <summary>
    /// Rebuilds the root syntax for each root kind; an unknown kind throws
    /// ArgumentOutOfRangeException, which FromModel's exception filter does not catch.
    /// </summary>
    private static string RootText(QueryRoot root) => root switch
    {
        TypeRoot typeRoot => $"typ({typeRoot.EntityDefinitionId})",
        TypeKeyRoot typeRoot => typeRoot.EntityKey,
        ObjectAssocRoot objectAssoc => $"obj({objectAssoc.ObjectId}).aso({objectAssoc.AssociationFieldId})",
        ObjectAssocKeyRoot objectAssoc => $"obj({objectAssoc.ObjectId}).{objectAssoc.AssocKey}",
        ObjectListRoot objectList => $"objs({string.Join(", ", objectList.ObjectIds)})",
        _ => throw new System.ArgumentOutOfRangeException(nameof(root)),
    };

    private static Guid TryRootEntityId(DbSession session, string queryText)
    {
        try
        {
            // Takes the first top-level dot-separated segment; for "typ(...)" the text between the
            // parentheses is parsed as a Guid, and any other segment is looked up as an entity
            // key.
            string root = IxdatorQueryParser.SplitTopLevel(queryText, '.')[0].Trim();
            if (root.StartsWith("typ(", StringComparison.Ordinal) && root.EndsWith(')'))
                return Guid.Parse(root[4..^1]);
            return QueryMetadata.Entity(session, root)?.Id ?? Guid.Empty;
        }
        catch
        {
            // Any failure here, including a malformed Guid, yields Guid.Empty instead of an
            // exception.
            return Guid.Empty;
        }
    }
}
