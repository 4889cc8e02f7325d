/*
 * Sealed records under one abstract base describe a query's starting set and compare by value.
 */
namespace IXDATOR.Data.Querying;

internal abstract record QueryRoot;

internal sealed record TypeRoot(Guid EntityDefinitionId) : QueryRoot;

internal sealed record TypeKeyRoot(string EntityKey) : QueryRoot;

internal sealed record ObjectAssocRoot(Guid ObjectId, Guid AssociationFieldId) : QueryRoot;

internal sealed record ObjectAssocKeyRoot(Guid ObjectId, string AssocKey) : QueryRoot;

/// <summary>
/// Record equality compares this array by reference, not by the ids it holds.
/// </summary>
internal sealed record ObjectListRoot(Guid[] ObjectIds) : QueryRoot;
