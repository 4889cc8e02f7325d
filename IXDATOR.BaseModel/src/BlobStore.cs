/*
 * Stores file contents in an IBlobStore and addresses them by BlobHandle: each put gets a fresh
 * random Guid, and the store key is the "blobs" prefix plus that Guid's text.
 */
using IXDATOR.BaseModel.Values;
using IXDATOR.Data;

namespace IXDATOR.BaseModel;

internal sealed class BlobStore(IBlobStore blobs)
{
  public async Task<BlobHandle> PutAsync(
    byte[] content,
    string? contentType = null,
    CancellationToken cancellationToken = default)
  {
    BlobHandle handle = new() { Guid = Guid.NewGuid() };
    await blobs.PutAsync(KeyOf(handle), content, contentType, cancellationToken);
    return handle;
  }

  public Task<byte[]?> GetAsync(BlobHandle handle, CancellationToken cancellationToken = default)
  {
    // A missing handle (empty Guid) gives null without asking the store.
    if (handle.IsMissing())
      return Task.FromResult<byte[]?>(null);
    return blobs.GetAsync(KeyOf(handle), cancellationToken);
  }

  private static BlobKey KeyOf(BlobHandle handle)
  {
    return new BlobKey("blobs", handle.Guid.ToString());
  }
}
