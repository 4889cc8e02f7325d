/*
 * Holds one field's stored definition, linked to its owning entity by reference, with type info,
 * flags, an optional default control and an optional computed-field class.
 */
using System.Text.Json.Serialization;
using IXDATOR.Data.PluginInterfaces;

namespace IXDATOR.Data.Model;

internal sealed record FieldData
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required string Key { get; init; }
    public required ModelItemRef<EntityDefinition> OwningEntityRef { get; init; }
    public bool IsMandatory { get; init; }
    public bool IsIndexed { get; init; }
    
    /// <summary>
    /// Left out of JSON output when false, the default, so stored fields only mention read-only
    /// when it is set.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool IsReadOnly { get; init; }

    public required FieldTypeInfo FieldTypeInfo { get; init; }
    public string? Icon { get; init; }
    public ControlInfo? DefaultControl { get; init; }
    public ClassReference<IComputedField>? Computed { get; init; }
}
