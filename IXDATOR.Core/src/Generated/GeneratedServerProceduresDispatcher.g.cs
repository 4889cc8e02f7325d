using IXDATOR.Core.Rpc;
using MemoryPack;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Querying;
using IXDATOR.Data.Model;
namespace IXDATOR.Core.Generated;

internal sealed class GeneratedServerProceduresDispatcher : IRpcDispatcher
{
    IServerProcedures _impl;
    public GeneratedServerProceduresDispatcher(IServerProcedures impl){ _impl=impl; }
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "MemoryPack.Core currently reports Native AOT analysis warnings for formatter internals; see Cysharp/MemoryPack#251.")]
    public bool TryDispatch(RpcRequestMessage msg, out System.Threading.Tasks.Task<RpcDispatchResult> task)
    {
        task=System.Threading.Tasks.Task.FromResult(new RpcDispatchResult { EncodeResponse=metadata => RpcCodec.EncodeResponse(metadata,default(EmptyResponse))});
        var methodName=msg.MetaData.MethodName;
        if(methodName==null) return false;
        var p=msg.ParameterObjsEncoded ?? System.Array.Empty<byte[]>();
        switch(methodName)
        {
            case nameof(IServerProcedures.GetStatus):
                if(p.Length!=2) return false;
                var a0=MemoryPackSerializer.Deserialize<int>(p[0], RpcCodec.SerializerOptions)!;
                var a1=MemoryPackSerializer.Deserialize<int>(p[1], RpcCodec.SerializerOptions)!;
                task = Wrap(_impl.GetStatus(a0,a1));
                return true;
            case nameof(IServerProcedures.GetCurrentUserId):
                if(p.Length!=0) return false;
                task = Wrap(_impl.GetCurrentUserId());
                return true;
            case nameof(IServerProcedures.OpenProject):
                if(p.Length!=1) return false;
                var a0o=MemoryPackSerializer.Deserialize<System.Guid[]>(p[0], RpcCodec.SerializerOptions)!;
                task = Wrap(_impl.OpenProject(a0o));
                return true;
            case nameof(IServerProcedures.CreateUser):
                if(p.Length!=1) return false;
                var a0c=MemoryPackSerializer.Deserialize<string>(p[0], RpcCodec.SerializerOptions)!;
                task = Wrap(_impl.CreateUser(a0c));
                return true;
            case nameof(IServerProcedures.SubscribeType):
                if(p.Length!=1) return false;
                var a0su=MemoryPackSerializer.Deserialize<System.Guid>(p[0], RpcCodec.SerializerOptions)!;
                task = Wrap(_impl.SubscribeType(a0su));
                return true;
            case nameof(IServerProcedures.SearchQuery):
                if(p.Length!=1) return false;
                var a0sea=MemoryPackSerializer.Deserialize<IXDATOR.Data.DatabaseLayer.SearchQuery>(p[0], RpcCodec.SerializerOptions)!;
                task = Wrap(_impl.SearchQuery(a0sea));
                return true;
            case nameof(IServerProcedures.ExecuteQueryText):
                if(p.Length!=1) return false;
                var a0q=MemoryPackSerializer.Deserialize<string>(p[0], RpcCodec.SerializerOptions)!;
                task = Wrap(_impl.ExecuteQueryText(a0q));
                return true;
            case nameof(IServerProcedures.SearchType):
                if(p.Length!=1) return false;
                var a0sea2=MemoryPackSerializer.Deserialize<System.Guid>(p[0], RpcCodec.SerializerOptions)!;
                task = Wrap(_impl.SearchType(a0sea2));
                return true;
            case nameof(IServerProcedures.GetModel):
                if(p.Length!=0) return false;
                task = Wrap(_impl.GetModel());
                return true;
            case nameof(IServerProcedures.Save):
                if(p.Length!=1) return false;
                var a0s=MemoryPackSerializer.Deserialize<IXDATOR.Data.NetworkChangeSetContainer>(p[0], RpcCodec.SerializerOptions)!;
                task = Wrap(_impl.Save(a0s));
                return true;
            case nameof(IServerProcedures.SaveModel):
                if(p.Length!=2) return false;
                var a0sm=MemoryPackSerializer.Deserialize<IXDATOR.Data.Model.ModelEdit[]>(p[0], RpcCodec.SerializerOptions)!;
                var a1sm=MemoryPackSerializer.Deserialize<int>(p[1], RpcCodec.SerializerOptions)!;
                task = Wrap(_impl.SaveModel(a0sm,a1sm));
                return true;
            case nameof(IServerProcedures.GetCommits):
                if(p.Length!=3) return false;
                var a0gc=MemoryPackSerializer.Deserialize<System.DateTime>(p[0], RpcCodec.SerializerOptions)!;
                var a1gc=MemoryPackSerializer.Deserialize<int>(p[1], RpcCodec.SerializerOptions)!;
                var a2gc=MemoryPackSerializer.Deserialize<System.Guid?>(p[2], RpcCodec.SerializerOptions)!;
                task = Wrap(_impl.GetCommits(a0gc,a1gc,a2gc));
                return true;
            case nameof(IServerProcedures.ExportModel):
                if(p.Length!=1) return false;
                var a0e=MemoryPackSerializer.Deserialize<string>(p[0], RpcCodec.SerializerOptions)!;
                task = Wrap(_impl.ExportModel(a0e));
                return true;
            case nameof(IServerProcedures.GetObjData):
                if(p.Length!=1) return false;
                var a0g=MemoryPackSerializer.Deserialize<System.Guid[]>(p[0], RpcCodec.SerializerOptions)!;
                task = Wrap(_impl.GetObjData(a0g));
                return true;
            case nameof(IServerProcedures.GetPlugins):
                if(p.Length!=0) return false;
                task = Wrap(_impl.GetPlugins());
                return true;
            case nameof(IServerProcedures.GetBreadcrumbsForObj):
                if(p.Length!=1) return false;
                var a0gb=MemoryPackSerializer.Deserialize<System.Guid>(p[0], RpcCodec.SerializerOptions)!;
                task = Wrap(_impl.GetBreadcrumbsForObj(a0gb));
                return true;
            case nameof(IServerProcedures.GetBlob):
                if(p.Length!=2) return false;
                var a0b=MemoryPackSerializer.Deserialize<string>(p[0], RpcCodec.SerializerOptions)!;
                var a1b=MemoryPackSerializer.Deserialize<string>(p[1], RpcCodec.SerializerOptions)!;
                task = Wrap(_impl.GetBlob(a0b,a1b));
                return true;
            case nameof(IServerProcedures.PutBlob):
                if(p.Length!=4) return false;
                var a0pb=MemoryPackSerializer.Deserialize<string>(p[0], RpcCodec.SerializerOptions)!;
                var a1pb=MemoryPackSerializer.Deserialize<string>(p[1], RpcCodec.SerializerOptions)!;
                var a2pb=MemoryPackSerializer.Deserialize<byte[]>(p[2], RpcCodec.SerializerOptions)!;
                var a3pb=MemoryPackSerializer.Deserialize<string>(p[3], RpcCodec.SerializerOptions)!;
                task = Wrap(_impl.PutBlob(a0pb,a1pb,a2pb,a3pb));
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
