/*
 * Describes one entity type of a model: its own plain and reference fields, its children and
 * parent, and metadata read through from the underlying data record. Parent, Children and the
 * resolved field links are assigned after construction, and the helpers walk Parent upward or
 * Children downward. Each Get helper computes its array on first call and keeps it, so the result
 * reflects the hierarchy and fields as they stood then. GetAllFields builds on
 * GetAllFieldDefinitions and GetAllReferenceFields, which both build on GetInheritanceChain.
 * GetTrees searches every model in the owning collection for trees rooted at this entity or an
 * ancestor, and yields nothing while Model is unset.
 */
using System.Collections.Immutable;
using System.Diagnostics;

namespace IXDATOR.Data.Model;

[DebuggerDisplay("{FullKey,nq}")]
public sealed class EntityDefinition : IModelItem, IHasId
{
    private ImmutableArray<EntityDefinition>?  ancestorsCached;
    private ImmutableArray<EntityDefinition>?  inheritanceChainCached;
    private ImmutableArray<FieldDefinition>?   allFieldDefinitionsCached;
    private ImmutableArray<ReferenceField>?    allReferenceFieldsCached;
    private ImmutableArray<EntityDefinition>?  creatableCached;
    private ImmutableArray<TreeDefinition>?    treesCached;
    private ImmutableArray<IField>?            allFieldsCached;

    public
    ImmutableArray<FieldDefinition>   FieldDefinitions    { get; internal set; } = [];

    public
    ImmutableArray<EntityDefinition>  Children            { get; internal set; } = [];

    public
    ImmutableArray<ReferenceField>    ReferenceFields     { get; internal set; } = [];

    internal
    EntityDefinition(EntityData data) => Data = data;

    internal
    EntityData    Data { get; }

    public required
    String        FullKey       { get; init; }

  // Metadata

    public Guid  Id              => Data.Id;
    public String Name            => Data.Name;
    public String Key             => Data.Key;
    public String IconName        => Data.Icon;

    public   Boolean                          IsAbstract          => Data.IsAbstract;

    public   ModelItemRef<EntityDefinition>?  ParentRef           => Data.ParentRef;

    /// <summary>
    /// These refs are the stored form; the FieldDefinition properties below are the resolved
    /// fields, assigned after construction.
    /// </summary>
    public   ModelItemRef<FieldDefinition>?   DisplayNameFieldRef => Data.DisplayNameFieldRef;
    public   ModelItemRef<FieldDefinition>?   PrimaryNameFieldRef => Data.PrimaryNameFieldRef;
    public   ModelItemRef<FieldDefinition>?   IdentityFieldRef    => Data.IdentityFieldRef;
    public   ModelItemRef<FieldDefinition>?   StatusFieldRef      => Data.StatusFieldRef;

    public   Model?                           Model                {get; internal set;}

    /// <summary>
    /// ParentRef is the stored reference; Parent is the resolved entity, and it is what every walk
    /// in this class follows.
    /// </summary>
    public   EntityDefinition?                Parent               {get; internal set;}

    public   FieldDefinition?                 DisplayNameField     {get; internal set;}
    public   FieldDefinition?                 PrimaryNameField     {get; internal set;}
    public   FieldDefinition?                 IdentityField        {get; internal set;}
    public   FieldDefinition?                 StatusField          {get; internal set;}

  // Helpers

    public
    Boolean IsSubtypeOf(EntityDefinition other)
    {
        // Starts at this entity, so an entity counts as a subtype of itself; the class defines no
        // == operator, so the test is by reference.
        for (var node = this; node is not null; node = node.Parent)
        {
            if (node == other) return true;
        }
        return false;
    }

    public
    IField GetFieldWithKey(String key)
    {
        // Own plain fields are searched before own reference fields, then the parent's, so a key
        // declared here hides the same key further up the chain.
        foreach (var field in FieldDefinitions) if (field.Key == key) return field;
        foreach (var field in ReferenceFields)  if (field.Key == key) return field;
        return Parent?.GetFieldWithKey(key);
    }

    /// <summary>
    /// This entity, then its parent, up to the root.
    /// </summary>
    public
    ImmutableArray<EntityDefinition> GetInheritanceChain()
    {
        if (inheritanceChainCached is { } cached) return cached;
        var chain = ImmutableArray.CreateBuilder<EntityDefinition>();
        // For C whose parent is B whose parent is root A, the chain is [C, B, A].
        for (var node = this; node is not null; node = node.Parent) chain.Add(node);
        return (inheritanceChainCached = chain.ToImmutable()).Value;
    }

    /// <summary>
    /// The fields of this entity and the ones it inherits, the root's first.
    /// </summary>
    public
    ImmutableArray<FieldDefinition> GetAllFieldDefinitions()
        => allFieldDefinitionsCached ??= [.. GetInheritanceChain().Reverse().SelectMany(x => x.FieldDefinitions)];

    /// <summary>
    /// Same root-first order as GetAllFieldDefinitions, built from the same cached chain.
    /// </summary>
    public
    ImmutableArray<ReferenceField> GetAllReferenceFields()
        => allReferenceFieldsCached ??= [.. GetInheritanceChain().Reverse().SelectMany(x => x.ReferenceFields)];

    /// <summary>
    /// Plain fields are not interleaved with reference fields by level: for root A with field a and
    /// reference r, and child B with field b and reference s, B gets [a, b, r, s].
    /// </summary>
    public
    ImmutableArray<IField> GetAllFields()
        => allFieldsCached ??= [.. GetAllFieldDefinitions().Cast<IField>(), .. GetAllReferenceFields()];

    /// <summary>
    /// The concrete entities an object of this type can be created as.
    /// </summary>
    public
    ImmutableArray<EntityDefinition> GetCreatableTypes()
    {
        if (creatableCached is { } cached) return cached;
        var into = ImmutableArray.CreateBuilder<EntityDefinition>();
        // Depth-first and pre-order: for abstract A with concrete child B and abstract child C,
        // and C with concrete child D, A yields [B, D]; a concrete entity lists itself first.
        CollectConcrete(this, into);
        return (creatableCached = into.ToImmutable()).Value;
    }

    /// <summary>
    /// The trees an object of this type can be the root of.
    /// </summary>
    public
    ImmutableArray<TreeDefinition> GetTrees()
        => treesCached ??= Model is null
            ? []
            : [.. Model.Collection.Models.SelectMany(x => x.Trees).Where(x => x.RootEntity is not null && IsSubtypeOf(x.RootEntity))];

    public override String ToString() => Name;

    /// <summary>
    /// Collects the concrete entities at and below <paramref name="entity"/>.
    /// </summary>
    internal static
    void CollectConcrete(EntityDefinition entity, ImmutableArray<EntityDefinition>.Builder into)
    {
        // An abstract entity is skipped but its children are still visited, so concrete
        // descendants below an abstract level are found.
        if (!entity.IsAbstract) into.Add(entity);
        foreach (var child in entity.Children) CollectConcrete(child, into);
    }
}
