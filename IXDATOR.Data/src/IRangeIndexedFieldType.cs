/*
 * Default index behaviour for fixed-size scalar field types: each stored value becomes one
 * fixed-length key, written by the implementer so that byte order follows value order. Range
 * filters are then answered with Exact or Range scans over the field index.
 */
using System;
using System.Runtime.InteropServices;
using IXDATOR.Data.PluginInterfaces;

namespace IXDATOR.Data;

/// <summary>
/// A scalar field, like a DateTime or an Int. Equal, Between, AtLeast and AtMost can all be served from the index.
/// </summary>
/// <typeparam name="T"></typeparam>
public interface IRangeIndexedFieldType<T> : IRangeSearchableFieldType<T>, ISearchableFieldType, IIndexedFieldType where T : unmanaged, IComparable<T>
{
    // The fixed byte length of one index key.
    int IndexKeyLength { get; }

    // Write the index key (write in whatever, and just end the destination pointer)
    void WriteIndexKey(T value, Span<byte> destination);

    /// <summary>
    /// An empty stored value indexes as default(T), matching how range matching treats empty
    /// values, so both the index and a scan give the same answer; a non-empty value must hold at
    /// least sizeof(T) bytes to be read.
    /// </summary>
    void IIndexedFieldType.GetIndexKeys(ReadOnlySpan<byte> value, FieldIndexKeys keys)
    {
        Span<byte> key = stackalloc byte[IndexKeyLength];
        WriteIndexKey(value.Length == 0 ? default : MemoryMarshal.Read<T>(value), key);
        keys.Add(key);
    }

    /// <summary>
    /// Every filter is accepted here, and SearchIndex then casts it to RangeSearchFilter&lt;T&gt;,
    /// throwing on any other filter type.
    /// </summary>
    bool IIndexedFieldType.CanSearchIndex(object filter) => true;

    bool IIndexedFieldType.SearchIndex(object filter, FieldIndexReader index, Func<Guid, bool> addResult)
    {
        var search = (RangeSearchFilter<T>)filter;
        Span<byte> from = stackalloc byte[IndexKeyLength];
        Span<byte> to = stackalloc byte[IndexKeyLength];
        switch (search.Operator)
        {
            case RangeOperator.Equal:
                WriteIndexKey(search.From, from);
                return index.Exact(from, addResult);
            case RangeOperator.Between:
                WriteIndexKey(search.From, from);
                WriteIndexKey(search.To, to);
                return index.Range(from, to, addResult);
            case RangeOperator.AtLeast:
                WriteIndexKey(search.From, from);
                // Range's upper bound is inclusive, so a key of all 0xFF bytes admits every key of
                // this length.
                to.Fill(0xFF); // above every key
                return index.Range(from, to, addResult);
            case RangeOperator.AtMost:
                // AtMost reads its bound from From, not To, the same as RangeSearchFilter.Matches,
                // so From is written into the upper key.
                from.Clear(); // nothing is below the all-zero key
                WriteIndexKey(search.From, to);
                return index.Range(from, to, addResult);
            default:
                throw new ArgumentOutOfRangeException();
        }
    }
}
