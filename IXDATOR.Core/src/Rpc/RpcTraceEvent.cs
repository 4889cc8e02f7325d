/*
 * Immutable record of one RPC trace step: kind, timestamp, request id, method, frame size, raw
 * argument and result bytes, and any error.
 */
namespace IXDATOR.Core.Rpc;

internal readonly struct RpcTraceEvent
{
    public required RpcTraceKind Kind { get; init; }
    public long Timestamp { get; init; }
    public Guid RequestId { get; init; }
    public string? MethodName { get; init; }
    public int FrameBytes { get; init; }
    public byte[]?[]? Args { get; init; }
    public byte[]? Result { get; init; }
    public Exception? Error { get; init; }
}
