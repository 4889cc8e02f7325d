/*
 * Holds one model's resolved contents and decides which other models it can see. CanSee answers
 * with a breadth-first walk of ImportedModels, so visibility follows imports transitively but only
 * in the import direction.
 */
using System.Collections.Immutable;
using System.Diagnostics;

namespace IXDATOR.Data.Model;

[DebuggerDisplay("{Key,nq}")]
public sealed class Model
{
    public ImmutableArray<EntityDefinition>          TypeDefinitions      { get; internal set; } = [];
    public ImmutableArray<FieldType>                 CustomFieldTypes     { get; internal set; } = [];
    public ImmutableArray<Control>                   Controls             { get; internal set; } = [];
    public ImmutableArray<TreeDefinition>            Trees                { get; internal set; } = [];
    public ImmutableArray<ReferenceDefinition>       References           { get; internal set; } = [];

    /// <summary>
    /// ImportedModels holds the resolved models that CanSee walks; ImportedModelKeys are the keys
    /// as stored in the data.
    /// </summary>
    public ImmutableArray<Model>                     ImportedModels       { get; internal set; } = [];

    internal
    Model(ModelData data) => Data = data;

    internal
    ModelData     Data { get; }

    public required
    ModelCollection Collection { get; init; }

    public string      Name => Data.Name;
    public string      Key => Data.Key;

    public
    ImmutableArray<String> ImportedModelKeys => Data.ImportedModelKeys;

    public
    Boolean CanSee(Model other)
    {
        // A model always sees itself, even with no imports.
        if (this == other) return true;

        // A model can see the models it imports and whatever they import in turn, which is why
        // this is a walk and not a lookup.
        var visited = new HashSet<Model>(ReferenceEqualityComparer.Instance);
        var queue   = new Queue<Model>();
        queue.Enqueue(this);

        while (queue.TryDequeue(out var current))
        {
            foreach (var candidate in current.ImportedModels)
            {
                if (candidate == other)   return true;
                // The reference-equality set stops a cycle of imports from looping; for A
                // importing B and B importing C, A.CanSee(C) is true while C.CanSee(A) is false.
                if (visited.Add(candidate)) queue.Enqueue(candidate);
            }
        }

        return false;
    }

    public override
    String ToString() => Key;
}
