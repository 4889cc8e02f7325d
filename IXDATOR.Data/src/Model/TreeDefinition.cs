/*
 * Describes one tree of a model, with its reference fields, owning model and root entity assigned
 * after construction.
 */
using System.Collections.Immutable;
using System.Diagnostics;

namespace IXDATOR.Data.Model;

[DebuggerDisplay("{FullKey,nq}")]
public sealed class TreeDefinition : IModelItem, IHasId
{
    public
    ImmutableArray<ReferenceField> References { get; internal set; } = [];

    internal
    TreeDefinition(TreeData data) => Data = data;

    internal
    TreeData    Data { get; }

    public required
    String        FullKey       { get; init; }

  // Metadata

    public Guid  Id              => Data.Id;
    public String Key             => Data.Key;
    public String Name            => Data.Name;

    public   Model?             Model      {get; internal set;}

    /// <summary>
    /// EntityDefinition.GetTrees matches a tree when the entity is RootEntity or derives from it; a
    /// null root matches nothing.
    /// </summary>
    public   EntityDefinition?  RootEntity {get; internal set;}

    public override String ToString() => Name;
}
