/*
 * Describes a field type by key, size class, implementing class and default control, and whether
 * its values support sorting.
 */
using IXDATOR.Data.PluginInterfaces;

namespace IXDATOR.Data.Model;

internal sealed record FieldTypeData
{
    public required string Key { get; init; }
    public required string Name { get; init; }
    public string? Icon { get; init; }
    public required FieldSize FieldSize { get; init; }
    /// <summary>
    /// Not required, so it stays zero when omitted.
    /// </summary>
    public int SizeInBytes { get; init; }
    public required ClassReference<IFieldType> FieldTypeClass { get; init; }
    public required ModelItemRef<Control> DefaultControl { get; init; }
    public bool SupportsSorting { get; init; }
}
