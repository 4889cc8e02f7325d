/*
 * Handles a yes/no field stored as one bool, with text, JSON and ordering for it, a
 * MemoryPack-serialized search filter, and a one-byte index key. GetIndexKeys and SearchIndex both
 * map true to 1 and false to 0, so filter lookups hit the same keys that indexing wrote. An empty
 * stored value counts as false everywhere except WriteJson, which writes null.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using IXDATOR.Data;
using IXDATOR.Data.Model;
using IXDATOR.Data.PluginInterfaces;

namespace IXDATOR.BaseModel.FieldTypes;

internal class BooleanField : IFieldType, IIndexedFieldType, ISearchableFieldType
{
    public void GenerateProperty(SourceBuilder builder, string propertyName, bool readOnly)
    {
        FieldType.GenerateSimpleProperty(builder, readOnly, "bool", propertyName, "DbSession.GetBooleanFldValue(ObjId, Fields." + propertyName + ")");
    }

    public string ConvertToString(ReadOnlySpan<byte> value)
    {
        return Read(value).ToString();
    }

    public void WriteJson(Utf8JsonWriter writer, ReadOnlySpan<byte> value)
    {
        if (value.Length == 0)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteBooleanValue(Read(value));
    }

    public byte[] ReadJson(JsonElement value)
    {
        return
            value.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? FieldJson.Bytes(value.GetBoolean())
            : [];
    }

    public int Compare(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        // Uses bool ordering, where false sorts before true and an empty value counts as false.
        return Read(a).CompareTo(Read(b));
    }

    public object CreateDefaultFilter() => new BooleanSearchFilter();

    public byte[] SerializeFilter(object filter)
    {
        var typedFilter = (BooleanSearchFilter)filter;
        // MemoryPack serializes through a ref, so the cast result is copied into a local first.
        return MemoryPack.MemoryPackSerializer.Serialize(ref typedFilter);
    }

    public object DeserializeFilter(ReadOnlySpan<byte> data)
    {
        return MemoryPack.MemoryPackSerializer.Deserialize<BooleanSearchFilter>(data)!;
    }

    public bool Match(object filter, ReadOnlySpan<byte> value)
    {
        // An empty stored value matches a filter for false.
        return Read(value) == ((BooleanSearchFilter)filter).Value;
    }

    public void GetIndexKeys(ReadOnlySpan<byte> value, FieldIndexKeys keys)
    {
        // Writes a one-byte key, 1 for true and 0 for false, so an empty value is indexed under 0.
        byte key = Read(value) ? (byte)1 : (byte)0;
        keys.Add(new ReadOnlySpan<byte>(ref key));
    }

    public bool CanSearchIndex(object filter) => true;

    public bool SearchIndex(object filter, FieldIndexReader index, Func<Guid, bool> addResult)
    {
        // Builds the same one-byte key that GetIndexKeys writes, then asks for an exact match and
        // returns whatever index.Exact reports.
        byte key = ((BooleanSearchFilter)filter).Value ? (byte)1 : (byte)0;
        return index.Exact(
            new ReadOnlySpan<byte>(ref key),
            addResult);
    }

    private bool Read(ReadOnlySpan<byte> value)
    {
        return
            value.Length == 0
            ? false
            : MemoryMarshal.Read<bool>(value);
    }
}
