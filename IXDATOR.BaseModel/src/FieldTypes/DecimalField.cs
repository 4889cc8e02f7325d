using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using IXDATOR.Data;
using IXDATOR.Data.Model;
using IXDATOR.Data.PluginInterfaces;

namespace IXDATOR.BaseModel.FieldTypes;

/// <summary>
/// Handles a decimal field stored as the raw bytes of a decimal, giving invariant-culture text,
/// JSON numbers, ordering and a fixed-length sortable index key. An empty stored value reads as 0,
/// so it compares equal to a stored zero, although WriteJson still writes null for it.
/// </summary>
internal class DecimalField : IFieldType, IRangeIndexedFieldType<decimal>, IRangeSearchableFieldType<decimal>
{
    public void GenerateProperty(SourceBuilder builder, string propertyName, bool readOnly)
    {
        FieldType.GenerateSimpleProperty(builder, readOnly, "decimal", propertyName, "DbSession.GetDecimalFldValue(ObjId, Fields." + propertyName + ")");
    }

    public string ConvertToString(ReadOnlySpan<byte> value)
    {
        return Read(value).ToString(CultureInfo.InvariantCulture);
    }

    public void WriteJson(Utf8JsonWriter writer, ReadOnlySpan<byte> value)
    {
        if (value.Length == 0)
        {
            writer.WriteNullValue();
            return;
        }

        writer.WriteNumberValue(Read(value));
    }

    public byte[] ReadJson(JsonElement value)
    {
        return
            value.ValueKind == JsonValueKind.Number
                ? FieldJson.Bytes(value.GetDecimal())
                : [];
    }

    public int Compare(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        return Read(a).CompareTo(Read(b));
    }

    public int IndexKeyLength => 24;

    public void WriteIndexKey(decimal value, Span<byte> destination)
    {
        // SortableKey.Write fills the key used for range indexing and search on this field.
        SortableKey.Write(value, destination);
    }

    private decimal Read(ReadOnlySpan<byte> value)
    {
        return
            value.Length == 0
            ? 0
            : MemoryMarshal.Read<decimal>(value);
    }
}
