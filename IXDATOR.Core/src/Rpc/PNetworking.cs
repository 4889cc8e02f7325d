/*
 * Reads one whole binary WebSocket message, however many receives it takes. A close message, or a
 * socket that fails, ends the stream.
 */
using System.Buffers;
using System.Net.WebSockets;

namespace IXDATOR.Core.Rpc;

internal static class PNetworking
{
    public static async ValueTask<(ReadOnlyMemory<byte> Frame, bool EndOfStream)> GetNextMessage(WebSocket socket,
        CancellationToken cancellationToken)
    {
        var message = new ArrayBufferWriter<byte>();
        try
        {
            while (true)
            {
                var result = await socket.ReceiveAsync(message.GetMemory(4096), cancellationToken).ConfigureAwait(false);
                if (result.MessageType == WebSocketMessageType.Close)
                    return (ReadOnlyMemory<byte>.Empty, true);

                message.Advance(result.Count);
                if (result.EndOfMessage)
                    return (message.WrittenMemory, false);
            }
        }
        catch (WebSocketException)
        {
            return (ReadOnlyMemory<byte>.Empty, true);
        }
    }
}
