/*
 * One opened LightningDB environment with the databases sessions work on: the objects, the stored
 * model documents and the field index, and the model the environment runs with. Without a given
 * model, the setup's model files are seeded into the model database, the model is built from what
 * is stored there, and the migrations of models whose version rose are run.
 */
using System.Reflection;
using IXDATOR.Data.CoreModel;
using IXDATOR.Data.Model;
using IXDATOR.Data.PluginInterfaces;
using LightningDB;

namespace IXDATOR.Data;

/// <summary>
/// Where an environment lives and what it is seeded with.
/// </summary>
internal sealed class DbSetup
{
    /// <summary>The folder of the LightningDB files; created when missing.</summary>
    public required string Path { get; init; }

    /// <summary>The model files seeded into the environment at startup.</summary>
    public IReadOnlyList<string> ModelFilePaths { get; init; } = [];

    /// <summary>The assembly whose classes the models' field types, controls and computed fields name.</summary>
    public Assembly FieldTypeAssembly { get; init; } = typeof(DbSetup).Assembly;

    /// <summary>The user that changes are written as when a session has none.</summary>
    public Guid ServiceUserId { get; init; }

    public long MapSize { get; init; } = 1L << 30;
}

internal sealed class DbEnvironment : IDisposable
{
    private readonly HashSet<Guid> _subscribedTypes = new();

    public DbEnvironment(DbSetup setup, ModelCollection? modelCollection = null)
    {
        Setup = setup;
        Directory.CreateDirectory(setup.Path);

        LightningEnvironment = new LightningEnvironment(setup.Path, new EnvironmentConfiguration { MaxDatabases = 4, MapSize = setup.MapSize });
        // Sessions each hold a read transaction, several of them on one thread.
        LightningEnvironment.Open(EnvironmentOpenFlags.NoThreadLocalStorage);

        using (var transaction = LightningEnvironment.BeginTransaction())
        {
            ObjectDb = transaction.OpenDatabase("objects", new DatabaseConfiguration { Flags = DatabaseOpenFlags.Create });
            ModelDb = transaction.OpenDatabase("model", new DatabaseConfiguration { Flags = DatabaseOpenFlags.Create });
            FieldIndex = transaction.OpenDatabase("fieldIndex", new DatabaseConfiguration { Flags = DatabaseOpenFlags.Create | DatabaseOpenFlags.DuplicatesSort });
            transaction.Commit();
        }

        if (modelCollection != null)
        {
            ModelCollection = modelCollection;
            return;
        }

        var (model, version, pending) = ModelStore.LoadOrSeed(this);
        ModelCollection = model;
        ModelVersion = version;
        ModelMigrations.Run(this, pending);
    }

    public DbSetup Setup { get; }
    public LightningEnvironment LightningEnvironment { get; }
    public LightningDatabase ObjectDb { get; }
    public LightningDatabase ModelDb { get; }
    public LightningDatabase FieldIndex { get; }

    public ModelCollection ModelCollection { get; private set; }
    public int ModelVersion { get; private set; }
    public Guid ServiceUserId => Setup.ServiceUserId;

    /// <summary>Checks whole objects when their changes are validated.</summary>
    public IObjectValidator? Validators { get; set; }

    /// <summary>
    /// Runs the environment with a model received or edited elsewhere, at its version.
    /// </summary>
    public void AdoptModelCollection(ModelCollection collection, int version)
    {
        ModelCollection = collection;
        ModelVersion = version;
    }

    /// <summary>
    /// Notes that the objects of a type are kept up to date here.
    /// </summary>
    public void MarkSubscribed(Guid typId) => _subscribedTypes.Add(typId);

    public void Dispose()
    {
        ObjectDb.Dispose();
        ModelDb.Dispose();
        FieldIndex.Dispose();
        LightningEnvironment.Dispose();
    }
}
