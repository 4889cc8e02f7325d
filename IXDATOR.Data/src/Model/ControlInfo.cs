/*
 * Mirrors FieldTypeInfo for controls; record equality compares Ref and Data member by member.
 */
using IXDATOR.Data.Information;

namespace IXDATOR.Data.Model;

public sealed record ControlInfo : IEquatable<ControlInfo>
{
    public required ModelItemRef<Control> Ref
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
