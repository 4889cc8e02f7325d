/*
 * Makes any field type searchable by text: stored bytes are turned into a string by the field type
 * and tested with a StringSearchFilter, and filters round-trip through MemoryPack.
 */
using IXDATOR.Data.PluginInterfaces;
using MemoryPack;

namespace IXDATOR.Data;

/// <summary>
/// An easier version of the ISearchableType that uses a fairly complex type of ReadOnly span to just do a string search by converting it on the fly
/// </summary>
/// <param name="fieldType"></param>
public sealed class ConvertToStringSearch(IFieldType fieldType) : ISearchableFieldType
{
    public object CreateDefaultFilter() => new StringSearchFilter();

    public byte[]? SerializeFilter(object filter)
    {
        var f = (StringSearchFilter)filter;
        return MemoryPackSerializer.Serialize(f);
    }

    public object? DeserializeFilter(ReadOnlySpan<byte> data)
    {
        // MemoryPack may return null here, which the nullable return type passes on.
        return MemoryPackSerializer.Deserialize<StringSearchFilter>(data);
    }

    public bool Match(object filter, ReadOnlySpan<byte> value)
    {
        // An empty value skips conversion and is matched as an empty string.
        var str = value.Length == 0 ? "" : fieldType.ConvertToString(value);
        return ((StringSearchFilter)filter).Matches(str.AsSpan());
    }
}
