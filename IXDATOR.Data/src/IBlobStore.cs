using System.Buffers;

namespace IXDATOR.Data;

internal interface IBlobStore
{
    /// <summary>Returns the blob as a byte array; throws <see cref="KeyNotFoundException"/> when missing.</summary>
    Task<byte[]> GetAsync(BlobKey key, CancellationToken cancellationToken = default);

    Task PutAsync(BlobKey key, byte[] data, string? contentType = null, CancellationToken cancellationToken = default);
}
