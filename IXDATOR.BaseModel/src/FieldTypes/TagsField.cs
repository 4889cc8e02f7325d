/*
 * Presents a tag-list field as a string array in generated code. It converts the stored bytes,
 * through TagsEncoding, into comma-separated text or a JSON array of strings, and reads them back.
 * Empty bytes are written to JSON as null. Values are ordered by comparing their joined text
 * ordinally, so the order is case-sensitive and depends on the order of the tags.
 */
using System;
using System.Buffers.Binary;
using System.Text;
using System.Text.Json;
using IXDATOR.BaseModel.Values;
using IXDATOR.Data;
using IXDATOR.Data.Model;
using IXDATOR.Data.PluginInterfaces;


namespace IXDATOR.BaseModel.FieldTypes;

class TagsField : IFieldType
{
    public void GenerateProperty(SourceBuilder builder, string propertyName, bool readOnly)
    {
        builder.AppendLine("public string[] " + propertyName);
        builder.AppendLine("{");
        builder.AddIndent();
        builder.AppendLine("get => DbSession.GetTagsFldValue(ObjId, Fields." + propertyName + ");");
        if (!readOnly)
            builder.AppendLine("set => DbSession.SetTagsFldValue(ObjId, Fields." + propertyName + ", value);");
        builder.RemoveIndent();
        builder.AppendLine("}");
    }

    public string ConvertToString(ReadOnlySpan<byte> value)
    {
        return string.Join(", ", TagsEncoding.Read(value));
    }

    public void WriteJson(Utf8JsonWriter writer, ReadOnlySpan<byte> value)
    {
        if (value.Length == 0)
        {
            writer.WriteNullValue();
            return;
        }
        writer.WriteStartArray();
        foreach (var tag in TagsEncoding.Read(value)) writer.WriteStringValue(tag);
        writer.WriteEndArray();
    }

    public byte[] ReadJson(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array) return Array.Empty<byte>();
        var tags = new System.Collections.Generic.List<string>();
        // Array items that are not strings are dropped. Input that is not an array gives an empty
        // value.
        foreach (var item in value.EnumerateArray())
            if (item.ValueKind == JsonValueKind.String) tags.Add(item.GetString());
        return TagsEncoding.Write(tags);
    }

    public int Compare(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        // For example, ["a","b"] joins to "a, b", which sorts after a value holding only "a".
        return string.CompareOrdinal(ConvertToString(a), ConvertToString(b));
    }
}
