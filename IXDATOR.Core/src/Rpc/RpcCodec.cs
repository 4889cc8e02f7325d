/*
 * Turns RPC messages into frames and back. A frame is one ContentEncoding byte followed by the
 * MemoryPack bytes of an IRpcMessage, gzip-compressed when that byte says so. Arguments and results
 * are encoded on their own with SerializerOptions. Which encoding a reply takes comes from the
 * IxdatorRpc attribute of its procedure on the RpcApi interfaces.
 */
using System.Collections.Frozen;
using System.IO.Compression;
using System.Reflection;
using MemoryPack;

namespace IXDATOR.Core.Rpc;

internal static class RpcCodec
{
    public static readonly MemoryPackSerializerOptions SerializerOptions = MemoryPackSerializerOptions.Utf8;

    /// <summary>
    /// Built once by reflection over this assembly: each method with IxdatorRpc on an interface
    /// marked RpcApi is keyed by its bare name, with no interface or parameter types.
    /// </summary>
    private static readonly FrozenDictionary<string, ContentEncoding> ReplyEncodings = typeof(RpcCodec).Assembly.GetTypes()
        .Where(x => x.IsInterface && x.GetCustomAttribute<RpcApiAttribute>() != null)
        .SelectMany(x => x.GetMethods())
        .Select(x => (x.Name, Attribute: x.GetCustomAttribute<IxdatorRpcAttribute>()))
        .Where(x => x.Attribute != null)
        .ToFrozenDictionary(x => x.Name, x => x.Attribute!.ContentEncoding);

    /// <summary>
    /// A name that is not in the table, such as a procedure without the attribute, gets a reply
    /// with no compression.
    /// </summary>
    public static ContentEncoding ReplyEncodingOf(string methodName)
    {
        return ReplyEncodings.GetValueOrDefault(methodName, ContentEncoding.None);
    }

    public static byte[] EncodeResponse<T>(ResponseMetaData metaData, T response)
    {
        // The result is serialized on its own and nested as bytes inside the response message, so
        // the receiver can read the envelope before it knows the result's type.
        return EncodeMessage(new RpcResponseMessage
        {
            ResponseObjEncoded = MemoryPackSerializer.Serialize(response, SerializerOptions),
            MetaData = metaData,
        });
    }

    public static byte[] EncodeMessage(IRpcMessage message)
    {
        return MemoryPackSerializer.Serialize(message, SerializerOptions);
    }

    public static byte[] EncodeFrame(byte[] message, ContentEncoding encoding)
    {
        using var frame = new MemoryStream();
        // Byte 0 is the tag DecodeFrame switches on; a 10-byte message with None makes an 11-byte
        // frame.
        frame.WriteByte((byte)encoding);
        if (encoding == ContentEncoding.Gzip)
        {
            // The gzip stream is disposed before ToArray so its last block is written, and
            // leaveOpen keeps the frame stream readable after that.
            using var gzip = new GZipStream(frame, CompressionLevel.Fastest, leaveOpen: true);
            gzip.Write(message);
        }
        else
        {
            frame.Write(message);
        }

        return frame.ToArray();
    }

    public static IRpcMessage DecodeFrame(ReadOnlyMemory<byte> frame)
    {
        // An empty frame would throw here; RpcEndpoint stops its loop on an empty frame before
        // calling this.
        var encoding = (ContentEncoding)frame.Span[0];
        var payload = frame[1..];
        switch (encoding)
        {
            case ContentEncoding.None:
                return MemoryPackSerializer.Deserialize<IRpcMessage>(payload.Span, SerializerOptions)!;
            case ContentEncoding.Gzip:
                using (var gzip = new GZipStream(new MemoryStream(payload.ToArray()), CompressionMode.Decompress))
                using (var message = new MemoryStream())
                {
                    gzip.CopyTo(message);
                    // GetBuffer can be longer than the data written, so only the first Length
                    // bytes are deserialized.
                    return MemoryPackSerializer.Deserialize<IRpcMessage>(message.GetBuffer().AsSpan(0, (int)message.Length), SerializerOptions)!;
                }
            default:
                // This exception is not caught in RpcEndpoint.Receive, so an unknown tag ends
                // RunAsync after its finally block fails the pending requests.
                throw new InvalidDataException($"Unknown content encoding {encoding}");
        }
    }
}
