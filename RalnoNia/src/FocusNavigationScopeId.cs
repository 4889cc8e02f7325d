/*
 * Identifies a focus-navigation scope entry by a TagId plus an integer. Two values are equal only
 * when both parts match, and the hash mixes ScopeId.Id with Id, so equal values hash alike.
 */
using System;

namespace RalnoNia;

public struct FocusNavigationScopeId : IEquatable<FocusNavigationScopeId>
{
    public TagId ScopeId;
    public int Id;

    public bool Equals(FocusNavigationScopeId other)
    {
        return ScopeId == other.ScopeId && Id == other.Id;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(ScopeId.Id, Id);
    }

    public static bool operator ==(FocusNavigationScopeId left, FocusNavigationScopeId right)
    {
        return left.ScopeId == right.ScopeId && left.Id == right.Id;
    }

    public static bool operator !=(FocusNavigationScopeId left, FocusNavigationScopeId right)
    {
        return left.ScopeId != right.ScopeId || left.Id != right.Id;
    }
}
