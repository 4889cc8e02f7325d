using System.Threading.Channels;
using IXDATOR.Core;
using IXDATOR.Core.Rpc;
using MemoryPack;
using Xunit;

namespace IXDATOR.Tests;

public class RpcTests
{
    /// <summary>One end of an in-memory connection: what one side sends, the other receives.</summary>
    private sealed class MemoryFrameTransport(ChannelWriter<byte[]> outgoing, ChannelReader<byte[]> incoming) : IRpcFrameTransport
    {
        public static (MemoryFrameTransport, MemoryFrameTransport) Pair()
        {
            var a = Channel.CreateUnbounded<byte[]>();
            var b = Channel.CreateUnbounded<byte[]>();
            return (new(a.Writer, b.Reader), new(b.Writer, a.Reader));
        }

        public bool CanReconnect => false;
        public ConnectionStatus GetConnectionStatus() => ConnectionStatus.Connected;
        public Task Connect() => Task.CompletedTask;

        public ValueTask<bool> SendFrameAsync(ReadOnlyMemory<byte> frame, CancellationToken cancellationToken = default)
            => ValueTask.FromResult(outgoing.TryWrite(frame.ToArray()));

        public async ValueTask<(ReadOnlyMemory<byte> Frame, bool EndOfStream)> ReceiveFrameAsync(CancellationToken cancellationToken = default)
        {
            if (!await incoming.WaitToReadAsync(cancellationToken))
                return (ReadOnlyMemory<byte>.Empty, true);
            return (await incoming.ReadAsync(cancellationToken), false);
        }

        public ValueTask DisposeAsync()
        {
            outgoing.TryComplete();
            return ValueTask.CompletedTask;
        }
    }

    /// <summary>Answers "Add" with the sum of its two int arguments; knows nothing else.</summary>
    private sealed class AddDispatcher : IRpcDispatcher
    {
        public bool TryDispatch(RpcRequestMessage msg, out Task<RpcDispatchResult> task)
        {
            task = Task.FromResult(new RpcDispatchResult { EncodeResponse = m => RpcCodec.EncodeResponse(m, new EmptyResponse()) });
            if (msg.MetaData.MethodName != "Add")
                return false;
            var p = msg.ParameterObjsEncoded;
            int sum = MemoryPackSerializer.Deserialize<int>(p[0]) + MemoryPackSerializer.Deserialize<int>(p[1]);
            task = Task.FromResult(new RpcDispatchResult { EncodeResponse = m => RpcCodec.EncodeResponse(m, sum) });
            return true;
        }
    }

    private static (RpcEndpoint client, RpcEndpoint server) Connect(IRpcDispatcher serverDispatcher)
    {
        var (clientEnd, serverEnd) = MemoryFrameTransport.Pair();
        var client = new RpcEndpoint(clientEnd, PipelineInfo.EmptyInfo(NullRpcDispatcher.Instance));
        var server = new RpcEndpoint(serverEnd, PipelineInfo.EmptyInfo(serverDispatcher));
        _ = client.RunAsync();
        _ = server.RunAsync();
        return (client, server);
    }

    [Fact]
    public async Task RequestReachesDispatcherAndTypedAnswerComesBack()
    {
        var (client, _) = Connect(new AddDispatcher());
        int sum = await client.SendRequest<int>("Add", [MemoryPackSerializer.Serialize(2), MemoryPackSerializer.Serialize(40)])
            .WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal(42, sum);
        Assert.True(client.IsConnected);
        Assert.Equal(1, client.ConnectionId);
    }

    [Fact]
    public async Task UnknownProcedureFailsTheRequest()
    {
        var (client, _) = Connect(new AddDispatcher());
        var ex = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            client.SendRequest<int>("Missing", []).WaitAsync(TimeSpan.FromSeconds(10)));
        Assert.Contains("Missing", ex.Message);
    }

    [Fact]
    public async Task ClosedConnectionFailsPendingRequests()
    {
        var (clientEnd, serverEnd) = MemoryFrameTransport.Pair();
        var client = new RpcEndpoint(clientEnd, PipelineInfo.EmptyInfo(NullRpcDispatcher.Instance));
        var run = client.RunAsync();
        var pending = client.SendRequest<int>("Add", []);
        await serverEnd.DisposeAsync();
        await Assert.ThrowsAsync<IOException>(() => pending.WaitAsync(TimeSpan.FromSeconds(10)));
        await run;
        Assert.False(client.IsConnected);
    }

    [Fact]
    public void GzipFrameDecodesToTheSameMessage()
    {
        var message = RpcCodec.EncodeResponse(new ResponseMetaData { RequestId = Guid.NewGuid(), Error = "e" }, new string('x', 4000));
        var frame = RpcCodec.EncodeFrame(message, ContentEncoding.Gzip);
        Assert.True(frame.Length < message.Length);
        var decoded = Assert.IsType<RpcResponseMessage>(RpcCodec.DecodeFrame(frame));
        Assert.Equal("e", decoded.MetaData.Error);
        Assert.Equal(new string('x', 4000), MemoryPackSerializer.Deserialize<string>(decoded.ResponseObjEncoded, RpcCodec.SerializerOptions));
    }
}
