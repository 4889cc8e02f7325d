/*
 * Treats a field's raw bytes as one 64-bit integer in machine byte order. It turns that integer
 * into text or JSON, reads it back, compares two values and writes range-index keys. Empty bytes
 * read as zero, except in JSON output, where they are written as null.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text.Json;
using IXDATOR.Data;
using IXDATOR.Data.Model;
using IXDATOR.Data.PluginInterfaces;


namespace IXDATOR.BaseModel.FieldTypes;

class IntegerField : IFieldType, IRangeIndexedFieldType<long>
{
    public void GenerateProperty(SourceBuilder builder, string propertyName, bool readOnly)
    {
        FieldType.GenerateSimpleProperty(builder, readOnly, "long", propertyName, "DbSession.GetIntegerFldValue(ObjId, Fields." + propertyName + ")");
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
        writer.WriteNumberValue(Read(value));
    }

    public byte[] ReadJson(JsonElement value)
    {
        // Anything but a JSON number, including null, is stored as an empty value.
        if (value.ValueKind != JsonValueKind.Number) return Array.Empty<byte>();
        return FieldJson.Bytes(value.GetInt64());
    }

    public int Compare(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b) => Read(a).CompareTo(Read(b));

    public int IndexKeyLength => 8;
    public void WriteIndexKey(long value, Span<byte> destination) => SortableKey.Write(value, destination);

    /// <summary>
    /// Reads the first eight bytes. A non-empty span shorter than eight bytes makes
    /// MemoryMarshal.Read throw.
    /// </summary>
    long Read(ReadOnlySpan<byte> value) => value.Length == 0 ? 0 : MemoryMarshal.Read<long>(value);
}
