/*
 * Tests of the data layer. A TransactionalKvStore over an LMDB database, opened through
 * LightningDB, keeps puts and deletes over the committed base until they are committed into a
 * write transaction, and its cursors walk both sides merged. Further tests cover the L1Caching
 * cache across passes, a query written to text and parsed back, and a model diff. Each store test
 * opens its own environment in its own temporary folder.
 */
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Querying;
using LightningDB;
using Xunit;

namespace IXDATOR.Tests;

public sealed partial class DataTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own empty folder and so its
    /// own LMDB files.
    /// </summary>
    private readonly string _folder = Directory.CreateTempSubdirectory("ixdator-data-").FullName;

    /// <summary>
    /// Deletes the folder with everything LMDB wrote into it.
    /// </summary>
    public void Dispose() => Directory.Delete(_folder, true);

    /// <summary>
    /// Lets keys and values be written as their bytes in place: Key(1, 3) is the two-byte key 1, 3.
    /// </summary>
    private static byte[] Key(params byte[] bytes) => bytes;

    [Fact]
    public void UncommittedPutsStayInTheirStoreUntilCommitted()
    {
        // The environment opens one named database, "objects", so one slot is enough.
        using var environment = new LightningEnvironment(_folder, new EnvironmentConfiguration { MaxDatabases = 1 });
        environment.Open(EnvironmentOpenFlags.NoThreadLocalStorage);
        LightningDatabase database;
        using (var transaction = environment.BeginTransaction())
        {
            // The database is created in its own committed transaction, so the stores can use its
            // handle after that transaction ends.
            database = transaction.OpenDatabase("objects", new DatabaseConfiguration { Flags = DatabaseOpenFlags.Create });
            transaction.Commit();
        }

        using var arena = new Arena();
        // A read-only store beside the writer. It sees only what was committed when its view was
        // taken, never the writer's pending puts.
        using var other = new TransactionalKvStore(environment, database, new Arena(), readOnly: true);
        using (var writer = new TransactionalKvStore(environment, database, arena))
        {
            writer.Put(Key(1), Key(10));
            Assert.Equal(ResultCode.Success, writer.Get(Key(1), out var value));
            Assert.Equal(Key(10), value.ToArray());
            // Key 1 is absent from the committed base, so the writer counts it as new.
            Assert.True(writer.IsNew(Key(1)));
            Assert.Equal(ResultCode.NotFound, other.Get(Key(1), out _));
        }

        // The writer was disposed without Commit, so a later store finds nothing of its put.
        using (var fresh = new TransactionalKvStore(environment, database, new Arena()))
        {
            Assert.Equal(ResultCode.NotFound, fresh.Get(Key(1), out _));
            fresh.Put(Key(1), Key(11));
            using var transaction = environment.BeginTransaction();
            // The store's changes go into this LMDB write transaction, and only that transaction's
            // Commit makes them visible to other stores.
            fresh.Commit(transaction);
            transaction.Commit();
        }

        // Other keeps its older view after the commit until UpdateFromBase moves it to the newest
        // one. UpdateFromBase returns true when it moved and false when there was nothing newer.
        Assert.Equal(ResultCode.NotFound, other.Get(Key(1), out _));
        Assert.True(other.UpdateFromBase());
        Assert.Equal(ResultCode.Success, other.Get(Key(1), out var committed));
        Assert.Equal(Key(11), committed.ToArray());
        Assert.False(other.UpdateFromBase());
    }

    [Fact]
    public void CursorWalksChangesOverTheBaseInKeyOrder()
    {
        using var environment = new LightningEnvironment(_folder, new EnvironmentConfiguration { MaxDatabases = 1 });
        environment.Open(EnvironmentOpenFlags.NoThreadLocalStorage);
        using (var transaction = environment.BeginTransaction())
        {
            var db = transaction.OpenDatabase("objects", new DatabaseConfiguration { Flags = DatabaseOpenFlags.Create });
            // Base: 1.1 = 1, 1.3 = 3, 2 = 4.
            transaction.Put(db, Key(1, 1), Key(1));
            transaction.Put(db, Key(1, 3), Key(3));
            transaction.Put(db, Key(2), Key(4));
            transaction.Commit();
        }

        LightningDatabase database;
        using (var transaction = environment.BeginTransaction())
        {
            database = transaction.OpenDatabase("objects");
            transaction.Commit();
        }

        using var arena = new Arena();
        using var store = new TransactionalKvStore(environment, database, arena);
        // The changes over the base: 1.2 is new, 1.3 gets 33, and 2 is deleted. Deleting 9 fails
        // because neither the base nor the changes hold it.
        store.Put(Key(1, 2), Key(2));
        store.Put(Key(1, 3), Key(33));
        Assert.Equal(ResultCode.Success, store.Delete(Key(2)));
        Assert.Equal(ResultCode.NotFound, store.Delete(Key(9)));

        using var cursor = store.CreateCursor();
        var seen = new List<string>();
        // SetRange seeks the first key not below 1, here 1.1. The walk merges both sides in key
        // order, shows 1.3 with its changed value and skips the deleted 2.
        Assert.Equal(ResultCode.Success, cursor.SetRange(Key(1)));
        do
        {
            var (_, key, value) = cursor.GetCurrent();
            seen.Add($"{string.Join(".", key.ToArray())}={value[0]}");
            // Deleting the current entry leaves the walk on course.
            if (key.SequenceEqual(Key(1, 2)))
                cursor.Delete();
        } while (cursor.Next().ResultCode == ResultCode.Success);

        Assert.Equal(["1.1=1", "1.2=2", "1.3=33"], seen);
        Assert.Equal(ResultCode.NotFound, store.Get(Key(1, 2), out _));
        // 1.3 exists in the base, so it is not new even though it changed.
        Assert.False(store.IsNew(Key(1, 3)));

        // The change set shows each change once, flagged.
        var changes = store.ChangeSet!.CreateCursor();
        var flagged = new List<string>();
        // An empty key seeks the change set's first entry.
        Assert.Equal(ResultCode.Success, changes.SetRange([]));
        do
        {
            flagged.Add(string.Join(".", changes.GetCurrent().Key.ToArray()));
        } while (changes.Next().ResultCode == ResultCode.Success);
        // Each change-set key is the entry's key plus one trailing byte: 0 for the overwritten
        // 1.3, 1 for the deleted 2. 1.2 was new and then deleted, so it leaves no entry.
        Assert.Equal(["1.3.0", "2.1"], flagged);
    }

    [Fact]
    public void L1CacheReplaysTheSamePassAndMissesAfterAChange()
    {
        var cache = new L1Caching(onClient: true);
        var key = new L1ObjKey { Kind = L1Kind.TypId, ObjId = Guid.NewGuid() };
        var typId = Guid.NewGuid();

        Assert.False(cache.TryGetValue(key, out Guid _));
        cache.Insert(key, typId);
        cache.InsertSpan(new L1FldKey { Kind = L1Kind.FldValue, ObjId = key.ObjId }, [1, 2, 3]);
        cache.PassEnd();

        Assert.True(cache.TryGetValue(key, out Guid cached));
        Assert.Equal(typId, cached);
        Assert.True(cache.TryGetSpan(new L1FldKey { Kind = L1Kind.FldValue, ObjId = key.ObjId }, out var span));
        Assert.Equal([1, 2, 3], span.ToArray());
        cache.PassEnd();
        // The first pass missed once, so only the second pass, served wholly from the cache,
        // counts as fully cached.
        Assert.Equal(1, cache.FullyCachedPasses);

        cache.MarkDataChanged();
        Assert.False(cache.TryGetValue(key, out Guid _));
    }

    [Fact]
    public void AQueryOnAnObjectsLinksReadsBackAsTheTableWroteIt()
    {
        var root = new ObjectAssocRoot(Guid.NewGuid(), Guid.NewGuid());
        // The root is an object's links plus a sort on Label, written to query text.
        var text = new IxdatorQueryModel(root, [new SortOp("x", "Label", Dir.Ascending)]).ToQueryText();

        var parsed = IxdatorQueryParser.Parse(text);

        Assert.Equal(root, parsed.Root);
        Assert.Equal("Label", Assert.IsType<SortOp>(Assert.Single(parsed.Operations)).Member);
    }

    [Fact]
    public void APredicateOnAMemberOfAMemberIsWrittenAsItsPath()
    {
        // The lambda's member chain is written out as the path x.Name.Length in the query text.
        var text = new IxdatorQuery<IXDATOR.BaseModel.Entities.File>(Guid.NewGuid()).Where(x => x.Name.Length > 3).ToQueryText();

        Assert.Contains("x.Name.Length > 3", text);
    }

    [Fact]
    public void ModelsThatDifferOnlyInTheirTreesAreNotComparedAsEqual()
    {
        var model = new IXDATOR.Data.Model.ModelData { Name = "Garden", Key = "Garden" };

        // The same model set against a copy with one tree added.
        Assert.NotNull(IXDATOR.Data.Model.ModelDiff.Between(model, model with { Trees = [new() { Id = Guid.NewGuid(), Key = "Rows", Name = "Rows", RootEntityRef = new("Garden.Row") }] }).IncomparableReason);
    }
}
