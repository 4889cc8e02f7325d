namespace IXDATOR.Data;

/// <summary>
/// Generic object storage: a bucket-scoped key/value store for binary blobs. Bucket and key are
/// plain strings.
/// </summary>
internal interface IObjectStorage
{
    Task PutAsync(
        string bucket,
        string key,
        Stream data,
        string? contentType = null,
        CancellationToken cancellationToken = default);

    /// <summary>Returns null when the key doesn't exist.</summary>
    Task<ObjectResult?> GetAsync(string bucket, string key, CancellationToken cancellationToken = default);

    Task<bool> ExistsAsync(string bucket, string key, CancellationToken cancellationToken = default);

    Task DeleteAsync(string bucket, string key, CancellationToken cancellationToken = default);

    IAsyncEnumerable<ObjectInfo> ListAsync(string bucket, string? prefix = null, CancellationToken cancellationToken = default);
}
