/*
 * What a model migration works with: a model whose stored version rose, one version's migration
 * file, and one field default in it (the value as JSON, read by the field's type when applied).
 */
using System.Text.Json;

namespace IXDATOR.Data.CoreModel;

internal sealed record PendingMigration(string ModelKey, int FromVersion, int ToVersion);

internal sealed record MigrationStep(int Version, IReadOnlyList<FieldDefault> SetDefaults);

internal sealed record FieldDefault(Guid FieldId, JsonElement Value);
