/*
 * Wraps one stored reference and joins its two end fields, which are attached after construction
 * through internal setters. Both owning entities and ToString read through those ends, with '->'
 * for one-way and '<->' otherwise.
 */
namespace IXDATOR.Data.Model;

public sealed class ReferenceDefinition : IHasId
{
    internal ReferenceDefinition(ReferenceData data) => Data = data;

    internal ReferenceData Data { get; }

    public Guid Id => Data.Id;
    public bool OneWay => Data.OneWay;

    public ReferenceField Source { get; internal set; } = null!;
    public ReferenceField Target { get; internal set; } = null!;

    public Model Model { get; internal set; } = null!;

    public EntityDefinition SourceEntity => Source.OwningEntity;
    public EntityDefinition TargetEntity => Target.OwningEntity;

    public override string ToString() =>
        $"{Source.OwningEntity.FullKey}.{Source.Key} {(OneWay ? "->" : "<->")} {Target.OwningEntity.FullKey}.{Target.Key}";
}
