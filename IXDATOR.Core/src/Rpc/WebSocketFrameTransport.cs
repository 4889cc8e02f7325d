/*
 * Adapts an already-connected WebSocket to the RPC frame transport. Each frame goes out as one
 * complete binary message. Failures come back as false or the end of the stream rather than as
 * exceptions. The transport cannot reconnect and Connect does nothing, so the socket's own state
 * decides everything.
 */
using System.Net.WebSockets;

namespace IXDATOR.Core.Rpc;

internal sealed class WebSocketFrameTransport(WebSocket socket) : IRpcFrameTransport
{
    public bool CanReconnect => false;
    public ConnectionStatus GetConnectionStatus()
    {
        // Any state other than Open, including Closed or Aborted, reports TryingToConnect.
        return socket.State switch
        {
            WebSocketState.Open => ConnectionStatus.Connected,
            _ => ConnectionStatus.TryingToConnect
        };
    }

    public Task Connect()
    {
        return Task.CompletedTask;
    }

    public async ValueTask<bool> SendFrameAsync(ReadOnlyMemory<byte> frame, CancellationToken cancellationToken = default)
    {
        if (socket.State != WebSocketState.Open)
            return false;

        try
        {
            // endOfMessage is true, so every frame is sent as a single whole WebSocket message.
            await socket.SendAsync(frame, WebSocketMessageType.Binary, true, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (WebSocketException) { return false; }
        catch (ObjectDisposedException) { return false; }
    }

    public async ValueTask<(ReadOnlyMemory<byte> Frame, bool EndOfStream)> ReceiveFrameAsync(
        CancellationToken cancellationToken = default)
    {
        if (socket.State != WebSocketState.Open)
            return (ReadOnlyMemory<byte>.Empty, true);

        return await PNetworking.GetNextMessage(socket, cancellationToken).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync()
    {
        // Abort comes first so that pending sends or receives end at once, without a close
        // handshake, before the socket is disposed.
        socket.Abort();
        socket.Dispose();
        return ValueTask.CompletedTask;
    }
}
