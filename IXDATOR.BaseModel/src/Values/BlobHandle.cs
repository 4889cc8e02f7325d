/*
 * Reference to stored file contents by Guid; an empty Guid means none.
 */
namespace IXDATOR.BaseModel.Values;

public struct BlobHandle
{
  public Guid Guid;
  public bool IsMissing() => Guid == Guid.Empty;
}
