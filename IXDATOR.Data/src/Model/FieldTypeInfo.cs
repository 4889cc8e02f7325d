/*
 * Pairs a field-type reference with settings text, serialized through the attached converter; Data
 * is optional.
 */
using IXDATOR.Data.Information;

namespace IXDATOR.Data.Model;

public sealed record FieldTypeInfo
{
    public required ModelItemRef<FieldType> Ref
    {
        get;
        init;
    }

    [System.Text.Json.Serialization.JsonConverter(typeof(RawJsonConverter))]
    public string Data
    {
        get;
        init;
    }
}
