/*
 * One end of a reference as stored: the field on the entity it is declared for, how many targets
 * it holds, and an optional chosen control.
 */
namespace IXDATOR.Data.Model;

internal sealed record ReferenceFieldData
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required string Key { get; init; }
    public required ModelItemRef<EntityDefinition> EntityRef { get; init; }
    public RefType RefType { get; init; }
    public ControlInfo? DefaultControl { get; init; }
}
