/*
 * Identifies a selector by its ordered list of tag ids: equality compares the sequences element by
 * element, and FreeMemory releases the owned Tags buffer.
 */
using System.Diagnostics.CodeAnalysis;
using RalnoNia.Memory;
namespace RalnoNia;

public struct SelectorSignature : IEquatable<SelectorSignature>
{
    public required View<int> Tags;

    public unsafe void FreeMemory(AllocationContext ctx)
    {
        if (Tags.Ptr != null)
        {
            ctx.Free(Tags.Ptr);
            Tags = default;
        }
    }

    public override int GetHashCode()
    {
        // XORs in each tag and then multiplies, so the same tags in a different order give a
        // different hash.
        uint hash = 2166136261u;
        for (int i = 0; i < Tags.Count; i++)
        {
            hash ^= (uint)Tags[i];
            hash *= 16777619u;
        }
        return unchecked((int)hash);
    }

    public bool Equals(SelectorSignature other)
    {
        if (Tags.Count != other.Tags.Count)
            return false;

        if (Tags.Count == 0)
            return true;
        
        return Tags.SequenceEqual(other.Tags);
    }
}
