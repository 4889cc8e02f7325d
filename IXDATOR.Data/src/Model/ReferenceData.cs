/*
 * Describes a link between two entities, each end given as reference field data, with an optional
 * one-way flag.
 */
using System.Text.Json.Serialization;

namespace IXDATOR.Data.Model;

internal sealed record ReferenceData
{
    public required Guid Id { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool OneWay { get; init; }
    public required ReferenceFieldData Source { get; init; }
    public required ReferenceFieldData Target { get; init; }
}
