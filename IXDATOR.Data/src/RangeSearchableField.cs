/*
 * Scalar range filters and the shared filter handling for scalar field types. RangeSearchFilter
 * holds an operator with one or two bounds and tests a value against them.
 * IRangeSearchableFieldType supplies default interface implementations that create, serialize,
 * deserialize and apply that filter, so implementers inherit them without per-type code.
 */
using System;
using IXDATOR.Data.PluginInterfaces;
using MemoryPack;

namespace IXDATOR.Data;

/// <summary>
/// A search filter over a scalar field
/// </summary>
/// <typeparam name="T"></typeparam>
[MemoryPackable]
public sealed partial class RangeSearchFilter<T> where T : unmanaged, IComparable<T>
{
    /// <summary>
    /// From is the bound for every operator, AtMost included; To is only read by Between.
    /// </summary>
    public RangeOperator Operator;
    public T From;
    public T To;

    /// <summary>
    /// Between is inclusive at both ends, so with From 3 and To 7 both 3 and 7 match, and if From
    /// is above To nothing matches.
    /// </summary>
    public bool Matches(T value) => Operator switch
    {
        RangeOperator.Equal => value.CompareTo(From) == 0,
        RangeOperator.Between => value.CompareTo(From) >= 0 && value.CompareTo(To) <= 0,
        RangeOperator.AtLeast => value.CompareTo(From) >= 0,
        RangeOperator.AtMost => value.CompareTo(From) <= 0,
        _ => throw new ArgumentOutOfRangeException()
    };
}

/// <summary>
/// A scalar field type whose stored bytes are read as T and matched against a RangeSearchFilter, an empty value counts as the default of T
/// </summary>
/// <typeparam name="T"></typeparam>
public interface IRangeSearchableFieldType<T> : ISearchableFieldType where T : unmanaged, IComparable<T>
{
    // We do this so that the implementations dont dirty their interface by making a type parameter method for every implementation
    object ISearchableFieldType.CreateDefaultFilter() => new RangeSearchFilter<T>();

    byte[]? ISearchableFieldType.SerializeFilter(object filter)
    {
        var f = (RangeSearchFilter<T>)filter;
        return MemoryPackSerializer.Serialize(f);
    }
    
    object? ISearchableFieldType.DeserializeFilter(ReadOnlySpan<byte> data)
    {
        return MemoryPackSerializer.Deserialize<RangeSearchFilter<T>>(data);
    }

    bool ISearchableFieldType.Match(object filter, ReadOnlySpan<byte> value)
    {
        var f = (RangeSearchFilter<T>)filter;
        // An empty value is read as default(T), so for int an Equal filter on 0 also matches
        // objects with no stored value; the same rule is used when building index keys.
        var val = value.Length == 0 ? default : System.Runtime.InteropServices.MemoryMarshal.Read<T>(value);
        return f.Matches(val);
    }
}
