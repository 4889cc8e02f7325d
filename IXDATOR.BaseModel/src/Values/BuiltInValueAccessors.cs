/*
 * Extension methods that read and write typed field values as raw bytes through DbSession. Each
 * getter reads the field's bytes into an arena scope that is released on return, then reinterprets
 * those bytes with MemoryMarshal. An empty field gives 0, false, default or a handle with an empty
 * Guid. Setters store the value's in-memory bytes as they are, or UTF-16 for text, so reader and
 * writer must agree on the layout. Strings and tags are copied into managed objects before the
 * arena is freed.
 */
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using IXDATOR.Data;
using IXDATOR.Data.Model;
using IXDATOR.Data.DatabaseLayer;

namespace IXDATOR.BaseModel.Values;
public static class BuiltInValueAccessors
{
  public static long GetIntegerFldValue(this DbSession session, Guid objId, Guid fldId)
  {
    using ArenaScope arenaScope = session.Arena.Scope();
    ReadOnlySpan<byte> content = session.GetFldValue(objId, fldId, arenaScope.Arena);
    // A field that was never set has no bytes; returning early keeps MemoryMarshal.Read from
    // throwing on a span shorter than eight bytes.
    if (content.Length == 0)
      return 0;
    // Reads the first eight bytes in the platform's byte order.
    return MemoryMarshal.Read<long>(content);
  }
  public static void SetIntegerFldValue(this DbSession session, Guid objId, Guid fldId, long value)
  {
    session.SetFldValue(objId, fldId, value.AsSpan());
  }
  public static decimal GetDecimalFldValue(this DbSession session, Guid objId, Guid fldId)
  {
    using ArenaScope arenaScope = session.Arena.Scope();
    ReadOnlySpan<byte> content = session.GetFldValue(objId, fldId, arenaScope.Arena);
    if (content.Length == 0)
      return 0;
    // decimal is read as its 16-byte in-memory layout.
    return MemoryMarshal.Read<decimal>(content);
  }
  public static void SetDecimalFldValue(this DbSession session, Guid objId, Guid fldId, decimal value)
  {
    session.SetFldValue(objId, fldId, value.AsSpan());
  }
  public static Guid GetEnumFldValue(this DbSession session, Guid objId, Guid fldId)
  {
    using ArenaScope arenaScope = session.Arena.Scope();
    ReadOnlySpan<byte> content = session.GetFldValue(objId, fldId, arenaScope.Arena);
    if (content.Length == 0)
      return default;
    // Enum values are kept as a Guid; an empty field gives Guid.Empty.
    return MemoryMarshal.Read<Guid>(content);
  }
  public static void SetEnumFldValue(this DbSession session, Guid objId, Guid fldId, Guid enumValue)
  {
    session.SetFldValue(objId, fldId, enumValue.AsSpan());
  }
  public static bool GetBooleanFldValue(this DbSession session, Guid objId, Guid fldId)
  {
    using ArenaScope arenaScope = session.Arena.Scope();
    ReadOnlySpan<byte> content = session.GetFldValue(objId, fldId, arenaScope.Arena);
    if (content.Length == 0)
      return false;
    return MemoryMarshal.Read<bool>(content);
  }
  public static void SetBooleanValue(this DbSession session, Guid objId, Guid fldId, bool value)
  {
    session.SetFldValue(objId, fldId, value.AsSpan());
  }
  public static string GetStringFldValue(this DbSession session, Guid objId, Guid fldId)
  {
    using ArenaScope arenaScope = session.Arena.Scope();
    // There is no length check because an empty span decodes to an empty string, so an unset field
    // reads as an empty string; the mandatory check depends on this.
    return Encoding.Unicode.GetString(session.GetFldValue(objId, fldId, arenaScope.Arena));
  }
  public static void SetStringFldValue(this DbSession session, Guid objId, Guid fldId, string value)
  {
    // Stored as UTF-16 little-endian with no length prefix; the field's byte length alone marks
    // where the text ends.
    session.SetFldValue(objId, fldId, Encoding.Unicode.GetBytes(value));
  }
  public static DateTime GetDateTimeFldValue(this DbSession session, Guid objId, Guid fldId)
  {
    using ArenaScope arenaScope = session.Arena.Scope();
    ReadOnlySpan<byte> content = session.GetFldValue(objId, fldId, arenaScope.Arena);
    if (content.Length == 0)
      return default;
    return MemoryMarshal.Read<DateTime>(content);
  }
  public static void SetDateTimeFldValue(this DbSession session, Guid objId, Guid fldId, DateTime value)
  {
    session.SetFldValue(objId, fldId, value.AsSpan());
  }
  public static string[] GetTagsFldValue(this DbSession session, Guid objId, Guid fldId)
  {
    using ArenaScope arenaScope = session.Arena.Scope();
    // TagsEncoding.Read returns an empty array for fewer than four bytes, which includes an unset
    // field.
    return TagsEncoding.Read(session.GetFldValue(objId, fldId, arenaScope.Arena));
  }
  public static void SetTagsFldValue(this DbSession session, Guid objId, Guid fldId, IReadOnlyList<string> tags)
  {
    // The stored form is a count followed by length-prefixed UTF-16 tags, as laid out in
    // TagsEncoding.
    session.SetFldValue(objId, fldId, TagsEncoding.Write(tags));
  }
  public static Money GetMoneyFldValue(this DbSession session, Guid objId, Guid fldId)
  {
    using ArenaScope arenaScope = session.Arena.Scope();
    ReadOnlySpan<byte> content = session.GetFldValue(objId, fldId, arenaScope.Arena);
    if (content.Length == 0)
      return default;
    // Money is read as its raw struct bytes, so its field layout must stay fixed for stored values
    // to remain readable.
    return MemoryMarshal.Read<Money>(content);
  }
  public static void SetMoneyFldValue(this DbSession session, Guid objId, Guid fldId, Money value)
  {
    session.SetFldValue(objId, fldId, value.AsSpan());
  }
  public static ImageHandle GetImageHandleValue(this DbSession session, Guid objId, Guid fldId)
  {
    using ArenaScope arenaScope = session.Arena.Scope();
    ReadOnlySpan<byte> content = session.GetFldValue(objId, fldId, arenaScope.Arena);
    // An empty field gives a handle whose IsMissing() is true.
    if (content.Length == 0)
      return default(ImageHandle) with { Guid = Guid.Empty };
    return MemoryMarshal.Read<ImageHandle>(content);
  }
  public static void SetImageHandleValue(this DbSession session, Guid objId, Guid fldId, ImageHandle imageHandle)
  {
    // Width and Height are stored together with the Guid as one struct image.
    session.SetFldValue(objId, fldId, imageHandle.AsSpan());
  }
  public static BlobHandle GetBlobHandleValue(this DbSession session, Guid objId, Guid fldId)
  {
    using ArenaScope arenaScope = session.Arena.Scope();
    ReadOnlySpan<byte> content = session.GetFldValue(objId, fldId, arenaScope.Arena);
    if (content.Length == 0)
      return default(BlobHandle) with { Guid = Guid.Empty };
    // An empty field gives a handle whose IsMissing() is true, and BlobStore.GetAsync then returns
    // null for it.
    return MemoryMarshal.Read<BlobHandle>(content);
  }
  public static void SetBlobHandleValue(this DbSession session, Guid objId, Guid fldId, BlobHandle blobHandle)
  {
    session.SetFldValue(objId, fldId, blobHandle.AsSpan());
  }
}
