using IXDATOR.Core.Rpc;
using MemoryPack;
using IXDATOR.Data;
namespace IXDATOR.Core.Generated;

internal sealed class GeneratedClientProceduresDispatcher : IRpcDispatcher
{
    IClientProcedures _impl;
    public GeneratedClientProceduresDispatcher(IClientProcedures impl){ _impl=impl; }
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "MemoryPack.Core currently reports Native AOT analysis warnings for formatter internals; see Cysharp/MemoryPack#251.")]
    public bool TryDispatch(RpcRequestMessage msg, out System.Threading.Tasks.Task<RpcDispatchResult> task)
    {
        task=System.Threading.Tasks.Task.FromResult(new RpcDispatchResult { EncodeResponse=metadata => RpcCodec.EncodeResponse(metadata,default(EmptyResponse))});
        var methodName=msg.MetaData.MethodName;
        if(methodName==null) return false;
        var p=msg.ParameterObjsEncoded ?? System.Array.Empty<byte[]>();
        switch(methodName)
        {
            case nameof(IClientProcedures.SendChangeSet):
                if(p.Length!=1) return false;
                var a0=MemoryPackSerializer.Deserialize<IXDATOR.Data.NetworkChangeSetContainer>(p[0], RpcCodec.SerializerOptions)!;
                _impl.SendChangeSet(a0);
                task=System.Threading.Tasks.Task.FromResult(new RpcDispatchResult { EncodeResponse=metadata => RpcCodec.EncodeResponse(metadata,default(EmptyResponse))});
                return true;
            case nameof(IClientProcedures.SendModelEdits):
                if(p.Length!=2) return false;
                var a0m=MemoryPackSerializer.Deserialize<IXDATOR.Data.Model.ModelEdit[]>(p[0], RpcCodec.SerializerOptions)!;
                var a1m=MemoryPackSerializer.Deserialize<int>(p[1], RpcCodec.SerializerOptions)!;
                _impl.SendModelEdits(a0m,a1m);
                task=System.Threading.Tasks.Task.FromResult(new RpcDispatchResult { EncodeResponse=metadata => RpcCodec.EncodeResponse(metadata,default(EmptyResponse))});
                return true;
            case nameof(IClientProcedures.SendNewHistoryCommit):
                if(p.Length!=1) return false;
                var a0n=MemoryPackSerializer.Deserialize<IXDATOR.Data.DatabaseLayer.HistoryCommit>(p[0], RpcCodec.SerializerOptions)!;
                _impl.SendNewHistoryCommit(a0n);
                task=System.Threading.Tasks.Task.FromResult(new RpcDispatchResult { EncodeResponse=metadata => RpcCodec.EncodeResponse(metadata,default(EmptyResponse))});
                return true;
        }
        return false;
    }
    static async System.Threading.Tasks.Task<RpcDispatchResult> Wrap<T>(System.Threading.Tasks.Task<T> t)
    {
        var r=await t.ConfigureAwait(false);
        return new RpcDispatchResult { EncodeResponse=metadata => RpcCodec.EncodeResponse(metadata,r) };
    }
}
