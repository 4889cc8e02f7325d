/*
 * Finds the objects of a type, with their subtypes, that pass a search criterion, as the session
 * sees them, its own changes included. A field criterion is answered from the field index when the
 * field type keeps one and the session holds no changes; every other criterion is tested on the
 * values. On commit, UpdateSearchIndex moves the index entries of each changed value.
 */
using System.Runtime.InteropServices;
using IXDATOR.Data.Model;
using LightningDB;

namespace IXDATOR.Data.DatabaseLayer;

/// <summary>
/// Finds the ids of objects of a type and all its descendant types that pass a criterion tree,
/// reading through the session so that its uncommitted changes count. Candidates are the session's
/// objects in enumeration order, kept when their type is in the set. A top-level field criterion on
/// an indexed field type is answered from the index when the session has no changes. Every other
/// criterion is tested object by object in Matches. UpdateSearchIndex runs at commit against the
/// write transaction and moves each changed value's index keys from the old value to the new one.
/// </summary>
internal static class Searcher
{
    const int ObjKeyLength = 16;
    const int ValKeyLength = 32;

    /// <summary>
    /// With int.MaxValue as the limit, every match is returned.
    /// </summary>
    public static Guid[] Search(DbSession session, Guid typId, SearchCriterion? criterion = null)
    {
        return Search(session, typId, criterion, int.MaxValue).ToArray();
    }

    /// <summary>
    /// Ids for which GetObjFromGuid gives no object are left out, so fewer than maxCount objects
    /// may come back.
    /// </summary>
    public static IEnumerable<T> Search<T>(DbSession session, SearchCriterion criterion, int maxCount)
        where T : struct, ITransactionObject
    {
        foreach (var objId in Search(session, T.TypId, criterion, maxCount))
        {
            if (session.GetObjFromGuid<T>(objId) is { } obj)
                yield return obj;
        }
    }

    private static List<Guid> Search(DbSession session, Guid typId, SearchCriterion? criterion, int maxCount)
    {
        // Seeding the set with the type itself means a type id the model doesn't know still finds
        // objects of exactly that id.
        var types = new HashSet<Guid> { typId };
        if (session.ModelCollection.TryGetById<EntityDefinition>(typId, out var entity))
            AddChildren(entity, types);

        // Objects are taken in key order, so results come in a stable order.
        var candidates = session.EnumerateObjs().Where(x => types.Contains(x.Item2)).Select(x => x.Item1).ToList();

        var results = new List<Guid>();
        // Filter is lazy, so breaking at maxCount stops testing the remaining candidates.
        foreach (var objId in Filter(session, candidates, criterion))
        {
            if (results.Count >= maxCount)
                break;
            results.Add(objId);
        }

        return results;
    }

    private static void AddChildren(EntityDefinition entity, HashSet<Guid> types)
    {
        foreach (var child in entity.Children)
        {
            // Add returns false for a type already in the set, so a type reached twice is not
            // walked again.
            if (types.Add(child.Id))
                AddChildren(child, types);
        }
    }

    private static IEnumerable<Guid> Filter(DbSession session, List<Guid> candidates, SearchCriterion? criterion)
    {
        // Only a field criterion at the top level may use the index; field criteria inside a
        // MultiCriterion always go through Matches. Intersecting with the candidates keeps their
        // order and drops indexed ids of other types.
        if (criterion is FieldCriterion { } fieldCriterion && TrySearchIndex(session, fieldCriterion, out var indexed))
            return candidates.Where(indexed.Contains);

        return candidates.Where(objId => Matches(session, objId, criterion));
    }

    private static bool Matches(DbSession session, Guid objId, SearchCriterion? criterion)
    {
        switch (criterion)
        {
            case null:
                return true;
            case FullTextCriterion fullText:
                return MatchesFullText(session, objId, fullText.Value);
            case MultiCriterion { Type: MultiCriterion.MultiType.And } multi:
                // And over no criteria is true, as All is on an empty sequence.
                return multi.Criterions.All(x => Matches(session, objId, x));
            case MultiCriterion multi:
                // Any is false on an empty sequence, so an empty Or is made true explicitly, like
                // an empty And.
                return multi.Criterions.Length == 0 || multi.Criterions.Any(x => Matches(session, objId, x));
            case FieldCriterion field:
                return MatchesField(session, objId, field);
            default:
                throw new ArgumentOutOfRangeException(nameof(criterion));
        }
    }

    private static bool MatchesFullText(DbSession session, Guid objId, string text)
    {
        // Null separators split on white space; e.g. "ab  cd" gives two words, and a blank text
        // matches every object.
        var words = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return true;

        if (!session.ModelCollection.TryGetById<EntityDefinition>(session.GetTypId(objId), out var entity))
            return false;

        var values = new List<string>();
        // Fields are collected from the object's own type up through each Parent, so inherited
        // fields count too.
        for (var e = entity; e != null; e = e.Parent)
        {
            foreach (var field in e.FieldDefinitions)
                values.Add(session.GetFldValueAsString(objId, field.Id));
        }

        // Each word may match a different field: "ab cd" matches the values "xAB" and "Cd".
        return words.All(word => values.Any(value => value.Contains(word, StringComparison.OrdinalIgnoreCase)));
    }

    private static bool MatchesField(DbSession session, Guid objId, FieldCriterion criterion)
    {
        // A field the model doesn't know, or one whose type isn't searchable, matches nothing.
        if (!session.ModelCollection.TryGetById<FieldDefinition>(criterion.FieldId, out var field) || field.Search is not { } search)
            return false;

        var filter = GetFilter(search, criterion);
        // The value is read into a scoped arena, so it is used only within Match.
        using var scope = session.Arena.Scope();
        return search.Match(filter, session.GetFldValue(objId, criterion.FieldId, scope.Arena));
    }

    private static object GetFilter(ISearchableFieldType search, FieldCriterion criterion)
    {
        // Filter is never serialized, so a query received as bytes rebuilds it from FilterData,
        // and a null FilterData counts as no bytes.
        return criterion.Filter ?? search.DeserializeFilter(criterion.FilterData ?? []);
    }

    /// <summary>
    /// The index holds committed values only, so it answers for a session without changes.
    /// </summary>
    private static bool TrySearchIndex(DbSession session, FieldCriterion criterion, out HashSet<Guid> found)
    {
        found = [];
        if (session.HasChanges()
            || !session.ModelCollection.TryGetById<FieldDefinition>(criterion.FieldId, out var field)
            || field.Search is not IIndexedFieldType indexed)
            return false;

        var filter = GetFilter(indexed, criterion);
        // When the field type can't answer this filter from its index, the caller falls back to
        // per-object tests.
        if (!indexed.CanSearchIndex(filter))
            return false;

        var environment = session.DbEnvironment;
        // The index is read in a read-only transaction of its own, not through the session's
        // store.
        using var transaction = environment.LightningEnvironment.BeginTransaction(TransactionBeginFlags.ReadOnly);
        // An out parameter can't be captured by a lambda, so the set is reached through a local;
        // the callback returns true for every id, and the set ignores duplicates.
        var results = found;
        indexed.SearchIndex(filter, new FieldIndexReader(transaction, environment, criterion.FieldId), id => results.Add(id) || true);
        return true;
    }

    /// <summary>
    /// Runs before the changeset is written, so the object database still holds the old values.
    /// </summary>
    public static void UpdateSearchIndex(DbSession session, LightningTransaction transaction, ChangeSet? changeSet)
    {
        if (changeSet == null)
            return;

        var environment = session.DbEnvironment;
        var keys = new FieldIndexKeys(transaction, environment.FieldIndex);
        var cursor = changeSet.CreateCursor();
        // With no entry at or after a zero byte there is nothing to update.
        if (cursor.SetRange([0x00]) != ResultCode.Success)
            return;

        do
        {
            var (result, flaggedKey, value) = cursor.GetCurrent();
            if (result != ResultCode.Success)
                break;

            var key = flaggedKey[..^1];
            // Only value rows, the object id followed by the field id, hold indexed values; object
            // and association rows are skipped.
            if (key.Length != ValKeyLength)
                continue;

            var objId = MemoryMarshal.Read<Guid>(key);
            var fldId = MemoryMarshal.Read<Guid>(key[ObjKeyLength..]);
            if (!session.ModelCollection.TryGetById<FieldDefinition>(fldId, out var field) || field.Search is not IIndexedFieldType indexed)
                continue;

            // The write transaction still holds the previous committed value here, so its index
            // keys are the ones to remove; with no earlier value, nothing is removed.
            var (found, _, old) = transaction.Get(environment.ObjectDb, key);
            if (found == MDBResultCode.Success && old.AsSpan().Length > 0)
            {
                keys.Target(fldId, objId, remove: true);
                // [1..] skips the ValueTyp byte that starts each value row, so the field type sees
                // only its payload.
                indexed.GetIndexKeys(old.AsSpan()[1..], keys);
            }

            // A Delete entry only removes keys; a put also adds the new value's keys, so e.g.
            // changing a value from A to B takes A's keys out and puts B's in.
            if ((ValueFlag)flaggedKey[^1] == ValueFlag.AddModify && value.Length > 0)
            {
                keys.Target(fldId, objId, remove: false);
                indexed.GetIndexKeys(value[1..], keys);
            }
        } while (cursor.Next().ResultCode == ResultCode.Success);
    }
}
