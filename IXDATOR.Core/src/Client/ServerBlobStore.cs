/*
 * The blobs of an open project, kept by its server: reads and writes go through the server
 * procedures GetBlob and PutBlob.
 */
using IXDATOR.Data;

namespace IXDATOR.Core.Client;

internal sealed class ServerBlobStore(IServerProcedures server) : IBlobStore
{
	public async Task<byte[]> GetAsync(BlobKey key, CancellationToken cancellationToken = default)
	{
		var blob = await server.GetBlob(key.Bucket, key.Key);
		return blob.Found ? blob.Data ?? [] : throw new KeyNotFoundException($"No blob {key.Bucket}/{key.Key}.");
	}

	public Task PutAsync(BlobKey key, byte[] data, string? contentType = null, CancellationToken cancellationToken = default) =>
		server.PutBlob(key.Bucket, key.Key, data, contentType);
}
