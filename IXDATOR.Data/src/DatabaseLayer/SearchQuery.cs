/*
 * A search for the objects of one type, as the client sends it to the server: a criterion tree of
 * full-text words, field filters and their And/Or combinations. A field filter travels as the bytes
 * its field type serialized it to.
 */
using MemoryPack;

namespace IXDATOR.Data.DatabaseLayer;

[MemoryPackable]
internal partial class SearchQuery
{
    public Guid TypId;
    public SearchCriterion? SearchCriterion;
}

[MemoryPackable]
[MemoryPackUnion(0, typeof(FullTextCriterion))]
[MemoryPackUnion(1, typeof(MultiCriterion))]
[MemoryPackUnion(2, typeof(FieldCriterion))]
internal abstract partial class SearchCriterion
{
}

/// <summary>
/// Matches an object when each word of Value is found in one of its field values, ignoring case.
/// </summary>
[MemoryPackable]
internal partial class FullTextCriterion : SearchCriterion
{
    public string Value = "";
}

[MemoryPackable]
internal partial class MultiCriterion : SearchCriterion
{
    public enum MultiType : byte
    {
        And,
        Or,
    }

    public MultiType Type;
    public SearchCriterion[] Criterions = [];
}

/// <summary>
/// Matches an object whose value of the field passes the filter of the field's search.
/// </summary>
[MemoryPackable]
internal partial class FieldCriterion : SearchCriterion
{
    public Guid FieldId;
    public byte[]? FilterData;

    [MemoryPackIgnore]
    public object? Filter;
}
