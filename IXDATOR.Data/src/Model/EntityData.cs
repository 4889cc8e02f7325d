/*
 * Holds one entity type's stored definition as an init-only record, so instances compare by value
 * and change only through with-expressions.
 */
namespace IXDATOR.Data.Model;

internal sealed record EntityData
{
    public required Guid Id { get; init; }
    public required string Name { get; init; }
    public required string Key { get; init; }
    public string? Icon { get; init; }
    public ModelItemRef<EntityDefinition>? ParentRef { get; init; }
    /// <summary>
    /// These field roles are nullable references to field definitions, so an entity may be stored
    /// without any of them assigned.
    /// </summary>
    public ModelItemRef<FieldDefinition>? DisplayNameFieldRef { get; init; }
    public ModelItemRef<FieldDefinition>? PrimaryNameFieldRef { get; init; }
    public ModelItemRef<FieldDefinition>? IdentityFieldRef { get; init; }
    public ModelItemRef<FieldDefinition>? StatusFieldRef { get; init; }
    public bool IsAbstract { get; init; }
}
