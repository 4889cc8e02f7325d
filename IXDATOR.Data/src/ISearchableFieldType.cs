namespace IXDATOR.Data;

public interface ISearchableFieldType
{
    /// <summary>
    /// Creates a new default filter for searching.
    /// </summary>
    object CreateDefaultFilter();

    byte[] SerializeFilter(object filter);

    object DeserializeFilter(ReadOnlySpan<byte> data);

    /// <summary>
    /// Returns true if the passed serialized value matches the specified <paramref name="filter"/>.
    /// </summary>
    bool Match(object filter, ReadOnlySpan<byte> value);
}
