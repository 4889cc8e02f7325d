/*
 * Handles an image field whose stored bytes hold an ImageHandle with a Guid, a width and a height.
 * Text shows only the Guid, while JSON is an object with all three, and values have no ordering.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using IXDATOR.BaseModel.Values;
using IXDATOR.Data.Model;
using IXDATOR.Data.PluginInterfaces;
using IXDATOR.Data;

namespace IXDATOR.BaseModel.FieldTypes;

internal class ImageField : IFieldType
{
    public void GenerateProperty(SourceBuilder builder, string propertyName, bool readOnly)
    {
        FieldType.GenerateSimpleProperty(builder, readOnly, "ImageHandle", propertyName, "DbSession.GetImageHandleValue(ObjId, Fields." + propertyName + ")");
    }

    public string ConvertToString(ReadOnlySpan<byte> value)
    {
        return
            value.Length == 0
            ? ""
            : MemoryMarshal.Read<ImageHandle>(value).Guid.ToString();
    }

    public void WriteJson(Utf8JsonWriter writer, ReadOnlySpan<byte> value)
    {
        if (value.Length == 0)
        {
            writer.WriteNullValue();
            return;
        }

        var handle = MemoryMarshal.Read<ImageHandle>(value);
        // Property names come from nameof, so they match the "Guid", "Width" and "Height" names
        // that ReadJson looks up.
        writer.WriteStartObject();
        writer.WriteString(nameof(ImageHandle.Guid), handle.Guid.ToString());
        writer.WriteNumber(nameof(ImageHandle.Width), handle.Width);
        writer.WriteNumber(nameof(ImageHandle.Height), handle.Height);
        writer.WriteEndObject();
    }

    public byte[] ReadJson(JsonElement value)
    {
        // Returns empty bytes unless the input is an object with a Guid that parses, and a Guid
        // property that is not a string throws from GetString.
        if (
            value.ValueKind != JsonValueKind.Object ||
            !value.TryGetProperty("Guid", out var guidValue) ||
            !Guid.TryParse(guidValue.GetString(), out var guid))
        {
            return [];
        }

        // A missing Width or Height becomes 0, while a present one that is not an int throws from
        // GetInt32.
        var handle = new ImageHandle
        {
            Guid = guid,
            Width = value.TryGetProperty("Width", out var width) ? width.GetInt32() : 0,
            Height = value.TryGetProperty("Height", out var height) ? height.GetInt32() : 0,
        };
        return FieldJson.Bytes(handle);
    }

    public int Compare(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        // Every pair of values compares equal, so this field gives no ordering.
        return 0;
    }
}
