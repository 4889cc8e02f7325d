using System.Diagnostics.CodeAnalysis;
using RalnoNia.PlatformLayer;
using RalnoNia.Memory;

namespace RalnoNia;

/// <summary>
///     A managed string backed by a dynamically allocated byte buffer (via ArenaList).
///     The content format corresponds to the given TextEncoding Enum
///     Note: The string instance is invalidated by any write or edit operation (e.g. Set()).
/// </summary>
public ref partial struct StorageString
{
    public StorageList<byte> ByteList;
    public TextEncoding Encoding;

    /// <summary>
    ///     Number of bytes stored, NOT Number of characters or codepoints.
    /// </summary>
    public int ByteCount => ByteList.Count;

    /// <summary>
    ///     Empty data container?
    /// </summary>
    public bool IsEmpty => ByteList.Count == 0;

    /// <summary>
    ///     Get Read-Only view into the data.
    /// </summary>
    public View<byte> AsBytes()
    {
        return ByteList.AsView();
    }

    /// <summary>
    ///     Get Mutable span view into the data.
    /// </summary>
    [UnscopedRef]
    public Span<byte> AsByteSpan()
    {
        return ByteList.AsSpan();
    }

    /// <summary>
    ///     Reset data collection, retains allocation.
    /// </summary>
    public void Reset()
    {
        ByteList.Reset();
    }

    /// <summary>
    ///     Get read-only view over the data.
    /// </summary>
    public StringView AsStringView()
    {
        return new StringView(AsBytes(), Encoding);
    }

    /// <summary>
    ///     Sets a string to the data container using the internal string encoding.
    /// </summary>
    public void Set(string text)
    {
        if (text == null)
        {
            ByteList.Reset();
            return;
        }


        if (Encoding == TextEncoding.Utf16)
        {
            var byteCount = text.Length * 2;
            ByteList.EnsureCapacity(byteCount);
            ByteList.SetCount(byteCount);
            unsafe
            {
                fixed (char* s = text)
                {
                    var ptr = (byte*)s;
                    RalnoNia.Internal.UnsafeUtils.CopyData(ptr, ByteList.GetContentPtr(), byteCount);
                }
            }
        }
        else
        {
            unsafe
            {
                // Transcode to bytes

                // Set up buffers
                fixed (char* textPtr = text)
                {
                    var textView = new View<byte>((byte*)textPtr, text.Length * 2);
                    var estimatedBytes = EncodingTranscoder.EstimateTranscodedSize(textView.Count, TextEncoding.Utf16,
                        Encoding);


                    ByteList.EnsureCapacity((int)estimatedBytes);


                    // Create buffer destination
                    CodepointIterator inputIter = new(textView, TextEncoding.Utf16);
                    var usedBytes = 0;
                    var dstPtr = ByteList.GetContentPtr();

                    while (inputIter.Next() != 0)
                    {
                        var codePoint = PlatformEncoding.BytesToCodepoint(inputIter.Current_Codepoint,
                            TextEncoding.Utf16);
                        if (codePoint >= 0)
                        {
                            var byteLength =
                                PlatformEncoding.EncodeCodepoint(codePoint,
                                    new View<byte>(dstPtr + usedBytes, estimatedBytes - usedBytes), Encoding);

                            usedBytes += byteLength;
                        }
                    }

                    ByteList.SetCount(usedBytes);
                }
            }
        }
    }

    public override string ToString()
    {
        // Note: Here alloc is done implicitly for the managed string
        return PlatformEncoding.ToManagedString(AsBytes(), Encoding);
    }
}
