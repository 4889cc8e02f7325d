/*
 * Declares the contract a field type implements: generating a property into built source, and
 * converting, serializing, parsing and ordering values held as raw byte spans. It also declares a
 * MemoryPack-serializable validation message with a severity, rule code, text and optional field
 * id.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Text.Json;
using IXDATOR.Data.Model;
using MemoryPack;

namespace IXDATOR.Data.PluginInterfaces;

public interface IFieldType
{
    void GenerateProperty(SourceBuilder builder, string propertyName, bool readOnly);

    string ConvertToString(ReadOnlySpan<byte> value);

    void WriteJson(Utf8JsonWriter writer, ReadOnlySpan<byte> value);

    byte[] ReadJson(JsonElement value);

    int Compare(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b);

    /// <summary>
    /// Optional hook whose default body writes nothing.
    /// </summary>
    void GenerateSharedTypes(SourceBuilder builder) { }
}

[MemoryPackable]
public partial struct ValidationMessage(Severity severity, string ruleCode, string message, Guid? fieldGuid = null)
{
    public Severity Severity = severity;
    public string Message = message;
    public string RuleCode = ruleCode;
    public Guid? FieldGuid = fieldGuid;
}
