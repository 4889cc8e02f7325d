/*
 * The commit history of a database, kept in its own LightningDB database "history": one
 * MemoryPack-serialized HistoryCommit per commit, under its id as an 8-byte big-endian key, so key
 * order is commit order. WriteCommit runs before the changeset is written, comparing each change
 * with the value the object database still holds; GetCommits reads newest first.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using IXDATOR.Data.Model;
using LightningDB;
using MemoryPack;

namespace IXDATOR.Data.DatabaseLayer;

/// <summary>
/// Turns a change set into one history record per commit, and reads those records back. WriteCommit
/// walks the change set in key order. For each key it looks up the value the object database held
/// before this commit, within the same write transaction. ToEvent uses the key's length to decide
/// whether an object, field value or association row really changed. Events are grouped by object
/// id and stored as one HistoryCommit under the next free id. GetCommits walks the records from the
/// highest id down, filtering by time and, optionally, by object.
/// </summary>
internal static class History
{
    const string DatabaseName = "history";
    /// <summary>
    /// Key lengths tell rows apart: an object row is its 16-byte id, a value row adds the 16-byte
    /// field id, and an association row adds the other object's id and field id, 64 bytes in all.
    /// </summary>
    const int ObjKeyLength = 16;
    const int ValKeyLength = 32;
    const int AsoKeyLength = 64;

    public static void WriteCommit(Arena arena, DbEnvironment environment, LightningTransaction transaction, ChangeSet? changeSet,
        DateTime timestampUtc, Guid userId, ModelCollection modelCollection)
    {
        // Without a change set there is nothing to record, and no history record is written.
        if (changeSet == null)
            return;

        var eventsByObject = new Dictionary<Guid, List<HistoryEvent>>();
        var cursor = changeSet.CreateCursor();
        if (cursor.SetRange([0x00]) == ResultCode.Success)
        {
            do
            {
                var (result, flaggedKey, value) = cursor.GetCurrent();
                if (result != ResultCode.Success)
                    break;

                // The change set's cursor shows keys with their trailing ValueFlag byte, which is
                // stripped to get the object database key.
                var key = flaggedKey[..^1];
                bool deleted = (ValueFlag)flaggedKey[^1] == ValueFlag.Delete;
                // The write transaction has not received the change set yet, so this reads the
                // value committed before this commit, and found tells ToEvent whether the row
                // existed.
                var (found, _, oldValue) = transaction.Get(environment.ObjectDb, key);
                var old = found == MDBResultCode.Success ? oldValue.AsSpan() : ReadOnlySpan<byte>.Empty;

                if (ToEvent(key, deleted, old, value, found == MDBResultCode.Success, modelCollection) is { } historyEvent)
                {
                    // The first 16 bytes of every row key are the object id, so all events of one
                    // object share a list.
                    var objId = MemoryMarshal.Read<Guid>(key);
                    if (!eventsByObject.TryGetValue(objId, out var events))
                        eventsByObject[objId] = events = [];
                    events.Add(historyEvent);
                }
            } while (cursor.Next().ResultCode == ResultCode.Success);
        }

        // A commit whose changes yield no event, such as rewriting a field with the same text,
        // leaves no record and takes no id.
        if (eventsByObject.Count == 0)
            return;

        var database = Open(transaction, create: true)!;
        // Keys are 8-byte big-endian ids, so byte order matches numeric order and Last gives the
        // highest id; e.g. a last key 00 00 00 00 00 00 00 05 gives the new commit id 6, and an
        // empty history gives id 1.
        long lastId = 0;
        using (var last = transaction.CreateCursor(database))
        {
            if (last.Last().Item1 == MDBResultCode.Success)
                lastId = BinaryPrimitives.ReadInt64BigEndian(last.GetCurrent().Item2.AsSpan());
        }

        var commit = new HistoryCommit
        {
            CommitId = new IncrementalId(lastId + 1),
            TimestampUtc = timestampUtc,
            UserId = userId,
            EventsByObject = eventsByObject,
        };
        Span<byte> commitKey = stackalloc byte[8];
        BinaryPrimitives.WriteInt64BigEndian(commitKey, commit.CommitId.Id);
        transaction.Put(database, commitKey, MemoryPackSerializer.Serialize(commit));
    }

    private static HistoryEvent? ToEvent(ReadOnlySpan<byte> key, bool deleted, ReadOnlySpan<byte> old, ReadOnlySpan<byte> value,
        bool existed, ModelCollection modelCollection)
    {
        // The key's length selects the row kind; a row that was already in the requested state
        // yields null rather than an event.
        switch (key.Length)
        {
            case ObjKeyLength when deleted:
                return existed ? HistoryEvent.ObjDeleted() : null;
            // Putting an object row that already existed is not a creation; for a new row the type
            // id is read from the new value as an ObjValue.
            case ObjKeyLength:
                return existed ? null : HistoryEvent.ObjCreated(MemoryMarshal.Read<ObjValue>(value).TypId);
            case ValKeyLength:
            {
                var fldId = MemoryMarshal.Read<Guid>(key[ObjKeyLength..]);
                // A missing old row and a deleted new row both count as empty text, so e.g.
                // deleting a value whose text was "" records nothing.
                string oldText = existed ? ConvertToString(modelCollection, fldId, old) : "";
                string newText = deleted ? "" : ConvertToString(modelCollection, fldId, value);
                return oldText == newText ? null : HistoryEvent.FldChanged(fldId, oldText, newText);
            }
            // Association rows carry no value to compare; only their appearance or removal is
            // recorded.
            case AsoKeyLength:
            {
                var fldId = MemoryMarshal.Read<Guid>(key[ObjKeyLength..]);
                var objBId = MemoryMarshal.Read<Guid>(key[ValKeyLength..]);
                var fldBId = MemoryMarshal.Read<Guid>(key[(ValKeyLength + ObjKeyLength)..]);
                if (deleted)
                    return existed ? HistoryEvent.AsoRemoved(fldId, objBId, fldBId) : null;
                return existed ? null : HistoryEvent.AsoAdded(fldId, objBId, fldBId);
            }
            default:
                return null;
        }
    }

    /// <summary>
    /// A value row starts with its ValueTyp byte, which the field type does not read.
    /// </summary>
    private static string ConvertToString(ModelCollection modelCollection, Guid fldId, ReadOnlySpan<byte> row)
    {
        // An empty row, or one holding only the type byte, has no payload and reads as empty text.
        if (row.Length <= 1)
            return "";
        // A field id the model does not know is shown as its payload in hex, e.g. bytes 01 AB as
        // "01AB".
        return modelCollection.TryGetById<FieldDefinition>(fldId, out var field)
            ? field.FieldTypeInstance.ConvertToString(row[1..])
            : Convert.ToHexString(row[1..]);
    }

    /// <summary>
    /// Up to count commits made before startTime, newest first; with onlyInvolvingObj, only the
    /// commits that changed that object.
    /// </summary>
    public static HistoryCommit[] GetCommits(DbEnvironment environment, DateTime startTime, int count, Guid? onlyInvolvingObj = null)
    {
        var commits = new List<HistoryCommit>();
        using var transaction = environment.LightningEnvironment.BeginTransaction(TransactionBeginFlags.ReadOnly);
        // Before the first recorded commit there is no history database; the open without Create
        // fails, Open returns null, and there are no commits.
        var database = Open(transaction, create: false);
        if (database == null)
            return [];

        using var cursor = transaction.CreateCursor(database);
        // TimestampUtc is compared in UTC; a startTime of Local or Unspecified kind is converted
        // from local time first.
        var startUtc = startTime.ToUniversalTime();
        if (cursor.Last().Item1 != MDBResultCode.Success)
            return [];

        // The walk goes from the highest id down; records at or after startUtc, or without the
        // object, are skipped and the walk goes on until count records are collected or the lowest
        // id is passed.
        do
        {
            var commit = MemoryPackSerializer.Deserialize<HistoryCommit>(cursor.GetCurrent().Item3.AsSpan())!;
            if (commit.TimestampUtc >= startUtc)
                continue;
            if (onlyInvolvingObj is { } objId && !commit.EventsByObject.ContainsKey(objId))
                continue;
            commits.Add(commit);
        } while (commits.Count < count && cursor.Previous().Item1 == MDBResultCode.Success);

        return commits.ToArray();
    }

    private static LightningDatabase? Open(LightningTransaction transaction, bool create)
    {
        try
        {
            return transaction.OpenDatabase(DatabaseName,
                new DatabaseConfiguration { Flags = create ? DatabaseOpenFlags.Create : DatabaseOpenFlags.None }, closeOnDispose: false);
        }
        catch (LightningException) when (!create)
        {
            return null;
        }
    }
}
