/*
 * Defines the messages of the RPC channel and the per-connection pipeline settings. The MemoryPack
 * union on IRpcMessage writes tags 0 to 2 so a decoder can rebuild the right message type. A
 * dispatcher produces a deferred result whose EncodeResponse builds the reply bytes once response
 * metadata is supplied.
 */
using IXDATOR.Data;
using MemoryPack;

namespace IXDATOR.Core.Rpc;

internal sealed class RpcDispatchResult
{
    /// <summary>
    /// Takes the response metadata as input so the encoded reply carries it next to the result
    /// object.
    /// </summary>
    public required Func<ResponseMetaData, byte[]> EncodeResponse;
}

internal sealed class NullRpcDispatcher : IRpcDispatcher
{
    public static readonly NullRpcDispatcher Instance = new();

    private NullRpcDispatcher()
    {
    }

    /// <summary>
    /// Returns false, meaning the request was not handled, yet still sets task to a completed
    /// result that encodes an EmptyResponse. A caller that uses the task anyway still gets a valid
    /// empty reply.
    /// </summary>
    public bool TryDispatch(RpcRequestMessage msg, out Task<RpcDispatchResult> task)
    {
        task = Task.FromResult<RpcDispatchResult>(new RpcDispatchResult
        {
            EncodeResponse = metadata => RpcCodec.EncodeResponse(metadata, new EmptyResponse())
        });
        return false;
    }
}

[MemoryPackable]
[MemoryPackUnion(0, typeof(RpcRequestMessage))]
[MemoryPackUnion(1, typeof(RpcResponseMessage))]
[MemoryPackUnion(2, typeof(RpcInitMessage))]
internal partial interface IRpcMessage
{
}

[MemoryPackable]
internal partial class RpcRequestMessage : IRpcMessage
{
    public RequestMetaData MetaData;
    /// <summary>
    /// Each argument is encoded on its own, giving one byte array per parameter.
    /// </summary>
    public byte[][] ParameterObjsEncoded;
}

[MemoryPackable]
internal partial struct RequestMetaData
{
    public MessageType MessageType;
    public Guid RequestId;
    public string MethodName;
}

[MemoryPackable]
internal partial class RpcResponseMessage : IRpcMessage
{
    public byte[] ResponseObjEncoded;
    public ResponseMetaData MetaData;
}

[MemoryPackable]
internal partial struct ResponseMetaData
{
    public Guid RequestId;
    public NetworkObjContainer Objs;
    public string? Error;
}

[MemoryPackable]
internal partial class RpcInitMessage : IRpcMessage
{
    public int ProtocolVersion;
}

internal class PipelineInfo
{
    /// <summary>
    /// Shared default whose hooks do nothing and whose dispatcher handles no request.
    /// </summary>
    public static PipelineInfo NullInfo = new()
    {
        Dispatcher = NullRpcDispatcher.Instance,
        BeforeRequest = () => { },
        AfterRequest = (ref _) => { },
        OnResponse = _ => { }
    };

    public required Action BeforeRequest;
    public required IRpcDispatcher Dispatcher;
    public required AfterDelegate AfterRequest;
    public required Action<RpcResponseMessage> OnResponse;

    /// <summary>
    /// Uses the same do-nothing hooks as NullInfo with the given dispatcher, and builds a new
    /// instance on every call.
    /// </summary>
    public static PipelineInfo EmptyInfo(IRpcDispatcher dispatcher)
    {
        return new PipelineInfo()
        {
            Dispatcher = dispatcher,
            BeforeRequest = () => { },
            AfterRequest = (ref _) => { },
            OnResponse = _ => { }
        };
    }
}
