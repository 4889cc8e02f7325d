/*
 * Describes a blob field whose stored bytes hold a BlobHandle, shown as text and JSON only by its
 * Guid. JSON input becomes a handle again only when it is a string that parses as a Guid.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using IXDATOR.BaseModel.Values;
using IXDATOR.Data;
using IXDATOR.Data.Model;
using IXDATOR.Data.PluginInterfaces;

namespace IXDATOR.BaseModel.FieldTypes;

internal class BlobField : IFieldType
{
    public void GenerateProperty(SourceBuilder builder, string propertyName, bool readOnly)
    {
        FieldType.GenerateSimpleProperty(builder, readOnly, "IXDATOR.BaseModel.BlobHandle", propertyName, "DbSession.GetBlobHandleValue(ObjId, Fields." + propertyName + ")");
    }

    public string ConvertToString(ReadOnlySpan<byte> value)
    {
        // An empty value means no blob and gives an empty string.
        return (value.Length == 0) ? "" : MemoryMarshal.Read<BlobHandle>(value).Guid.ToString();
    }

    public void WriteJson(Utf8JsonWriter writer, ReadOnlySpan<byte> value)
    {
        if (value.Length == 0)
        {
            writer.WriteNullValue();
            return;
        }

        var handle = MemoryMarshal.Read<BlobHandle>(value);
        writer.WriteStringValue(handle.Guid.ToString());
    }

    public byte[] ReadJson(JsonElement value)
    {
        // Any other JSON kind, or an unparsable string, gives empty bytes, which the other methods
        // treat as no blob.
        return
            value.ValueKind == JsonValueKind.String
            && Guid.TryParse(value.GetString(), out var guid)
                ? FieldJson.Bytes(new BlobHandle { Guid = guid })
                : [];
    }

    public int Compare(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        // Every pair of values compares equal, so this field gives no ordering.
        return 0;
    }
}
