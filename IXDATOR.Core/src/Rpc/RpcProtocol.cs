/*
 * Shared RPC vocabulary: a protocol version constant, byte-sized message type tags, project roles,
 * trace event kinds, and a pending-request record that pairs a success callback with a failure
 * callback.
 */
using System.Runtime.CompilerServices;
using MemoryPack;

namespace IXDATOR.Core.Rpc {
    internal static class RpcProtocol {
        public const int Version = 1;
    }
}

namespace IXDATOR.Core {
    public enum MessageType : byte {
        ConnectionClosed = 0,
        Request = 1,
        Response = 2,
        Notification = 3,
        Hello = 4
    }
}

namespace IXDATOR.Core.Rpc {
    internal enum ProjectRole : byte {
        Member = 0,
        Owner = 1,
    }
}

namespace IXDATOR.Core {
    /// <summary>
    /// Callback takes the response's raw bytes and Fail takes an Exception, so a single entry can
    /// finish either way.
    /// </summary>
    public struct PendingRequest {
        public Action<byte[]> Callback;
        public Action<Exception> Fail;
    }
}

namespace IXDATOR.Core.Rpc {
    internal enum RpcTraceKind : byte {
        RequestQueued = 0,
        NotificationQueued = 1,

        RequestReceived = 2,
        NotificationReceived = 3,

        ResponseSent = 4,
        ResponseReceived = 5,

        DispatchFailed = 6,

        Connected = 7,
        Disconnected = 8,
    }
}
