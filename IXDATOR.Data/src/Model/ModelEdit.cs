/*
 * A MemoryPack-packable change to one model, addressed by key and target id.
 */
using System.Collections.Immutable;
using MemoryPack;

namespace IXDATOR.Data.Model;

[MemoryPackable]
internal partial struct ModelEdit
{
    public string ModelKey;
    public ModelEditKind Kind;
    public Guid TargetId;
    public string Payload;
}
