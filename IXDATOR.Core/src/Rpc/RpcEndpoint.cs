/*
 * One side of an RPC connection over a frame transport. RunAsync connects, greets the other side
 * with the protocol version and then reads frames until the stream ends: requests and notifications
 * go to the pipeline's dispatcher, one at a time, and a request's reply carries the response
 * metadata the pipeline's AfterRequest fills; replies complete the pending SendRequest calls after
 * the pipeline's OnResponse saw them (where the client merges MetaData.Objs into its base session).
 * The loop continues on the context RunAsync was started on. When the connection ends, pending
 * requests fail; a later RunAsync makes a new connection with the next ConnectionId.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using MemoryPack;

namespace IXDATOR.Core.Rpc;

/// <summary>
/// Keeps one transport for its whole life; each RunAsync call is one connection over it, and
/// requests may be sent from other threads while the receive loop runs.
/// </summary>
internal sealed class RpcEndpoint(IRpcFrameTransport transport, PipelineInfo pipeline) : IAsyncDisposable
{
    /// <summary>
    /// Requests waiting for a reply, keyed by RequestId; an entry leaves on its reply, on a failed
    /// send, or when RunAsync ends.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, PendingRequest> _pending = new();
    /// <summary>
    /// Lets only one frame go out at a time, since requests, notifications and dispatcher replies
    /// can all send at once.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private bool _running;

    public IRpcObserver? Observer { get; set; }

    /// <summary>Counts the connections made; 0 until the first.</summary>
    public int ConnectionId { get; private set; }

    /// <summary>
    /// Both must hold: the receive loop is running and the transport reports a live connection.
    /// </summary>
    public bool IsConnected => _running && transport.GetConnectionStatus() == ConnectionStatus.Connected;

    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        // If Connect throws, ConnectionId stays as it was, nothing is traced and the exception
        // leaves RunAsync.
        await transport.Connect();
        ConnectionId++;
        _running = true;
        Trace(new RpcTraceEvent { Kind = RpcTraceKind.Connected, Timestamp = Stopwatch.GetTimestamp() });
        try
        {
            // The greeting goes out unencoded before any read; the other side rejects a version
            // mismatch in its own Receive.
            await SendFrame(RpcCodec.EncodeMessage(new RpcInitMessage { ProtocolVersion = RpcProtocol.Version }), ContentEncoding.None);
            while (!cancellationToken.IsCancellationRequested)
            {
                var (frame, endOfStream) = await transport.ReceiveFrameAsync(cancellationToken);
                // The empty check also keeps DecodeFrame from reading byte 0 of nothing.
                if (endOfStream || frame.IsEmpty)
                    break;
                // Receive returns false only for a greeting with another protocol version.
                if (!await Receive(frame))
                    break;
            }
        }
        catch (OperationCanceledException)
        {
        }
        finally
        {
            _running = false;
            Trace(new RpcTraceEvent { Kind = RpcTraceKind.Disconnected, Timestamp = Stopwatch.GetTimestamp() });
            // Each entry is removed before it fails, so a reply that races in cannot also complete
            // it; whichever TryRemove wins owns the entry.
            foreach (var id in _pending.Keys)
            {
                if (_pending.TryRemove(id, out var pending))
                    pending.Fail(new IOException("The RPC connection was closed."));
            }
        }
    }

    /// <summary>
    /// Each element of args is one already encoded argument; the returned task fails when the send
    /// fails, the reply carries an error, the result won't deserialize, or the connection ends.
    /// </summary>
    public Task<T> SendRequest<T>(string methodName, byte[][] args)
    {
        var requestId = Guid.NewGuid();
        // Continuations run asynchronously so awaiting code does not run inline on the receive
        // loop when OnResponse completes the task.
        var completion = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry is registered before sending, so even a reply that arrives at once finds it.
        _pending[requestId] = new PendingRequest
        {
            Callback = bytes => completion.TrySetResult(MemoryPackSerializer.Deserialize<T>(bytes, RpcCodec.SerializerOptions)!),
            Fail = ex => completion.TrySetException(ex),
        };

        var message = RpcCodec.EncodeMessage(new RpcRequestMessage
        {
            MetaData = new RequestMetaData { MessageType = MessageType.Request, RequestId = requestId, MethodName = methodName },
            ParameterObjsEncoded = args,
        });
        Trace(new RpcTraceEvent
        {
            Kind = RpcTraceKind.RequestQueued, Timestamp = Stopwatch.GetTimestamp(), RequestId = requestId,
            MethodName = methodName, FrameBytes = message.Length, Args = args
        });
        // Not awaited; a failed send reaches the caller through the returned task instead.
        _ = SendOrFail(requestId, message);
        return completion.Task;
    }

    /// <summary>
    /// No pending entry and no reply: the server's errors for a notification reach only its own
    /// trace, and a failed send is ignored.
    /// </summary>
    public void SendNotification(string methodName, byte[][] args)
    {
        var message = RpcCodec.EncodeMessage(new RpcRequestMessage
        {
            MetaData = new RequestMetaData { MessageType = MessageType.Notification, RequestId = Guid.NewGuid(), MethodName = methodName },
            ParameterObjsEncoded = args,
        });
        Trace(new RpcTraceEvent
        {
            Kind = RpcTraceKind.NotificationQueued, Timestamp = Stopwatch.GetTimestamp(), MethodName = methodName,
            FrameBytes = message.Length, Args = args
        });
        _ = SendFrame(message, ContentEncoding.None);
    }

    private async Task SendOrFail(Guid requestId, byte[] message)
    {
        // The entry is removed only if still present, so a send failure after RunAsync already
        // failed it does nothing more.
        if (!await SendFrame(message, ContentEncoding.None) && _pending.TryRemove(requestId, out var pending))
            pending.Fail(new IOException("The RPC request could not be sent."));
    }

    private async Task<bool> SendFrame(byte[] message, ContentEncoding encoding)
    {
        // The frame is built before taking the lock, so compressing one reply does not hold up
        // other senders.
        var frame = RpcCodec.EncodeFrame(message, encoding);
        await _sendLock.WaitAsync();
        try
        {
            return await transport.SendFrameAsync(frame);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>Returns false when the other side speaks another protocol version.</summary>
    private async Task<bool> Receive(ReadOnlyMemory<byte> frame)
    {
        // A greeting with the matching version falls through to the default case and is ignored.
        switch (RpcCodec.DecodeFrame(frame))
        {
            case RpcInitMessage init when init.ProtocolVersion != RpcProtocol.Version:
                Trace(new RpcTraceEvent
                {
                    Kind = RpcTraceKind.DispatchFailed, Timestamp = Stopwatch.GetTimestamp(),
                    Error = new InvalidDataException($"Protocol version {init.ProtocolVersion}, expected {RpcProtocol.Version}")
                });
                return false;
            case RpcRequestMessage request:
                // Awaited inside the read loop, so a slow procedure stops further frames from
                // being read until it finishes.
                await Dispatch(request, frame.Length);
                return true;
            case RpcResponseMessage response:
                OnResponse(response, frame.Length);
                return true;
            default:
                return true;
        }
    }

    private async Task Dispatch(RpcRequestMessage request, int frameBytes)
    {
        var meta = request.MetaData;
        bool isRequest = meta.MessageType == MessageType.Request;
        Trace(new RpcTraceEvent
        {
            Kind = isRequest ? RpcTraceKind.RequestReceived : RpcTraceKind.NotificationReceived,
            Timestamp = Stopwatch.GetTimestamp(), RequestId = meta.RequestId, MethodName = meta.MethodName,
            FrameBytes = frameBytes, Args = request.ParameterObjsEncoded
        });

        // The reply keeps the request's id so the caller's OnResponse finds its pending entry.
        var metaData = new ResponseMetaData { RequestId = meta.RequestId };
        RpcDispatchResult? result = null;
        try
        {
            // A throw from BeforeRequest is caught below like any failed procedure.
            pipeline.BeforeRequest();
            if (pipeline.Dispatcher.TryDispatch(request, out var task))
                result = await task;
            else
                metaData.Error = $"Unknown procedure {meta.MethodName}";
        }
        catch (Exception ex)
        {
            // Only the message text crosses the wire; the exception object goes only to the
            // observer.
            metaData.Error = ex.Message;
            Trace(new RpcTraceEvent
            {
                Kind = RpcTraceKind.DispatchFailed, Timestamp = Stopwatch.GetTimestamp(), RequestId = meta.RequestId,
                MethodName = meta.MethodName, Error = ex
            });
        }

        if (!isRequest)
            return;

        // AfterRequest runs for every request, failed or not, and may change the metadata,
        // including Error, before the reply is chosen.
        pipeline.AfterRequest(ref metaData);
        // On any error the body is an EmptyResponse, and the caller's pending task fails with the
        // Error text.
        var reply = result != null && metaData.Error == null
            ? result.EncodeResponse(metaData)
            : RpcCodec.EncodeResponse(metaData, new EmptyResponse());
        // Picked by method name, so a procedure such as GetModel, marked Gzip, gets a compressed
        // reply.
        var encoding = RpcCodec.ReplyEncodingOf(meta.MethodName);
        // The send result is ignored; a reply that cannot be sent is only missing on the other
        // side.
        await SendFrame(reply, encoding);
        Trace(new RpcTraceEvent
        {
            Kind = RpcTraceKind.ResponseSent, Timestamp = Stopwatch.GetTimestamp(), RequestId = meta.RequestId,
            MethodName = meta.MethodName, FrameBytes = reply.Length
        });
    }

    private void OnResponse(RpcResponseMessage response, int frameBytes)
    {
        var requestId = response.MetaData.RequestId;
        Trace(new RpcTraceEvent
        {
            Kind = RpcTraceKind.ResponseReceived, Timestamp = Stopwatch.GetTimestamp(), RequestId = requestId,
            FrameBytes = frameBytes, Result = response.ResponseObjEncoded,
            Error = response.MetaData.Error is { } error ? new InvalidOperationException(error) : null
        });
        // The pipeline sees every response, even one whose request is no longer pending.
        pipeline.OnResponse(response);

        // A reply for an unknown or already failed request is dropped here.
        if (!_pending.TryRemove(requestId, out var pending))
            return;

        if (response.MetaData.Error is { } message)
        {
            pending.Fail(new InvalidOperationException(message));
            return;
        }

        try
        {
            // A result that won't deserialize fails the request instead of breaking the receive
            // loop.
            pending.Callback(response.ResponseObjEncoded);
        }
        catch (Exception ex)
        {
            pending.Fail(ex);
        }
    }

    private void Trace(in RpcTraceEvent e)
    {
        Observer?.OnEvent(e);
    }

    /// <summary>
    /// Pending requests are failed by RunAsync's finally block when its read ends, not here.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await transport.DisposeAsync();
        _sendLock.Dispose();
    }
}
