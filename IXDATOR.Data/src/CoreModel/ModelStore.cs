using LightningDB;
using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using IXDATOR.Data.Model;

namespace IXDATOR.Data.CoreModel;

/// <summary>
/// The model storage. Each model document is a <c>ModelData</c> serialised as JSON and stored under a
/// <c>model:</c> key prefix. The hash each document was last seeded with is stored under <c>seed:</c>.
/// The model version is stored in <c>meta:version</c> and the active model key in <c>meta:activeModel</c>.
/// </summary>
internal static partial class ModelStore
{
    private const string ModelPrefix = "model:";
    private const string SeedPrefix = "seed:";
    private const string VersionKey = "meta:version";
    private const string ActiveModelKey = "meta:activeModel";

    /// <summary>
    /// Reads the model files named in the setup and seeds them. Missing files are logged and skipped.
    /// Then builds the model collection from all stored documents.
    /// </summary>
    public static (ModelCollection Model, int Version, IReadOnlyList<PendingMigration> PendingMigrations)
        LoadOrSeed(DbEnvironment environment, IFieldTypeResolver? fieldTypeResolver = null)
    {
        var incoming = new List<(string File, ModelData Document)>();
        foreach (var path in environment.Setup.ModelFilePaths)
        {
            if (!File.Exists(path))
            {
                Logging.Log(LogFlags.Error, $"Model file '{path}' does not exist");
                continue;
            }

            incoming.Add((path, ModelJson.DeserializeModel(File.ReadAllText(path))));
        }

        return Seed(environment, incoming, fieldTypeResolver);
    }

    /// <summary>Like <see cref="LoadOrSeed(DbEnvironment, IFieldTypeResolver)"/>, but seeds the given model
    /// documents instead of files.</summary>
    public static (ModelCollection Model, int Version, IReadOnlyList<PendingMigration> PendingMigrations)
        SeedDocuments(DbEnvironment environment, IEnumerable<(string Origin, ModelData Document)> documents,
            IFieldTypeResolver? fieldTypeResolver = null) =>
        Seed(environment, documents.ToList(), fieldTypeResolver);

    /// <summary>
    /// A document with the same key may already be stored and may have been seeded from identical content.
    /// In that case the stored document is kept, including its runtime changes. Otherwise the stored
    /// document is replaced, and a pending migration is recorded when the version rose. A missing active
    /// model is created; it imports the base model when one is stored.
    /// </summary>
    private static (ModelCollection Model, int Version, IReadOnlyList<PendingMigration> PendingMigrations)
        Seed(DbEnvironment environment, List<(string origin, ModelData document)> incoming,
            IFieldTypeResolver? fieldTypeResolver)
    {
        var stored = Read(environment);

        var toStore = new List<ModelData>();
        var seedWrites = new List<(string Key, byte[] SeedHash)>();
        var pending = new List<PendingMigration>();
        foreach (var model in incoming)
        {
            var hash = HashOf(model.document);
            if (stored.Documents.ContainsKey(model.document.Key) &&
                stored.Seeds.TryGetValue(model.document.Key, out var seen) &&
                seen.AsSpan().SequenceEqual(hash))
                continue;

            if (stored.Documents.ContainsKey(model.document.Key))
                Logging.Log(LogFlags.Business, $"Model '{model.document.Key}' changed in '{model.origin}' since it was last seeded; replacing the " +
                    "stored model, including any runtime changes to it.");
            var previousVersion = stored.Documents.TryGetValue(model.document.Key, out var existing)
                ? existing.Version
                : 0;
            if (model.document.Version > previousVersion)
                pending.Add(new PendingMigration(model.document.Key, previousVersion, model.document.Version));
            stored.Documents[model.document.Key] = model.document;
            toStore.Add(model.document);
            seedWrites.Add((model.document.Key, hash));
        }

        var active = ActiveModelKeyOrDefault(environment);
        if (!stored.Documents.ContainsKey(active))
        {
            var root = new ModelData
            {
                Name = active, Key = active, Version = 1,
                ImportedModelKeys = stored.Documents.ContainsKey("BaseModel") ? ["BaseModel"] : ImmutableArray<string>.Empty,
            };
            stored.Documents[root.Key] = root;
            toStore.Add(root);
        }

        var version = stored.Version;

        var collection = fieldTypeResolver is not null
            ? ModelCollection.Create(
                stored.Documents.OrderBy(static entry => entry.Key, StringComparer.Ordinal).Select(static entry => entry.Value),
                fieldTypeResolver)
            : ModelCollection.Create(
                stored.Documents.OrderBy(static entry => entry.Key, StringComparer.Ordinal).Select(static entry => entry.Value),
                environment.Setup.FieldTypeAssembly);
        if (toStore.Count > 0)
        {
            version++;
            Write(environment, toStore, seedWrites, version);
        }

        return (collection, version, pending);
    }

    /// <summary>Persists the given models and version.</summary>
    public static void Save(DbEnvironment environment, ModelCollection collection, int version) =>
        Write(environment, collection.Sources, [], version,
            keepStored: collection.Sources.Select(static x => x.Key).ToHashSet(StringComparer.Ordinal));

    /// <summary>
    /// Serialises the given model document into the model file. It then stores the document's hash as
    /// its last seed in a write transaction of its own. The next startup
    /// <see cref="LoadOrSeed(DbEnvironment, IFieldTypeResolver)"/> therefore recognises the file as unchanged.
    /// </summary>
    public static void ExportToFile(DbEnvironment environment, ModelData document, string path)
    {
        ModelJson.SaveModel(document, path);

        using var transaction = environment.LightningEnvironment.BeginTransaction(TransactionBeginFlags.None);
        transaction.Put(environment.ModelDb, Encoding.UTF8.GetBytes(SeedPrefix + document.Key), HashOf(document));
        transaction.Commit();
    }

    /// <summary>The stored model version (0 if none).</summary>
    public static int ReadVersion(DbEnvironment environment) => Read(environment).Version;

    /// <summary>The stored key of the active model, or <c>null</c> if none is stored.</summary>
    public static string? ReadActiveModelKey(DbEnvironment environment)
    {
        using var transaction = environment.LightningEnvironment.BeginTransaction(TransactionBeginFlags.ReadOnly);
        var result = transaction.Get(environment.ModelDb, Encoding.UTF8.GetBytes(ActiveModelKey));
        return result.resultCode == MDBResultCode.Success ? Encoding.UTF8.GetString(result.value.AsSpan()) : null;
    }

    internal static void WriteActiveModelKey(DbEnvironment environment, string modelKey)
    {
        using var transaction = environment.LightningEnvironment.BeginTransaction(TransactionBeginFlags.None);
        transaction.Put(environment.ModelDb, Encoding.UTF8.GetBytes(ActiveModelKey), Encoding.UTF8.GetBytes(modelKey));
        transaction.Commit();
    }

    public static string ActiveModelKeyOrDefault(DbEnvironment environment) => ReadActiveModelKey(environment) ?? "LocalModel";

    private static byte[] HashOf(ModelData document) =>
        SHA256.HashData(Encoding.UTF8.GetBytes(ModelJson.SerializeModel(document, writeIndented: false)));

    private static StoredModel Read(DbEnvironment environment)
    {
        var documents = new Dictionary<string, ModelData>(StringComparer.Ordinal);
        var seeds = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        var version = 0;
        using var transaction = environment.LightningEnvironment.BeginTransaction(TransactionBeginFlags.ReadOnly);
        using var cursor = transaction.CreateCursor(environment.ModelDb);
        while (true)
        {
            var (status, key, value) = cursor.Next();
            if (status != MDBResultCode.Success) break;

            var keyString = Encoding.UTF8.GetString(key.AsSpan());
            if (keyString.StartsWith(ModelPrefix, StringComparison.Ordinal))
            {
                try
                {
                    var document = ModelJson.DeserializeModel(Encoding.UTF8.GetString(value.AsSpan()));
                    documents[document.Key] = document;
                }
                catch (JsonException ex)
                {
                    Logging.Log(LogFlags.Error,
                        $"Stored model '{keyString[ModelPrefix.Length..]}' could not be read and will be re-seeded: {ex.Message}");
                }
            }
            else if (keyString.StartsWith(SeedPrefix, StringComparison.Ordinal))
            {
                seeds[keyString[SeedPrefix.Length..]] = value.AsSpan().ToArray();
            }
            else if (keyString == VersionKey)
            {
                version = BinaryPrimitives.ReadInt32LittleEndian(value.AsSpan());
            }
        }

        return new StoredModel(documents, seeds, version);
    }

    private readonly record struct StoredModel(
        Dictionary<string, ModelData> Documents,
        Dictionary<string, byte[]> Seeds,
        int Version);
}
