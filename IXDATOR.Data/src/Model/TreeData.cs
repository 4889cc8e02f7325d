/*
 * Describes a tree by id, key and name, rooted at the entity in RootEntityRef, with the reference
 * fields it uses in References, empty by default.
 */
using System.Collections.Immutable;

namespace IXDATOR.Data.Model;

internal sealed record TreeData
{
    public required Guid Id
    {
        get;
        init;
    }

    public required string Key
    {
        get;
        init;
    }

    public required string Name
    {
        get;
        init;
    }

    public required ModelItemRef<EntityDefinition> RootEntityRef
    {
        get;
        init;
    }

    public ImmutableArray<ModelItemRef<ReferenceField>> References
    {
        get;
        init;
    } = [];
}
