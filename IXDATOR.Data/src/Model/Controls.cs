/*
 * Control gives read-only access to the stored ControlData of one control, plus
 * SupportedFieldTypes and Model, which are filled in after construction. The Supports overloads
 * decide whether the control fits a field type, a reference kind or a reference field.
 * BuiltInControlRefs names two base-model controls by their dotted full key.
 */
using System.Collections.Immutable;

namespace IXDATOR.Data.Model;

public sealed class Control : IModelItem, IHasId
{
    public string Key =>
        Data.Key;

    public ImmutableArray<FieldType> SupportedFieldTypes { get; internal set; } =
        ImmutableArray<FieldType>.Empty;

    internal Control(ControlData data)
    {
        Data = data;
    }

    internal ControlData Data { get; }

    public required string FullKey { get; init; }

    public Model Model { get; internal set; } = null!;

    public ClassReference<Control> ControlClass =>
        Data.ControlClass;

    public string? IconName =>
        Data.Icon;

    public bool Growable =>
        Data.Growable;

    public bool IsWidget =>
        Data.IsWidget;

    public bool DrawsOwnLabel =>
        Data.DrawsOwnLabel;

    public bool Supports(FieldType fieldType) =>
        SupportedFieldTypes.Contains(fieldType);

    /// <summary>
    /// Any RefType other than Multiple counts as single and needs ReferenceSupport.Single.
    /// </summary>
    public bool Supports(RefType refType) =>
        refType == RefType.Multiple
            ? Data.SupportedReferenceTypes.Contains(ReferenceSupport.Multiple)
            : Data.SupportedReferenceTypes.Contains(ReferenceSupport.Single);

    /// <summary>
    /// An empty SupportedEntities allows every target entity; otherwise an entry's key must equal
    /// the field's OtherEntity.FullKey.
    /// </summary>
    public bool Supports(ReferenceField field) =>
        Supports(field.RefType) && (Data.SupportedEntities.IsEmpty || Data.SupportedEntities.Any(e => e.Key == field.OtherEntity.FullKey));

    public Guid Id =>
        Data.Id;
}

public static class BuiltInControlRefs
{
    /// <summary>
    /// Create joins the parts with dots, giving the key "BaseModel.PickerAso".
    /// </summary>
    public static readonly ModelItemRef<Control> PickerAso =
        ModelItemRef<Control>.Create(["BaseModel", "PickerAso"]);

    public static readonly ModelItemRef<Control> GridAso =
        ModelItemRef<Control>.Create(["BaseModel", "GridAso"]);
}
