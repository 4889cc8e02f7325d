/*
 * Turns numbered migration files beside a model's JSON file into default values and writes those
 * defaults into existing records whose field is still empty. Run puts pending migrations in import
 * order, finds each model's source file by matching its deserialized key, then loads and applies
 * every version after FromVersion up to and including ToVersion. Load parses one file into a
 * MigrationStep, and Apply fills the step's defaults through one session, commits, and logs the
 * count. Missing directories or version files are skipped, while malformed entries or unknown
 * fields throw.
 */
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using System;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace IXDATOR.Data.CoreModel;

/// <summary>The migration file format and the migration runner.</summary>
internal static class ModelMigrations
{
    /// <name>DirectoryFor</name>
    /// <summary>
    /// A model file's migrations live in a `Migrations` directory next to it ã `Countries.json`
    /// keeps `Migrations\1.json`, `Migrations\2.json`. The directory is derived from the model
    /// file rather than set, so it travels when the model does.
    /// </summary>
    public static string DirectoryFor(string modelFilePath)
        => Path.Combine(Path.GetDirectoryName(modelFilePath) ?? ".", "Migrations");

    /// <name>Load</name>
    /// <summary>
    /// Reads a migration file down to a step.
    /// <para>
    /// `{ "Version": 2, "SetDefaults": [ { "FieldId": "ãÎ", "Value": "n/a" } ] }` ã the value is
    /// JSON; `ReadJson` turns it into native bytes later. `null` for a version with
    /// no file: not every version adds a default, and an absent one is not an error.
    /// </para>
    /// </summary>
    public static MigrationStep? Load(string migrationsDir, int version)
    {
        // A model with no Migrations directory is treated like a version with no file: no step.
        if (!Directory.Exists(migrationsDir))
            return null;

        // Files are matched by their leading number, so "2.json" and "2_region.json" are both
        // version 2; if several share a number, whichever the directory enumerates first wins.
        string? file = Directory.EnumerateFiles(migrationsDir, "*.json")
            .FirstOrDefault(x => VersionOf(Path.GetFileName(x)) == version);
        if (file is null)
            return null;

        using JsonDocument document = JsonDocument.Parse(File.ReadAllText(file));
        var defaults = new System.Collections.Generic.List<FieldDefault>();

        // A missing or non-array SetDefaults still yields a step, with no defaults, which Apply
        // commits with zero filled.
        if (document.RootElement.TryGetProperty("SetDefaults", out JsonElement list)
            && list.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement item in list.EnumerateArray())
            {
                // One bad entry aborts the whole load, so a partly read step is never returned.
                if (!item.TryGetProperty("FieldId", out JsonElement id)
                    || !Guid.TryParse(id.GetString(), out Guid fieldId))
                    throw new InvalidDataException($"Migration '{file}' has an entry without a valid FieldId.");
                if (!item.TryGetProperty("Value", out JsonElement value))
                    throw new InvalidDataException($"Migration '{file}' has an entry without a Value.");

                // Clone keeps the value usable after the JsonDocument is disposed when Load
                // returns.
                defaults.Add(new FieldDefault(fieldId, value.Clone()));
            }
        }

        return new MigrationStep(version, defaults);
    }

    /// <summary>
    /// Takes the text before the first underscore, or the whole name without extension:
    /// "3_add.json" gives 3, "3.json" gives 3, and "notes.json" gives null, which never matches a
    /// version.
    /// </summary>
    static int? VersionOf(string fileName)
    {
        int dash = fileName.IndexOf('_');
        string text = dash < 0 ? Path.GetFileNameWithoutExtension(fileName) : fileName[..dash];
        return int.TryParse(text, out int version) ? version : null;
    }

    /// <name>Run</name>
    /// <summary>
    /// Applies pending migrations, each to the storage of the model it is attached to.
    /// <para>
    /// Imported models run first and in dependency order: a model's migration may default a
    /// field its imports define.
    /// </para>
    /// </summary>
    public static void Run(DbEnvironment environment, System.Collections.Generic.IReadOnlyList<PendingMigration> pending)
    {
        // Returning early skips the model walk when nothing is pending.
        if (pending.Count == 0)
            return;

        foreach (PendingMigration migration in InImportOrder(environment.ModelCollection, pending))
        {
            // Each candidate path is read and deserialized until one has the migration's ModelKey;
            // this search is repeated for every migration.
            string? sourceFile = environment.Setup.ModelFilePaths
                .FirstOrDefault(path => File.Exists(path)
                    && ModelJson.DeserializeModel(File.ReadAllText(path)).Key == migration.ModelKey);
            // A model whose source file cannot be found is passed over without error, leaving its
            // versions unapplied.
            if (sourceFile is null)
                continue;

            string dir = DirectoryFor(sourceFile);

            // A version that ADDS a column is not filled on the rows written before it: older
            // records hold no value for a new field. So every version between the two runs in
            // order, and a version that has no migration file is simply skipped.
            for (int version = migration.FromVersion + 1; version <= migration.ToVersion; version++)
            {
                // For FromVersion 1 and ToVersion 3, versions 2 and then 3 are loaded.
                MigrationStep? step = Load(dir, version);
                if (step is not null)
                    Apply(environment, migration.ModelKey, step);
            }
        }
    }

    /// <summary>
    /// Imported models before the models that use them. Only models with a pending migration
    /// are returned, but the imports of every model are still walked first.
    /// </summary>
    private static System.Collections.Generic.IEnumerable<PendingMigration> InImportOrder(
        ModelCollection collection, System.Collections.Generic.IReadOnlyList<PendingMigration> pending)
    {
        // ToDictionary throws if two pending migrations share a ModelKey.
        System.Collections.Generic.Dictionary<string, PendingMigration> byKey =
            pending.ToDictionary(x => x.ModelKey, System.StringComparer.Ordinal);

        var emitted = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);
        var result = new System.Collections.Generic.List<PendingMigration>();

        void Walk(Model.Model model)
        {
            // Marking a model before walking its imports stops repeat visits of shared imports and
            // ends recursion on an import cycle.
            if (!emitted.Add(model.Key))
                return;

            foreach (Model.Model import in model.ImportedModels)
                Walk(import);

            // The migration is added only after all imports were walked, giving post-order:
            // imports first.
            if (byKey.TryGetValue(model.Key, out PendingMigration? migration))
                result.Add(migration);
        }

        foreach (Model.Model model in collection.Models)
            Walk(model);

        return result;
    }

    static void Apply(DbEnvironment environment, string modelKey, MigrationStep step)
    {
        // All writes of one step go through this session and become durable together at Commit.
        using var session = new DbSession(environment, Guid.Empty, readOnly: false, onClient: false);

        int filled = 0;

        foreach (FieldDefault entry in step.SetDefaults)
        {
            // Throwing here means Commit is never reached for this step, including defaults
            // already set for earlier entries.
            if (!environment.ModelCollection.TryGetById(entry.FieldId, out FieldDefinition? field))
                throw new InvalidDataException(
                    $"Migration {step.Version} of '{modelKey}' sets a default on field {entry.FieldId}, "
                  + "which the model does not have.");

            // The field's own reader turns the JSON value into its native bytes. A value the
            // field cannot read is a migration the author got wrong, and is said so rather
            // than written as empty bytes.
            byte[] value = field.FieldTypeInstance.ReadJson(entry.Value);
            // Zero-length bytes are read as "could not convert", which also keeps empty from being
            // written as a default.
            if (value.Length == 0)
                throw new InvalidDataException(
                    $"Migration {step.Version} of '{modelKey}' has a default for '{field.FullKey}' that its "
                  + "field type cannot read.");

            // Every record of the field's owning entity that has no value yet.
            foreach (Guid file in Searcher.Search(session, field.OwningEntity.Id, null))
            {
                using ArenaScope scope = session.Arena.Scope();

                // Records that already hold a value are left alone, so running the same step again
                // fills nothing.
                if (session.GetFldValue(file, field.Id, scope.Arena).Length > 0)
                    continue;

                session.SetFldValue(file, field.Id, value);
                filled++;
            }
        }

        // Commit runs once after every entry has been filled.
        session.Commit();

        // The count sums fills across all entries of the step.
        Logging.Log(LogFlags.Business,
            $"Migration {step.Version} of '{modelKey}' filled {filled} value(s)");
    }
}
