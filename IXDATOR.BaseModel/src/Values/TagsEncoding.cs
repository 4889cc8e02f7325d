/*
 * Converts a tag list to and from one byte array. The array holds a four-byte count, then for each
 * tag a four-byte byte length followed by its UTF-16 text. All integers use the platform's byte
 * order.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Text;

namespace IXDATOR.BaseModel.Values;

internal static class TagsEncoding
{
  public static string[] Read(ReadOnlySpan<byte> value)
  {
    // Fewer than four bytes, including an unset field, means no tags.
    if (value.Length < 4)
      return [];
    int count = MemoryMarshal.Read<int>(value);
    string[] tags = new string[count];
    int offset = 4;
    for (int i = 0; i < count; i++)
    {
      int byteCount = MemoryMarshal.Read<int>(value[offset..]);
      offset += 4;
      tags[i] = Encoding.Unicode.GetString(value.Slice(offset, byteCount));
      offset += byteCount;
    }
    return tags;
  }

  public static byte[] Write(IReadOnlyList<string> tags)
  {
    // Sizes are summed first so the buffer is allocated once; ["ab"] needs 4 + 4 + 4 = 12 bytes.
    int capacity = 4;
    foreach (string tag in tags)
      capacity += 4 + Encoding.Unicode.GetByteCount(tag);
    byte[] buffer = new byte[capacity];
    int count = tags.Count;
    MemoryMarshal.Write(buffer, ref count);
    int offset = 4;
    foreach (string tag in tags)
    {
      int byteCount = Encoding.Unicode.GetByteCount(tag);
      MemoryMarshal.Write(buffer.AsSpan(offset), ref byteCount);
      offset += 4;
      Encoding.Unicode.GetBytes(tag.AsSpan(), buffer.AsSpan(offset));
      offset += byteCount;
    }
    return buffer;
  }
}
