/*
 * Presents one stored field record to callers. Its values are read through from Data, while the
 * field type, the instances, the owning entity and the model are attached after construction
 * through internal setters. GetDefaultControl resolves a chosen control through the model's
 * collection.
 */
using IXDATOR.Data.PluginInterfaces;
using System.Diagnostics;

namespace IXDATOR.Data.Model;

[DebuggerDisplay("{FullKey,nq}")]
public sealed class FieldDefinition : IField
{
    internal FieldDefinition(FieldData data) => Data = data;

    internal FieldData Data { get; }

    public required string FullKey { get; init; }

    public Guid Id => Data.Id;
    public string Name => Data.Name;
    public string Key => Data.Key;
    public bool IsMandatory => Data.IsMandatory;
    public bool IsIndexed => Data.IsIndexed;
    public bool IsReadOnly => Data.IsReadOnly;
    public string IconName => Data.Icon;
    public FieldTypeInfo FieldTypeInfo => Data.FieldTypeInfo;

    /// <summary>
    /// Null until assigned, so TypeIconName and the fallback in GetDefaultControl throw if they are
    /// read before then.
    /// </summary>
    public FieldType FieldType { get; internal set; } = null!;

    /// <summary>
    /// Depends only on the stored Computed value, not on whether ComputedInstance was set.
    /// </summary>
    public bool IsComputed => Data.Computed.HasValue;

    public IComputedField? ComputedInstance { get; internal set; }

    // The icon drawn for the field's type.
    public string TypeIconName => FieldType.IconName;

    public IFieldType FieldTypeInstance { get; internal set; } = null!;

    public ISearchableFieldType? Search { get; internal set; }

    public EntityDefinition OwningEntity { get; internal set; } = null!;
    public Model Model { get; internal set; } = null!;

    // The control the user chose, or the type's default.
    public ControlChoice GetDefaultControl()
    {
        var custom = Data.DefaultControl;
        return custom is not null
            ? new ControlChoice(Model.Collection.Resolve(custom.Ref), custom.Data)
            : new ControlChoice(FieldType.DefaultControl, null);
    }

    public override string ToString() => Name;
}
