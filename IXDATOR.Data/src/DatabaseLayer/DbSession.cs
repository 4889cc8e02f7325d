using MemoryPack;
using LightningDB;
using IXDATOR.Data.Model;
using IXDATOR.Data.PluginInterfaces;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IXDATOR.Data.DatabaseLayer;

/// <summary>
/// Wraps the database state and ensures ACID
/// This class should be disposed as quickly as possible
/// We should not hold DbSession alive for long specifically during write operations to avoid filling all available space on the storage drive
/// </summary>
public sealed partial class DbSession : IDisposable
{
    private readonly L1Caching _l1Caching;
    private readonly bool _onClient;
    
    public ModelCollection ModelCollection { get; private set; }
    internal Arena Arena { get; set; }
    internal Arena ChangeSetArena { get; set; }
    internal TransactionalKvStore.Cursor Cursor;
    internal TransactionalKvStore Store;
    internal DbEnvironment DbEnvironment;
    internal bool IsReadOnly { get; }
    private Guid user;
    private int _modelVersion = 0;

    /// <summary>
    /// Validation errors produced by the last validator pass, by object.
    /// </summary>
    internal Dictionary<Guid, ValidationError[]> ErrorsByObject = new();
    
    const int ObjKeyLength = 16;    // id(16)
    const int ValKeyLength = ObjKeyLength + ObjKeyLength;   // objId(16) fldId(16)
    const int AsoKeyLength = ValKeyLength + ValKeyLength;   // objId(16) fldId(16) objId(16) fldId(16)
    
    private readonly L1Caching _noCaching = new(false);

    internal int L1Hits => _l1Caching.Hits;
    internal int L1MeasuredPasses => _l1Caching.MeasuredPasses;
    internal int L1FullyCachedPasses => _l1Caching.FullyCachedPasses;
    internal float L1FullyCachedPassRatio => _l1Caching.FullyCachedPassRatio;

    /// <summary>
    /// Why the measured passes missed, by first miss in each pass — the diagnostics for
    /// tuning the retained cache. `changed` misses fall to data changes (real index work);
    /// `stale` & co are version bumps that retained entries may cure.
    /// </summary>
    internal string L1MissBreakdown =>
        $"changed {_l1Caching.PassesFirstMissedBecause(L1MissReason.DataChanged)}, "
        + $"stale {_l1Caching.PassesFirstMissedBecause(L1MissReason.StaleVersion)}, "
        + $"no recording {_l1Caching.PassesFirstMissedBecause(L1MissReason.NoRecording)}, "
        + $"sequence {_l1Caching.PassesFirstMissedBecause(L1MissReason.SequenceChanged)}";

    /// <summary>
    /// The version fingerprint of this sessions's underlying data. Used by the L1 caching layer to ensure that entries are invalidated appropriately when data changes.
    /// By combining model version with session version.
    /// </summary>
    internal int Version => _l1Caching.DataVersion + _modelVersion; 

    /// <summary>
    /// Moves the session's store onto the latest base snapshot of the database, invalidating cached reads when the base changed.
    /// </summary>
    internal void UpdateFromBase()
    {
        // A changed base read snapshot means cached read results are stale
        if (Store.UpdateFromBase())
        {
            _l1Caching.MarkDataChanged();
        }
    }

    /// <summary>
    /// Commits what <paramref name="write"/> puts into a session of its own (data received from the server), then moves
    /// this session onto it: this session's uncommitted edits stay its own, to be saved.
    /// </summary>
    internal void CommitReceived(Action<DbSession> write)
    {
        using (var received = new DbSession(DbEnvironment))
        {
            write(received);
            received.Commit();
        }
        UpdateFromBase();
    }

    /// <summary>
    /// Ends a read pass of the L1 caching layer.
    /// </summary>
    internal void EndReadPass()
    {
        _l1Caching.PassEnd();
    }

    /// <summary>
    /// Note, if you are doing expensive operations such as loading data from a file or importing a large number of objects, you want to 
    /// HOLD ON TO YOUR sessions for as long as possible, DO NOT open new sessions within this scope.
    /// </summary>
    /// <param name="dbEnvironment"></param>
    internal DbSession( DbEnvironment dbEnvironment, Guid userId = default, bool readOnly = false, bool onClient = false)
    {
        using var traceScope = PerfTrace.Systrace.BeginEvent("Create DbSession");

        ModelCollection = dbEnvironment.ModelCollection;

        Arena = new Arena();
        ChangeSetArena = new Arena();
        Store = new TransactionalKvStore(dbEnvironment.LightningEnvironment, dbEnvironment.ObjectDb, ChangeSetArena, readOnly);

        user = userId == Guid.Empty ? dbEnvironment.ServiceUserId : userId;

        Cursor = Store.CreateCursor();

        this.DbEnvironment = dbEnvironment;
        _onClient = onClient;
        _l1Caching = new L1Caching(onClient);
        IsReadOnly = readOnly;
    }

    internal void SetCurrentUser(Guid userId) => user = userId;

    /// <summary>
    /// Replaces the session's model view with a new model, invalidating the L1 caching layer so that cached data doesn't outlive the field layout it was computed with.
    /// </summary>
    /// <param name="modelCollection">The model to run this session against from now on.</param>
    internal void SetModel(ModelCollection modelCollection)
    {
        ModelCollection = modelCollection;
        _modelVersion++;
        _l1Caching.MarkDataChanged();
    }

    /// <summary>
    /// True when the session's changeset holds changes.
    /// </summary>
    /// <returns></returns>
    internal bool HasChanges()
    {
        if (this.Store.ChangeSet == null)
        {
            return false;
        }

        return this.Store.ChangeSet?.Version != 0;
    }

    /// <summary>
    /// Walks the session's changeset and yields the id of every object it touches, each once: one pass over byte keys rather than a lookup per object and field.
    /// </summary>
    internal IEnumerable<Guid> EnumerateChangedObjs()
    {
        if (this.Store.ChangeSet == null)
        {
            yield break;
        }

        var changeCursor = this.Store.ChangeSet.CreateCursor();

        Span<byte> prefixLow = stackalloc byte[2] { 0x00, 0x00 };
        Guid lastObjId = Guid.Empty;
        bool hasLastObj = false;

        if (changeCursor.SetRange(prefixLow) != ResultCode.Success)
        {
            yield break;
        }

        do
        {
            var (result, rawKey, _) = changeCursor.GetCurrent();

            ReadOnlySpan<byte> rawKeySpan = rawKey;
            if (rawKeySpan.Length >= ObjKeyLength + 1)
            {
                ReadOnlySpan<byte> key = rawKeySpan[..^1];
                if (key.Length >= ObjKeyLength)
                {
                    Guid objId = MemoryMarshal.Read<Guid>(key);
                    if (hasLastObj == false || objId != lastObjId)
                    {
                        hasLastObj = true;
                        lastObjId = objId;
                        yield return objId;
                    }
                }
            }
        } while (changeCursor.Next().ResultCode == ResultCode.Success);
    }

    /// <summary>
    /// Writes a received changeset into this session's writable store, to be committed as-is: the move that brings a client's edits into the service.
    /// NOTE: Entries that don't fit the expected key patterns are logged and skipped, so a malformed changeset can't break the application downstream.
    /// </summary>
    /// <param name="changeSet">The server-shaped changeset to apply.</param>
    /// <param name="rejectReadOnlyFields">Drops entries for read-only fields; the service passes this when applying client changesets so a hostile or stale client can't write computed rows.</param>
    /// <returns>The number of entries that were dropped.</returns>
    internal int ApplyChangeSet(NetworkChangeSetContainer changeSet, bool rejectReadOnlyFields = false)
    {
        EnsureWritable();

        _l1Caching.MarkDataChanged();

        byte[] data = changeSet.Data ?? Array.Empty<byte>();
        int position = 0;
        int dropped = 0;

        while (position < data.Length)
        {
            if (!ChangeSetFormat.TryRead7BitEncodedInt(data, ref position, out int keyLength) || keyLength < 0 || position + keyLength > data.Length)
                break;
            int keyStart = position;
            position += keyLength;

            if (!ChangeSetFormat.TryRead7BitEncodedInt(data, ref position, out int valueLength) || valueLength < 0 || position + valueLength > data.Length)
                break;
            int valueStart = position;
            position += valueLength;

            ReadOnlySpan<byte> keyWithFlag = data.AsSpan(keyStart, keyLength);
            if (!AcceptChangeSetEntry(keyWithFlag, rejectReadOnlyFields))
            {
                dropped++;
                continue;
            }

            Store.PutRaw(keyWithFlag, data.AsSpan(valueStart, valueLength));
        }

        return dropped;
    }

    /// <summary>
    /// Decides whether a changeset entry may be applied, logging the ways it can't be.
    /// </summary>
    /// <param name="keyWithFlag">The entry's key, including its trailing flag byte.</param>
    /// <param name="rejectReadOnlyFields">See <see cref="ApplyChangeSet"/>.</param>
    private bool AcceptChangeSetEntry(ReadOnlySpan<byte> keyWithFlag, bool rejectReadOnlyFields)
    {
        if (keyWithFlag.Length < 2)
            return Drop($"entry with a {keyWithFlag.Length} byte key");

        ReadOnlySpan<byte> key = keyWithFlag[..^1];

        switch (key.Length)
        {
            case ObjKeyLength:
                return true;

            case ValKeyLength:
                return !rejectReadOnlyFields || RequireWritable(MemoryMarshal.Read<Guid>(key[ObjKeyLength..]));

            case AsoKeyLength:
                return true;

            default:
                return Drop($"entry with an unrecognised {key.Length} byte key");
        }
    }

    /// <summary>
    /// A changeset may only reference the model and the data it ships with: each change row is checked against the local copy of both, and anything dangling is logged and dropped. Rows whose flag byte is 1 are not checked.
    /// </summary>
    /// <returns>The number of change rows dropped.</returns>
    internal int DropDanglingChanges()
    {
        List<byte[]> dangling = new();
        var changeCursor = this.Store.ChangeSet.CreateCursor();
        if (changeCursor.SetRange([0x00, 0x00]) == ResultCode.Success)
        {
            do
            {
                var (result, rawKey, _) = changeCursor.GetCurrent();
                ReadOnlySpan<byte> key = rawKey;
                if (key[^1] != 1 && !ReferencesExist(key[..^1]))
                    dangling.Add(key.ToArray());
            } while (changeCursor.Next().ResultCode == ResultCode.Success);
        }

        foreach (byte[] key in dangling)
            this.Store.ChangeSet.Delete(key);

        if (dangling.Count > 0)
            _l1Caching.MarkDataChanged();

        return dangling.Count;
    }

    /// <summary>
    /// Checks the object and field identifiers in a change key against the local data, logging each one a changeset tries to speak about without.
    /// </summary>
    private bool ReferencesExist(ReadOnlySpan<byte> key)
    {
        return key.Length switch
        {
            ValKeyLength => RequireObj(MemoryMarshal.Read<Guid>(key[..ObjKeyLength]), "value") && RequireFld(MemoryMarshal.Read<Guid>(key[ObjKeyLength..]), "value"),
            // An aso change is written in both directions, so its key appears twice: the <objId, fldId, otherObjId, otherFldId> form matches an object row, the <otherObjId, otherFldId, objId, fldId> form an inverse row. Both sides must exist.
            AsoKeyLength => RequireObj(MemoryMarshal.Read<Guid>(key), "association") && RequireObj(MemoryMarshal.Read<Guid>(key[ValKeyLength..]), "association")
                && RequireFld(MemoryMarshal.Read<Guid>(key[ObjKeyLength..]), "association") && RequireFld(MemoryMarshal.Read<Guid>(key[48..]), "association"),
            _ => true,
        };
    }

    private bool RequireObj(Guid objId, string what)
    {
        if (GetTypId(objId) != Guid.Empty)
        {
            return true;
        }

        return Drop($"{what} for object {objId}, which does not exist");
    }

    private bool RequireFld(Guid fldId, string what)
    {
        if (ModelCollection.TryGetById(fldId, out IField _))
        {
            return true;
        }

        return Drop($"{what} for field {fldId}, which is not in the model");
    }

    /// <summary>
    /// Drops a changeset's claim on a read-only field, so the service's own value is never overwritten or cleared by one.
    /// </summary>
    private bool RequireWritable(Guid fldId)
    {
        if (!ModelCollection.TryGetById(fldId, out FieldDefinition field) || !field.IsReadOnly)
        {
            return true;
        }

        return Drop($"value for field {field.FullKey}, which is read-only");
    }

    /// <summary>
    /// Logs a dropped changeset entry.
    /// </summary>
    private static bool Drop(string reason)
    {
        Logging.Log(LogFlags.Business, $"Changeset entry dropped: {reason}");
        return false;
    }
    
    /// <summary>
    /// Writes the changeset to history and searchindex. Then changes the state of the database to unchanged. And commits the changeset to the database.
    /// </summary>
    internal void Commit()
    {
        using var traceScope = PerfTrace.Systrace.BeginEvent("Commit");
        Console.WriteLine("commiting");
        EnsureWritable();

        _l1Caching.MarkDataChanged();

        using (var transaction = DbEnvironment.LightningEnvironment.BeginTransaction())
        {
            DateTime commitTime = DateTime.UtcNow;
            if (!_onClient)
            {
                History.WriteCommit(Arena, DbEnvironment, transaction, Store.ChangeSet, commitTime, user, ModelCollection);
            }
            
            Searcher.UpdateSearchIndex(this, transaction, Store.ChangeSet);
            
            // Write changeset to unchanged.
            Store.Commit(transaction);
            
            transaction.Commit();
        }
        
        this.Cursor.Dispose();
        this.Store.Dispose();
        ChangeSetArena.Reset();
        this.Store = new TransactionalKvStore(this.DbEnvironment.LightningEnvironment, this.DbEnvironment.ObjectDb, ChangeSetArena);
        this.Cursor = Store.CreateCursor();
    }
    
    private readonly Stack<ArrayBufferWriter<byte>> _computedValueBuffers = new();
    
    /// <inheritdoc />
    public Guid GetTypId(Guid objId)
    {
        if (_l1Caching.TryGetValue<L1ObjKey, Guid>(new L1ObjKey { Kind = L1Kind.TypId, ObjId = objId }, out var cached))
        {
            return cached;
        }

        Guid typId = GetTypIdInternal(objId);
        _l1Caching.Insert(new L1ObjKey { Kind = L1Kind.TypId, ObjId = objId }, typId);
        return typId;
    }

    private Guid GetTypIdInternal(Guid objId)
    {
        using var traceScope = PerfTrace.Systrace.BeginEvent("GetTypId");
        ReadOnlySpan<byte> objSpan = MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref objId, 1));
        
        if (this.Store.Get(objSpan, out var val) == ResultCode.Success)
        {
            ObjValue objv = MemoryMarshal.Read<ObjValue>(val);
            return objv.TypId;
        }
        
        return Guid.Empty;
    }
    /// <summary>
    /// Delete the instance of an object. Removes the ObjValue, all field rows and dependant associations.
    /// </summary>
    /// <param name="id"></param>
    internal void DeleteObj(Guid id)
    {
        using var traceScope = PerfTrace.Systrace.BeginEvent("DeleteObj");
        EnsureWritable();

        Guid objTypId = GetTypId(id);

        _l1Caching.MarkDataChanged();

        // Remove one way references pointing at this object before its own rows are deleted.
        RemoveInboundOneWayAso(id, objTypId);

        ReadOnlySpan<byte> objSpan = MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref id, 1));
        Span<byte> asoKey = stackalloc byte[AsoKeyLength];
        
        if (Cursor.SetRange(objSpan) != ResultCode.Success) return;
        
        do
        {
            var (result, rawKey, value) = Cursor.GetCurrent();
            if (result != ResultCode.Success) break;

            ReadOnlySpan<byte> key = rawKey;

            if (key.Length < ObjKeyLength)
            {
                Logging.WaitForDebugger();
            }

            if (!key.Slice(0, ObjKeyLength).SequenceEqual(objSpan)) break;
            
            // Check if this is an association key (objId + fldId + OtherObjId + OtherFldId)
            if (value.Length > 0 && value[0] == 1 && key.Length >= AsoKeyLength)
            {
                Guid fldId = MemoryMarshal.Read<Guid>(key.Slice(ObjKeyLength, ObjKeyLength));
                if (HasInverseRow(fldId))
                {
                    key.Slice(0, ValKeyLength).CopyTo(asoKey.Slice(ValKeyLength, ValKeyLength));
                    key.Slice(ValKeyLength, ValKeyLength).CopyTo(asoKey.Slice(0, ValKeyLength));

                    Store.Delete(asoKey);
                }
            }
            
            Cursor.Delete();
        } while (Cursor.Next().ResultCode == ResultCode.Success);
    }

    /// <summary>
    /// Removes the rows, stored on the sources, of every one way reference that points at the given object.
    /// </summary>
    /// <param name="objId">The object being removed.</param>
    /// <param name="typId">The object's type.</param>
    private void RemoveInboundOneWayAso(Guid objId, Guid typId)
    {
        if (!ModelCollection.TryGetById(typId, out EntityDefinition entityDef)) return;

        List<Guid> sourceFldIds = null;
        foreach (var rt in ModelCollection.References)
        {
            if (!rt.OneWay || !entityDef.IsSubtypeOf(rt.TargetEntity)) continue;
            (sourceFldIds ??= new List<Guid>()).Add(rt.Source.Id);
        }
        if (sourceFldIds == null) return;

        List<byte[]> stale = null;
        Span<byte> prefixLow = stackalloc byte[1];
        if (Cursor.SetRange(prefixLow) == ResultCode.Success)
        {
            do
            {
                var (result, rawKey, value) = Cursor.GetCurrent();
                if (result != ResultCode.Success) break;

                ReadOnlySpan<byte> key = rawKey;
                if (key.Length != AsoKeyLength || MemoryMarshal.Read<Guid>(key.Slice(ValKeyLength, ObjKeyLength)) != objId) continue;
                if (!sourceFldIds.Contains(MemoryMarshal.Read<Guid>(key.Slice(ObjKeyLength, ObjKeyLength)))) continue;

                (stale ??= new List<byte[]>()).Add(key.ToArray());
            } while (Cursor.Next().ResultCode == ResultCode.Success);
        }

        if (stale == null) return;
        foreach (byte[] staleKey in stale)
        {
            Store.Delete(staleKey);
        }
    }

    /// <summary>
    /// Create an obj instance of obj and returns its generated id.
    /// Optionally, a fixed id can be supplied so the object keeps an identity that exists outside the database - this is how schema rows carry their model ids, so existing object data keeps resolving against the model after a service wipe or an import onto another machine.
    /// </summary>
    /// <param name="typId"></param>
    /// <returns></returns>
    public Guid CreateObj(Guid typId, Guid fixedId = default)
    {
        using var traceScope = PerfTrace.Systrace.BeginEvent("CreateObj");
        EnsureWritable();

        _l1Caching.MarkDataChanged();

        Guid objId = fixedId == Guid.Empty ? Guid.CreateVersion7() : fixedId;

        // Insert value to key    
        ObjValue objValue = new ObjValue
        {
            TypId = typId,
            ValueTyp = ValueTyp.Obj,
        };
        ReadOnlySpan<byte> key = MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref objId, 1));
        ReadOnlySpan<byte> val = MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref objValue, 1));
        
        ResultCode result = this.Store.Put(key, val);
        if (result != ResultCode.Success)
        {
            Logging.Log(LogFlags.Error, result.ToString());
        }
                
        return objId;
    }
    
    // NOTE: this could have unintended side effects with null fieldID. Should only be used on aso keys
    private bool HasInverseRow(Guid fldId)
    {
        if (ModelCollection.TryGetById(fldId, out IField fieldDef))
        {
            if (fieldDef is ReferenceField rf)
            {
                return !rf.Reference.OneWay;
            }
        }

        return true;
    }

    /// <summary>
    /// True when the field is a reference field that holds a single target.
    /// </summary>
    private bool IsSingleAso(Guid fldId)
    {
        if (ModelCollection.TryGetById(fldId, out IField fieldDef))
        {
            if (fieldDef is ReferenceField rf)
            {
                return rf.RefType != RefType.Multiple;
            }
        }

        return false;
    }

    /// <summary>
    /// A one way reference keeps its target on the object alone: no inverse row is stored.
    /// </summary>
    private bool CreateOneWayAso(Guid objIdA, Guid fldIdA, Guid objIdB, Guid fldIdB)
    {
        using var traceScope = PerfTrace.Systrace.BeginEvent("CreateOneWayAso");
        EnsureWritable();

        _l1Caching.MarkDataChanged();

        Span<byte> key = stackalloc byte[AsoKeyLength];
        MemoryMarshal.Write(key.Slice(0, ObjKeyLength), objIdA);
        MemoryMarshal.Write(key.Slice(ObjKeyLength, ObjKeyLength), fldIdA);
        MemoryMarshal.Write(key.Slice(ValKeyLength, ObjKeyLength), objIdB);
        MemoryMarshal.Write(key.Slice(48, ObjKeyLength), fldIdB);

        ReadOnlySpan<byte> value = [(byte)1];

        ResultCode result = this.Store.Put(key, value);
        if (result != ResultCode.Success)
        {
            Logging.Log(LogFlags.Error, result.ToString());
            return false;
        }

        return true;
    }

    public bool LinkAso(Guid objIdA, Guid fldIdA, Guid objIdB, Guid fldIdB)
    {
        // Single valued fields can only hold one target: linking replaces whatever was there before
        if (IsSingleAso(fldIdA))
        {
            ClearAso(objIdA, fldIdA);
        }
        if (IsSingleAso(fldIdB))
        {
            ClearAso(objIdB, fldIdB);
        }

        if (!HasInverseRow(fldIdA))
        {
            return CreateOneWayAso(objIdA, fldIdA, objIdB, fldIdB);
        }

        using var traceScope = PerfTrace.Systrace.BeginEvent("LinkAso");
        EnsureWritable();
        
        _l1Caching.MarkDataChanged();

        // Aso can be uniquely determined by objId, fldId, otherObjId, otherFldId
        Span<byte> key = stackalloc byte[AsoKeyLength];
        MemoryMarshal.Write(key.Slice(0, ObjKeyLength), objIdA);
        MemoryMarshal.Write(key.Slice(ObjKeyLength, ObjKeyLength), fldIdA);
        MemoryMarshal.Write(key.Slice(ValKeyLength, ObjKeyLength), objIdB);
        MemoryMarshal.Write(key.Slice(48, ObjKeyLength), fldIdB);

        // The value is always true if the record exists; it is inserted anyway to mark the fld relationship.
        ResultCode result = this.Store.Put(key, [(byte)1]);
        
        // Then insert reverse relationship
        Span<byte> invKey = stackalloc byte[AsoKeyLength];
        MemoryMarshal.Write(invKey.Slice(0, ObjKeyLength), objIdB);
        MemoryMarshal.Write(invKey.Slice(ObjKeyLength, ObjKeyLength), fldIdB);
        MemoryMarshal.Write(invKey.Slice(ValKeyLength, ObjKeyLength), objIdA);
        MemoryMarshal.Write(invKey.Slice(48, ObjKeyLength), fldIdA);
        
        ResultCode inverseResult = Store.Put(invKey, [(byte)1]);
        
        if (result == ResultCode.Success && inverseResult == ResultCode.Success)
        {
            return true;
        }

        return false;
    }

    public void SetSingleAso(Guid objId, Guid fldId, Guid? target, Guid otherFldId)
    {
        if (!target.HasValue)
        {
            ClearAso(objId, fldId);
            return;
        }

        LinkAso(objId, fldId, target.Value, otherFldId);
    }

    public void ClearAso(Guid objId, Guid fldId)
    {
        using var traceScope = PerfTrace.Systrace.BeginEvent("ClearAso");
        EnsureWritable();
        
        _l1Caching.MarkDataChanged();

        // Create prefix key for objId, fldId (16 byte objid, 16 byte fldId)
        Span<byte> prefixKey = stackalloc byte[ValKeyLength];
        MemoryMarshal.Write(prefixKey.Slice(0, ObjKeyLength), objId);
        MemoryMarshal.Write(prefixKey.Slice(ObjKeyLength, ObjKeyLength), fldId);

        Span<byte> invKey = stackalloc byte[AsoKeyLength];

        bool hasInverse = HasInverseRow(fldId);
        // Seek to the first key matching objId, fldId prefix and iterate through all matching keys
        if (Cursor.SetRange(prefixKey) == ResultCode.Success)
        {
            while (true)
            {
                var (result, key, value) = Cursor.GetCurrent();
                if (result != ResultCode.Success) break;

                if (key.Length < ValKeyLength) break;

                if (!key.Slice(0, ValKeyLength).SequenceEqual(prefixKey)) break;

                // value[0] == 1 is the association flag
                // Only delete the inverse if the field has inverse rows and this is an association
                if (hasInverse && value.Length > 0 && value[0] == 1)
                {
                    // Construct inverse key (other object and fieldId)
                    if (key.Length < AsoKeyLength) return;
                    key.Slice(0, ValKeyLength).CopyTo(invKey.Slice(ValKeyLength, ValKeyLength));
                    key.Slice(ValKeyLength, ValKeyLength).CopyTo(invKey.Slice(0, ValKeyLength));
                    
                    Store.Delete(invKey);
                }

                Cursor.Delete();
                Cursor.Next();
            }
        }
    }

    public bool UnlinkAso(Guid objIdA, Guid fldIdA, Guid objIdB, Guid fldIdB)
    {
        using var traceScope = PerfTrace.Systrace.BeginEvent("UnlinkAso");
        EnsureWritable();
        
        _l1Caching.MarkDataChanged();

        // Construct key for objIdA, fldIdA matching objIdB, fldIdB
        Span<byte> key = stackalloc byte[AsoKeyLength];
        MemoryMarshal.Write(key.Slice(0, ObjKeyLength), objIdA);
        MemoryMarshal.Write(key.Slice(ObjKeyLength, ObjKeyLength), fldIdA);
        MemoryMarshal.Write(key.Slice(ValKeyLength, ObjKeyLength), objIdB);
        MemoryMarshal.Write(key.Slice(48, ObjKeyLength), fldIdB);

        // Construct inv key
        Span<byte> invKey = stackalloc byte[AsoKeyLength];
        MemoryMarshal.Write(invKey.Slice(0, ObjKeyLength), objIdB);
        MemoryMarshal.Write(invKey.Slice(ObjKeyLength, ObjKeyLength), fldIdB);
        MemoryMarshal.Write(invKey.Slice(ValKeyLength, ObjKeyLength), objIdA);
        MemoryMarshal.Write(invKey.Slice(48, ObjKeyLength), fldIdA);
        
        ResultCode deleteResult = Store.Delete(key);

        // A one way reference has no inverse row to delete alongside it
        if (!HasInverseRow(fldIdA))
        {
            return deleteResult == ResultCode.Success;
        }
        
        ResultCode invDeleteResult = Store.Delete(invKey);
        
        if (deleteResult == ResultCode.Success && invDeleteResult == ResultCode.Success)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Gets the serialized value of a field. Computed fields are computed on read, stored fields are read directly.
    /// </summary>
    /// <param name="objId"></param>
    /// <param name="fldId"></param>
    /// <returns></returns>
    internal ReadOnlySpan<byte> GetFldValue(Guid objId, Guid fldId, Arena arena)
    {
        if (_l1Caching.TryGetSpan(new L1FldKey { Kind = L1Kind.FldValue, ObjId = objId, FldId = fldId }, out ReadOnlySpan<byte> cached))
        {
            return arena.AllocateSlice(cached);
        }

        ReadOnlySpan<byte> value = ModelCollection.ComputedFields.TryGetValue(fldId, out var computedField)
            ? ComputeFldValue(objId, computedField, arena)
            : GetFldValueInternal(objId, fldId, arena);

        _l1Caching.InsertSpan(new L1FldKey { Kind = L1Kind.FldValue, ObjId = objId, FldId = fldId }, value);
        return value;
    }

    private ReadOnlySpan<byte> ComputeFldValue(Guid objId, IComputedField computedField, Arena arena)
    {
        var buffer = _computedValueBuffers.Count > 0 ? _computedValueBuffers.Pop() : new ArrayBufferWriter<byte>();
        buffer.ResetWrittenCount();

        try
        {
            computedField.Compute(this, objId, buffer);
            return arena.AllocateSlice(buffer.WrittenSpan);
        }
        finally
        {
            _computedValueBuffers.Push(buffer);
        }
    }

    /// <summary>
    /// Gets the id of the object currently referenced by a single valued field.
    /// </summary>
    /// <param name="objId"></param>
    /// <param name="fldId"></param>
    /// <returns></returns>
    public Guid? GetSingleAsoValue(Guid objId, Guid fldId)
    {
        if (_l1Caching.TryGetValue<L1FldKey, (bool, Guid)>(new L1FldKey { Kind = L1Kind.SingleAso, ObjId = objId, FldId = fldId }, out var cached))
        {
            return cached.Item1 ? cached.Item2 : null;
        }

        Guid? value = GetSingleAsoValueInternal(objId, fldId);
        _l1Caching.Insert(new L1FldKey { Kind = L1Kind.SingleAso, ObjId = objId, FldId = fldId }, (value.HasValue, value.GetValueOrDefault()));
        return value;
    }

    private Guid? GetSingleAsoValueInternal(Guid objId, Guid fldId)
    {
        using var traceScope = PerfTrace.Systrace.BeginEvent("GetSingleAsoValue");

        var enumerable = new AsoFldEnumerable(Store.CreateCursor(), objId, fldId, _noCaching);
        using var enumerator = enumerable.GetEnumerator();
        if (!enumerator.MoveNext())
        {
            return null;
        }

        return enumerator.Current.ObjId;
    }

    public AsoFldEnumerable EnumerateAso(Guid objId, Guid fldId)
    {
        return new AsoFldEnumerable(Store.CreateCursor(), objId, fldId, _l1Caching);
    }

    /// <summary>
    /// Gets all aso targets in a span slice of data. Can be used in fields.
    /// </summary>
    /// <param name="objId"></param>
    /// <param name="fldId"></param>
    /// <param name="arena"></param>
    /// <returns></returns>
    internal Span<Guid> GetAsoValues(Guid objId, Guid fldId, Arena arena)
    {
        int asoCount = GetAsoCount(objId, fldId);
        if (asoCount == 0) return Span<Guid>.Empty;
        Slice<Guid> slice = arena.AllocateSlice<Guid>(asoCount);

        int i = 0;

        using var enumerator = EnumerateAso(objId, fldId).GetEnumerator();
        while (i < asoCount && enumerator.MoveNext())
        {
            slice.Span[i++] = enumerator.Current.ObjId;
        }

        return slice.Span.Slice(0, i);
    }

    /// <summary>
    /// Gets the number of aso rows on the obj's field. It's the count of objId in the objId, fldId matching prefix in the match - the sub objs are unimportant. 
    /// </summary>
    /// <param name="objId"></param>
    /// <param name="fldId"></param>
    public int GetAsoCount(Guid objId, Guid fldId)
    {
        using var traceScope = PerfTrace.Systrace.BeginEvent("GetAsoCount");
        if (_l1Caching.TryGetValue(new L1FldKey { Kind = L1Kind.AsoCount, ObjId = objId, FldId = fldId }, out int cached))
        {
            return cached;
        }

        int count = GetAsoCountInternal(objId, fldId);
        _l1Caching.Insert(new L1FldKey { Kind = L1Kind.AsoCount, ObjId = objId, FldId = fldId }, count);
        return count;
    }

    private int GetAsoCountInternal(Guid objId, Guid fldId)
    {
        // Key format: ObjId (16) + FldId (16) + OtherObjId (16) + OtherFldId (16)
        // Prefix key is ObjId + FldId
        Span<byte> prefixKey = stackalloc byte[ValKeyLength];
        MemoryMarshal.Write(prefixKey.Slice(0, ObjKeyLength), objId);
        MemoryMarshal.Write(prefixKey.Slice(ObjKeyLength, ObjKeyLength), fldId);

        using var cursor = Store.CreateCursor();
        if (cursor.SetRange(prefixKey) != ResultCode.Success)
        {
            return 0;
        }

        int count = 0;
        var current = cursor.GetCurrent();
        while (current.ResultCode == ResultCode.Success)
        {
            ReadOnlySpan<byte> key = current.Key;
            if (key.Length < ValKeyLength || !key.Slice(0, ValKeyLength).SequenceEqual(prefixKey))
            {
                break;
            }

            // Only count actual association keys (exactly AsoKeyLength)
            if (key.Length == AsoKeyLength)
            {
                count++;
            }

            current = cursor.Next();
        }

        return count;
    }

    /// <summary>
    /// Pack's all of an object's key values into a byte representation that can be stored, and sent compactly over the network.
    /// </summary>
    /// <param name="objId"></param>
    /// <returns></returns>
    internal bool EncodeObjRows(Guid objId, MemoryStream stream)
    {
        using var writer = new BinaryWriter(stream, System.Text.Encoding.Unicode, true);

        ReadOnlySpan<byte> objPrefix = MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref objId, 1));

        if (Cursor.SetRange(objPrefix) != ResultCode.Success)
        {
            return false;
        }

        do
        {
            var (result, rawKey, value) = Cursor.GetCurrent();
            if (result != ResultCode.Success) break;

            ReadOnlySpan<byte> key = rawKey;

            if (key.Length < ObjKeyLength)
            {
                Logging.WaitForDebugger();
            }

            if (!key.Slice(0, ObjKeyLength).SequenceEqual(objPrefix)) break;

            WriteEntry(key, value, writer);

        } while (Cursor.Next().ResultCode == ResultCode.Success);

        // Write none value which breaks out of rows loop.
        writer.Write7BitEncodedInt(-1);

        return true;
    }

    /// <summary>
    /// Writes a row into the client when it has the same structure as the server. This is an extremely dangerous overwrite and will cause all objects to lose their back refferences until it's patched back into the db.
    /// </summary>
    /// <param name="stream"></param>
    internal void UpdateOrInsertObjRows(MemoryStream stream)
    {
        _l1Caching.MarkDataChanged();

        using var reader = new BinaryReader(stream, System.Text.Encoding.Unicode, true);

        while (stream.Position < stream.Length)
        {
            int bytesCount = reader.Read7BitEncodedInt();
            if (bytesCount == -1) continue;
            byte[] key = new byte[bytesCount];
            reader.Read(key);

            byte[] value = new byte[reader.Read7BitEncodedInt()];
            reader.Read(value);

            WriteEntry(key, value);
        }
    }

    /// <summary>
    /// Disposes the cursor, the store and the arenas.
    /// </summary>
    public void Dispose()
    {
        // Dispose cursors first, then the store (which propagates to the L0 transaction)
        Cursor.Dispose();
        Store.Dispose();

        this.Arena.Dispose();
        ChangeSetArena.Dispose();
    }

    private void EnsureWritable()
    {
        if (this.Store.IsReadOnly)
        {
            throw new InvalidOperationException("DbSession cannot edit its changeset");
        }
    }

    /// <summary>
    /// Enumerates all objects and their types in the database.
    /// </summary>
    /// <returns></returns>
    internal IEnumerable<(Guid ObjId, Guid TypId)> EnumerateObjs()
    {
        Span<byte> prefixLow = stackalloc byte[1] { 0x00 };
        if (Cursor.SetRange(prefixLow) == ResultCode.Success)
        {
            do
            {
                var (result, rawKey, rawVal) = Cursor.GetCurrent();

                ReadOnlySpan<byte> key = rawKey;
                ReadOnlySpan<byte> val = rawVal;

                if (key.Length == ObjKeyLength && val.Length > 0 && val[0] == 0) // 0 is Obj typ
                {
                    if (val.Length == System.Runtime.CompilerServices.Unsafe.SizeOf<ObjValue>())
                    {
                        Guid id = MemoryMarshal.Read<Guid>(key);
                        var objv = MemoryMarshal.Read<ObjValue>(val);
                        yield return (id, objv.TypId);
                    }
                }
            } while (Cursor.Next().ResultCode == ResultCode.Success);
        }
    }

    public T? GetObjFromGuid<T>(Guid objId) where T : struct, ITransactionObject
    {
        if (TryGetObjFromGuid<T>(objId, out var t))
        {
            return t;
        }

        Console.WriteLine($"Did not find {objId}");
        return null;
    }

    public Guid CurrentUserId => user;

    public string GetFldValueAsString(Guid objId, Guid fldId)
    {
        using var arena = Arena.Scope();
        return ModelCollection.GetById<FieldDefinition>(fldId)
            .FieldTypeInstance.ConvertToString(GetFldValue(objId, fldId, arena.Arena));
    }

    public T GetStructFldValue<T>(Guid objId, Guid fldId)
        where T : unmanaged
    {
        using var arena = Arena.Scope();
        ReadOnlySpan<byte> bytes = GetFldValue(objId, fldId, arena.Arena);
        if (bytes.Length < Unsafe.SizeOf<T>()) return default;
        return MemoryMarshal.Read<T>(bytes);
    }

    public void SetStructFldValue<T>(Guid objId, Guid fldId, T value)
        where T : unmanaged
    {
        SetFldValue(objId, fldId, SpanExtensions.AsSpan(ref value));
    }

    /// <summary>
    /// Returns true when the object was created in the current changeset.
    /// </summary>
    /// <param name="objId"></param>
    /// <returns></returns>
    public bool IsNew(Guid objId)
    {
        ReadOnlySpan<byte> keySpan = MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref objId, 1));
        return Store.IsNew(keySpan);
    }

    private static void WriteEntry(ReadOnlySpan<byte> key, ReadOnlySpan<byte> value, BinaryWriter writer)
    {
        writer.Write7BitEncodedInt(key.Length);
        writer.Write(key);

        writer.Write7BitEncodedInt(value.Length);
        writer.Write(value);
    }

    void WriteEntry(ReadOnlySpan<byte> key, ReadOnlySpan<byte> value)
    {
        Store.Put(key, value);
    }
}
