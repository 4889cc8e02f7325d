using System.Diagnostics;

namespace IXDATOR.Data.Model;

[DebuggerDisplay("{FullKey,nq}")]
public sealed class ReferenceField : IField
{
    internal ReferenceField(ReferenceFieldData data) => Data = data;

    internal ReferenceFieldData Data { get; }

    public required string FullKey { get; init; }

    public Guid Id => Data.Id;
    public string Name => Data.Name;
    public string Key => Data.Key;
    public RefType RefType => Data.RefType;
    public ModelItemRef<EntityDefinition> EntityRef => Data.EntityRef;

    public bool IsSource { get; internal set; }

    public EntityDefinition OwningEntity { get; internal set; } = null!;
    public Model Model { get; internal set; } = null!;

    // The control the user chose, or the reference's default:
    // a grid for a multiple reference, a picker otherwise.
    public ControlChoice GetDefaultControl()
    {
        var custom = Data.DefaultControl;
        return custom is not null
            ? new ControlChoice(Model.Collection.Resolve(custom.Ref), custom.Data)
            : new ControlChoice(Model.Collection.Resolve(DefaultControlRef(RefType)), null);
    }

    // The built-in control used when a reference has no chosen one.
    public static ModelItemRef<Control> DefaultControlRef(RefType refType) =>
        refType == RefType.Multiple ? BuiltInControlRefs.GridAso : BuiltInControlRefs.PickerAso;

    public ReferenceDefinition Reference { get; internal set; } = null!;

    // The field on the other side of the SAME reference.
    public ReferenceField OtherReferenceField { get; internal set; } = null!;
    public EntityDefinition OtherEntity => OtherReferenceField.OwningEntity;

    // Icon of the entity on the other end.
    public string TypeIconName => OtherEntity.IconName;

    public string OtherKey => OtherReferenceField.Key;
    public Guid OtherId => OtherReferenceField.Id;
    public RefType OtherRefType => OtherReferenceField.RefType;

    public override string ToString() => Name;
}
