using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text.Json;
using IXDATOR.Data;
using IXDATOR.Data.Model;
using IXDATOR.Data.PluginInterfaces;

namespace IXDATOR.BaseModel.FieldTypes;

/// <summary>
/// Handles a date-time field stored as the raw bytes of a DateTime, turning it into
/// invariant-culture text, round-trip JSON strings and an 8-byte sortable index key built from
/// Ticks. An empty stored value reads as DateTime.MinValue, so it sorts before every set value, and
/// WriteJson writes null for it.
/// </summary>
internal class DateTimeField : IFieldType, IRangeIndexedFieldType<DateTime>, IRangeSearchableFieldType<DateTime>
{
    public void GenerateProperty(SourceBuilder builder, string propertyName, bool readOnly)
    {
        FieldType.GenerateSimpleProperty(builder, readOnly, "DateTime", propertyName, "DbSession.GetDateTimeFldValue(ObjId, Fields." + propertyName + ")");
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

        // The "O" format keeps the Kind and full tick precision, and ReadJson parses it back with
        // RoundtripKind.
        writer.WriteStringValue(Read(value).ToString("O", CultureInfo.InvariantCulture));
    }

    public byte[] ReadJson(JsonElement value)
    {
        return
            value.ValueKind == JsonValueKind.String
                        && !string.IsNullOrWhiteSpace(value.GetString())
                ? FieldJson.Bytes(DateTime.Parse(value.GetString()!, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind))
                : [];
    }

    public int Compare(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        return Read(a).CompareTo(Read(b));
    }

    public int IndexKeyLength => 8;

    public void WriteIndexKey(DateTime value, Span<byte> destination)
    {
        // The key is built from Ticks alone, so two values with the same ticks but a different
        // Kind get the same key.
        SortableKey.Write(value.Ticks, destination);
    }

    private DateTime Read(ReadOnlySpan<byte> value)
    {
        return
            value.Length == 0
            ? DateTime.MinValue
            : MemoryMarshal.Read<DateTime>(value);
    }
}
