/*
 * Writes model documents, their seed hashes and the model version in one write transaction. With
 * keepStored, stored documents whose keys are not in it are removed, so the store then holds
 * exactly the saved models.
 */
using System.Buffers.Binary;
using System.Text;
using IXDATOR.Data.Model;
using LightningDB;

namespace IXDATOR.Data.CoreModel;

internal static partial class ModelStore
{
    private static void Write(DbEnvironment environment, IEnumerable<ModelData> documents,
        IEnumerable<(string Key, byte[] SeedHash)> seeds, int version, HashSet<string>? keepStored = null)
    {
        // Every delete and put, the version included, runs in one write transaction, so the store
        // only changes once the Commit at the end runs.
        using var transaction = environment.LightningEnvironment.BeginTransaction(TransactionBeginFlags.None);

        if (keepStored is not null)
        {
            // Stale keys are copied out and collected first, then deleted only after the cursor is
            // disposed, so the scan never walks rows it is removing.
            var stale = new List<byte[]>();
            using (var cursor = transaction.CreateCursor(environment.ModelDb))
            {
                while (cursor.Next() is (MDBResultCode.Success, var key, _))
                {
                    var keyString = Encoding.UTF8.GetString(key.AsSpan());
                    // Seed and meta keys fail the prefix test and are never removed; for example
                    // "model:Foo" stays only when keepStored holds "Foo".
                    if (keyString.StartsWith(ModelPrefix, StringComparison.Ordinal) && !keepStored.Contains(keyString[ModelPrefix.Length..]))
                        stale.Add(key.CopyToNewArray());
                }
            }

            foreach (var key in stale)
                transaction.Delete(environment.ModelDb, key);
        }

        // Documents are serialised unindented, the same form HashOf hashes.
        foreach (var document in documents)
            transaction.Put(environment.ModelDb, Encoding.UTF8.GetBytes(ModelPrefix + document.Key),
                Encoding.UTF8.GetBytes(ModelJson.SerializeModel(document, writeIndented: false)));

        foreach (var (key, seedHash) in seeds)
            transaction.Put(environment.ModelDb, Encoding.UTF8.GetBytes(SeedPrefix + key), seedHash);

        // Four little-endian bytes, the layout Read decodes with ReadInt32LittleEndian.
        var versionBytes = new byte[sizeof(int)];
        BinaryPrimitives.WriteInt32LittleEndian(versionBytes, version);
        transaction.Put(environment.ModelDb, Encoding.UTF8.GetBytes(VersionKey), versionBytes);

        transaction.Commit();
    }
}
