/*
 * Holds one filter constant as a tagged union: Kind says which single value field counts, and
 * equality, hashing and the == and != operators read only that field, so leftover data in other
 * fields never changes comparisons.
 */
using System;
using MemoryPack;

namespace IXDATOR.Data.Querying;

[MemoryPackable]
internal partial struct QueryValue : IEquatable<QueryValue>
{
    /// <summary>
    /// Selects the active field; Enum shares StringValue with String, and ObjectId shares GuidValue
    /// with Guid.
    /// </summary>
    public QueryValueKind Kind;
    public string? StringValue;
    public long IntegerValue;
    public decimal DecimalValue;
    public DateTime DateTimeValue;
    public bool BooleanValue;
    public Guid GuidValue;

    public bool Equals(QueryValue other)
    {
        // Differing kinds are never equal, so a String "5" and an Integer 5 compare unequal.
        if (Kind != other.Kind) return false;

        // Text compares ordinally, so case and culture matter; DateTime equality compares ticks
        // only, ignoring DateTimeKind.
        return Kind switch
        {
            QueryValueKind.Null => true,
            QueryValueKind.String or QueryValueKind.Enum => string.Equals(StringValue, other.StringValue, StringComparison.Ordinal),
            QueryValueKind.Integer => IntegerValue == other.IntegerValue,
            QueryValueKind.Decimal => DecimalValue == other.DecimalValue,
            QueryValueKind.DateTime => DateTimeValue == other.DateTimeValue,
            QueryValueKind.Boolean => BooleanValue == other.BooleanValue,
            QueryValueKind.Guid or QueryValueKind.ObjectId => GuidValue == other.GuidValue,
            _ => false
        };
    }

    public override bool Equals(object? obj) => obj is QueryValue other && Equals(other);

    public override int GetHashCode()
    {
        // Hashes the same kind-selected field that Equals compares, so equal values get equal hash
        // codes.
        return Kind switch
        {
            QueryValueKind.Null => HashCode.Combine(Kind),
            QueryValueKind.String or QueryValueKind.Enum => HashCode.Combine(Kind, StringValue),
            QueryValueKind.Integer => HashCode.Combine(Kind, IntegerValue),
            QueryValueKind.Decimal => HashCode.Combine(Kind, DecimalValue),
            QueryValueKind.DateTime => HashCode.Combine(Kind, DateTimeValue),
            QueryValueKind.Boolean => HashCode.Combine(Kind, BooleanValue),
            QueryValueKind.Guid or QueryValueKind.ObjectId => HashCode.Combine(Kind, GuidValue),
            _ => HashCode.Combine(Kind)
        };
    }

    public static bool operator ==(QueryValue left, QueryValue right) => left.Equals(right);
    public static bool operator !=(QueryValue left, QueryValue right) => !left.Equals(right);
}
