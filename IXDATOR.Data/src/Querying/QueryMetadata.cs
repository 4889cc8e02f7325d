/*
 * Looks up entity definitions by key or id, and finds fields and associations declared on an
 * entity or on any of its ancestors through the Parent chain.
 */
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
namespace IXDATOR.Data.Querying;
internal static class QueryMetadata
{
    public static EntityDefinition? Entity(DbSession s, string key) => s.ModelCollection.GetByKey<EntityDefinition>(key);
    /// <summary>
    /// A missing id gives null rather than an exception.
    /// </summary>
    public static EntityDefinition? Entity(DbSession s, Guid id) => s.ModelCollection.TryGetById<EntityDefinition>(id, out var e) ? e : null;
    public static FieldDefinition? Field(DbSession s, EntityDefinition e, string key) => Fields(s, e).FirstOrDefault(x => x.Key == key);
    public static ReferenceField? Assoc(DbSession s, EntityDefinition e, string key) => Assocs(s, e).FirstOrDefault(x => x.Key == key);
    public static ReferenceField? Assoc(DbSession s, EntityDefinition e, Guid id) => Assocs(s, e).FirstOrDefault(x => x.Id == id);
    public static IEnumerable<FieldDefinition> Fields(DbSession s, EntityDefinition e) => Lineage(e).SelectMany(x => x.FieldDefinitions);
    private static IEnumerable<ReferenceField> Assocs(DbSession s, EntityDefinition e) => Lineage(e).SelectMany(x => x.ReferenceFields);
    /// <summary>
    /// Yields the topmost ancestor first and the entity itself last. When a key repeats down the
    /// chain, Field and Assoc therefore return the ancestor's definition.
    /// </summary>
    private static IEnumerable<EntityDefinition> Lineage(EntityDefinition e) { var stack = new Stack<EntityDefinition>(); for (var n = e; n != null; n = n.Parent) stack.Push(n); while (stack.Count > 0) yield return stack.Pop(); }
}
