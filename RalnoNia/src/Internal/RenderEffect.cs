/*
 * Defines two value keys whose equality is decided field by field: a group identifier built from a
 * data scope tag and an index, and a render effect built from a tag, a reach and an argument
 * range.
 */
namespace RalnoNia.Internal;

public struct InteractableGroupId
{
    public TagId DataScopeId;
    public int GroupIndex;
    
    /// <summary>
    /// Both fields must match, so groups with the same index under different data scopes differ.
    /// </summary>
    public static bool operator ==(InteractableGroupId a, InteractableGroupId b)
    {
        return a.DataScopeId == b.DataScopeId && a.GroupIndex == b.GroupIndex;
    }

    public static bool operator !=(InteractableGroupId a, InteractableGroupId b)
    {
        return !(a == b);
    }

    public bool Equals(InteractableGroupId other)
    {
        return this == other;
    }

    public override bool Equals(object obj)
    {
        if(obj is InteractableGroupId id)
        {
            return this == id;
        }

        return false;
    }
}

public struct RenderEffect
{
    public TagId Id;
    public float Reach;
    public int ArgsStart;
    public int ArgsCount;

    public static bool operator ==(RenderEffect a, RenderEffect b)
    {
        // Reach is compared with float ==, so a value whose Reach is NaN is not equal even to
        // itself.
        return a.Id == b.Id && a.Reach == b.Reach && a.ArgsStart == b.ArgsStart && a.ArgsCount == b.ArgsCount;
    }

    public static bool operator !=(RenderEffect a, RenderEffect b)
    {
        return !(a == b);
    }

    /// <summary>
    /// Every call throws, so values are compared only through == and !=.
    /// </summary>
    public override bool Equals(object obj)
    {
        throw new System.Exception("Bad idea");
    }

    public override int GetHashCode()
    {
        return System.HashCode.Combine(Id.Id, Reach, ArgsStart, ArgsCount);
    }
}
