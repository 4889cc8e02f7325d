/*
 * Handles an option-list field whose stored value is the Guid of one option, with the option list
 * read from a JSON parameter. At generation time it emits a property and a nested struct with one
 * static member per option. The same option list is used at run time to turn a stored Guid back
 * into the option's name. JSON holds the raw Guid, and values have no ordering.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using IXDATOR.Data.Model;
using IXDATOR.Data.PluginInterfaces;
using IXDATOR.Data;

namespace IXDATOR.BaseModel.FieldTypes;

internal class EnumField : IFieldType
{
    public EnumField()
    {
        // No options, so every stored value converts to an empty string.
        _parameter = new()
        {
            Options = []
        };
    }

    public EnumField(string param)
    {
        // IncludeFields is needed because Parameter and Option keep their data in public fields,
        // which System.Text.Json skips by default.
        _parameter = JsonSerializer.Deserialize<Parameter>(param, ParameterJsonOptions)!;
    }

    internal static string SerializeOptions(Option[] options)
    {
        // Produces the parameter string that the string constructor reads back, using the same
        // options.
        return JsonSerializer.Serialize(new Parameter { Options = options }, ParameterJsonOptions);
    }

    public void GenerateProperty(SourceBuilder builder, string propertyName, bool readOnly)
    {
        var enumTypeName = propertyName + "Enum";
        builder.AppendLine("public " + enumTypeName + " " + propertyName);
        builder.AppendLine("{");
        builder.AddIndent();
        // The getter is always emitted, while the setter below is emitted only when the field is
        // writable.
        builder.AppendLine($"get => new {enumTypeName}(DbSession.GetEnumFldValue(ObjId, Fields.{propertyName}));");
        if (!readOnly)
        {
            builder.AppendLine("set => DbSession.SetEnumFldValue(ObjId, Fields." + propertyName + ", value.Id);");
        }

        builder.RemoveIndent();
        builder.AppendLine("}");
        builder.AppendLine();
        builder.AppendLine($"public struct {enumTypeName}(Guid id) : IEquatable<{enumTypeName}>");
        builder.AppendLine("{");
        builder.AddIndent();
        builder.AppendLine("public Guid Id = id;");
        builder.AppendLine();
        builder.AppendLine($"public static bool operator ==({enumTypeName} a, {enumTypeName} b) => a.Id == b.Id;");
        builder.AppendLine($"public static bool operator !=({enumTypeName} a, {enumTypeName} b) => a.Id != b.Id;");
        builder.AppendLine("public bool Equals(" + enumTypeName + " other) => this == other;");
        builder.AppendLine("public override bool Equals(object? obj) => obj is " + enumTypeName + " other && Equals(other);");
        builder.AppendLine("public override int GetHashCode() => Id.GetHashCode();");

        // Puts a blank line between the equality members and the option members only when there
        // are options.
        if (_parameter.Options.Length > 0)
        {
            builder.AppendLine();
        }

        foreach (var option in _parameter.Options)
        {
            // Emits the Guid's ToByteArray bytes, so the generated new Guid(byte[]) rebuilds the
            // same id.
            var idCode = string.Join(", ", option.Id.ToByteArray());
            builder.AppendLine($"///{option.Id}");
            // The option name is used as the C# member name exactly as stored.
            builder.AppendLine($"public static {enumTypeName} {option.Name} = new(new Guid([{idCode}]));");
        }

        builder.RemoveIndent();
        builder.AppendLine("}");
    }

    private static readonly JsonSerializerOptions ParameterJsonOptions = new()
    {
        IncludeFields = true
    };

    public class Parameter
    {
        public required Option[] Options;
    }

    public struct Option
    {
        public required Guid Id;
        public required string Name;
    }

    private Parameter _parameter;
    public Option[] Options => _parameter.Options;

    public int GetOptionIdxFromId(Guid id)
    {
        var result = -1;
        // The loop does not stop at the first match, so a duplicated id returns its last index,
        // and an unknown id returns -1.
        for (var i = 0; i < _parameter.Options.Length; i++)
        {
            if (_parameter.Options[i].Id == id)
            {
                result = i;
            }
        }
        return result;
    }

    public string ConvertToString(ReadOnlySpan<byte> value)
    {
        if (value.Length == 0)
        {
            return "";
        }

        // An id that matches no option gives an empty string, the same as an empty value.
        var id = MemoryMarshal.Read<Guid>(value);
        foreach (var option in _parameter.Options)
        {
            if (option.Id == id)
            {
                return option.Name;
            }
        }
        return "";
    }

    public void WriteJson(Utf8JsonWriter writer, ReadOnlySpan<byte> value)
    {
        if (value.Length == 0)
        {
            writer.WriteNullValue();
            return;
        }

        // JSON carries the option Guid rather than its name.
        writer.WriteStringValue(MemoryMarshal.Read<Guid>(value).ToString());
    }

    public byte[] ReadJson(JsonElement value)
    {
        return
            value.ValueKind == JsonValueKind.String &&
            Guid.TryParse(value.GetString(), out var guid)
            ? FieldJson.Bytes(guid)
            : [];
    }

    public int Compare(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b)
    {
        // Every pair of values compares equal, so this field gives no ordering.
        return 0;
    }

}
