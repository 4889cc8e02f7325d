/*
 * Describes the controls and field types of a data model. ControlData records which field and
 * reference types a control supports. FieldType exposes read-only details from its FieldTypeData
 * and links to its model, default control and runtime instance, which are assigned after
 * construction. FieldTypes are identified only by FullKey, compared ordinally. A static helper
 * writes C# text for a property whose setter stores its value through DbSession.
 */
#nullable enable
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json.Serialization;
using IXDATOR.Data.PluginInterfaces;
using LightningDB;
using MemoryPack;

namespace IXDATOR.Data.Model;

internal sealed record ControlData
{
    public required string Key { get; init; }
    public required Guid Id { get; init; }
    public required ClassReference<Control> ControlClass { get; init; }
    public string? Icon { get; init; }
    /// <summary>
    /// Both support lists start as empty arrays, so an unset list is never a default
    /// ImmutableArray.
    /// </summary>
    public ImmutableArray<ModelItemRef<FieldType>> SupportedFieldTypes { get; init; } = ImmutableArray<ModelItemRef<FieldType>>.Empty;
    public ImmutableArray<ReferenceSupport> SupportedReferenceTypes { get; init; } = ImmutableArray<ReferenceSupport>.Empty;
    /// <summary>The entities whose objects a reference control draws, by key; empty for any.</summary>
    public ImmutableArray<ModelItemRef<EntityDefinition>> SupportedEntities { get; init; } = ImmutableArray<ModelItemRef<EntityDefinition>>.Empty;
    public bool Growable { get; init; }
    public bool IsWidget { get; init; }
    public bool DrawsOwnLabel { get; init; }
}

[System.Diagnostics.DebuggerDisplay("{FullKey,nq}")]
public sealed class FieldType : IModelItem, IEquatable<FieldType>
{
    internal FieldType(FieldTypeData data)
    {
        Data = data;
    }
    internal FieldTypeData Data { get; }

    public required string FullKey { get; init; }
    public string Key => Data.Key;
    public string Name => Data.Name;
    public string? IconName => Data.Icon;
    public FieldSize FieldSize => Data.FieldSize;
    public int SizeInBytes => Data.SizeInBytes;
    public bool SupportsSorting => Data.SupportsSorting;
    public ClassReference<IFieldType> FieldTypeClass => Data.FieldTypeClass;
    /// <summary>
    /// Model, DefaultControl, FieldTypeCSharp, FieldTypeInstance and InstanceFactory are assigned
    /// through internal setters after construction, and CreateInstance needs the last two in place.
    /// </summary>
    public Model Model { get; internal set; }
    public Control DefaultControl { get; internal set; }

    public Type FieldTypeCSharp { get; internal set; }
    public IFieldType FieldTypeInstance { get; internal set; }
    internal Func<string, IFieldType> InstanceFactory { get; set; }

    public IFieldType CreateInstance(string data)
    {
        // Null or empty text returns the one shared FieldTypeInstance instead of calling the
        // factory, so callers get the same object each time.
        if (data == null || string.IsNullOrEmpty(data)) return FieldTypeInstance;
        return InstanceFactory(data);
    }

    /// <summary>
    /// Matches by exact, case-sensitive FullKey, the same rule that Equals and GetHashCode use.
    /// </summary>
    public bool Is(ModelItemRef<FieldType> reference) => string.Equals(FullKey, reference.Key, StringComparison.Ordinal);

    #region Equality / GetHashCode / ToString
    public bool Equals(FieldType other) => other is not null && (ReferenceEquals(this, other) || string.Equals(FullKey, other.FullKey, StringComparison.Ordinal));
    public override bool Equals(object obj) => Equals(obj as FieldType);
    public override int GetHashCode() => StringComparer.Ordinal.GetHashCode(FullKey);
    /// <summary>
    /// If left is null, the result is whether right is also null, so two nulls compare equal.
    /// </summary>
    public static bool operator ==(FieldType left, FieldType right) => left?.Equals(right) ?? right is null;
    public static bool operator !=(FieldType left, FieldType right) => !(left == right);
    public override string ToString() => Name;
    #endregion

    public static void GenerateSimpleProperty(SourceBuilder sourceBuilder, bool readOnly, string dataType, string key, string getterExpr)
    {
        sourceBuilder.AppendLine($"public {dataType} {key}");
        sourceBuilder.AppendLine("{");
        sourceBuilder.AddIndent();
        sourceBuilder.AppendLine($"get => {getterExpr};");
        // With readOnly false, key Age and dataType int, this adds set =>
        // DbSession.SetFldValue(ObjId, Fields.Age, value.AsSpan()); inside the braces.
        if (!readOnly)
            sourceBuilder.AppendLine($"set => DbSession.SetFldValue(ObjId, Fields.{key}, value.AsSpan());");
        sourceBuilder.RemoveIndent();
        sourceBuilder.AppendLine("}");
    }
}
#nullable disable
