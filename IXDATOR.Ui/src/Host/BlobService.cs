using IXDATOR.BaseModel;
using IXDATOR.BaseModel.Values;
using IXDATOR.Data;

namespace IXDATOR.Ui.Host;

public class BlobService
{
    private readonly BlobStore store;

    internal BlobService(IBlobStore blobs)
    {
        this.store = new BlobStore(blobs);
    }

    private readonly Dictionary<Guid, (BlobState state, byte[] bytes)> blobCache = new();

    /// <summary>
    /// Returns <see cref="BlobState.Loading"/> and starts a read if the blob's bytes
    /// aren't in the cache yet; <see cref="BlobState.Loaded"/> once they are;
    /// <see cref="BlobState.Missing"/> if there's no blob for the handle (or the handle
    /// has no blob yet). Bytes are read on-demand and never deleted - a different blob
    /// gets a different handle.
    /// </summary>
    public (BlobState state, byte[] bytes) GetBlob(BlobHandle handle)
    {
        if (handle.IsMissing()) return (BlobState.Missing, Array.Empty<byte>());
        if (blobCache.TryGetValue(handle.Guid, out var cached)) return cached;

        // loading state caching to avoid duplicate requests
        var loading = (BlobState.Loading, Array.Empty<byte>());
        blobCache.Add(handle.Guid, loading);

        ClientData.RunAsync(async () =>
        {
            byte[]? bytes;
            try { bytes = await store.GetAsync(handle); }
            catch (KeyNotFoundException) { bytes = null; }
            blobCache[handle.Guid] = bytes is null
                ? (BlobState.Missing, Array.Empty<byte>())
                : (BlobState.Loaded, bytes);
        });

        return loading;
    }

    public async Task<BlobHandle> UploadBlob(byte[] data) => await store.PutAsync(data);
}
