/*
 * Contracts of the RPC layer, with connection and directory status values. A framed transport
 * sends and receives one whole binary message per call and can report or re-establish its
 * connection. A dispatcher maps a request message to a task that yields the result, and an
 * observer receives trace events.
 */
using IXDATOR.Core;

namespace IXDATOR.Core.Rpc;

internal enum ConnectionStatus {
    TryingToConnect,
    Idle,
    Connected,
}

internal enum DirectoryStatus {
    Ok,
    Unauthorized,
    Forbidden,
    NotFound,
    Conflict,
    Invalid,
    Unavailable,
}

// Framed transport: exactly one binary message per call.
internal interface IRpcFrameTransport : IAsyncDisposable {
    bool CanReconnect { get; }

    ConnectionStatus GetConnectionStatus();

    Task Connect();

    ValueTask<bool> SendFrameAsync(
        ReadOnlyMemory<byte> frame,
        CancellationToken cancellationToken = default
    );

    ValueTask<(ReadOnlyMemory<byte> Frame, bool EndOfStream)> ReceiveFrameAsync(
        CancellationToken cancellationToken = default
    );
}

internal interface IRpcDispatcher {
    bool TryDispatch(RpcRequestMessage msg, out Task<RpcDispatchResult> task);
}

internal interface IRpcObserver {
    void OnEvent(in RpcTraceEvent e);
}
