namespace IXDATOR.Data;

/// <summary>
/// Field types that can either be indexed or searched in an index.
/// </summary>
public interface IIndexedFieldType : ISearchableFieldType
{
    /// <summary>
    /// Given a serialized field value, provides back the indexing
    /// keys to store the object by into the specified <paramref name="keys"/>.
    /// </summary>
    void GetIndexKeys(ReadOnlySpan<byte> value, FieldIndexKeys keys);

    bool CanSearchIndex(object filter);
    /// <summary>
    /// Traverses the index according to the filter and passes each found object id to <paramref name="addResult"/>
    /// </summary>
    bool SearchIndex(object filter, FieldIndexReader index, Func<Guid, bool> addResult);
}
