/*
 * Image reference made of a Guid plus width and height; an empty Guid means no image.
 */
namespace IXDATOR.BaseModel.Values;

public struct ImageHandle
{
  public Guid Guid;
  public int Width;
  public int Height;
  public bool IsMissing() => Guid == Guid.Empty;
}
