using IXDATOR.Core.Rpc;
using MemoryPack;
namespace IXDATOR.Core.Generated;

internal sealed class GeneratedServerProcedures : IServerProcedures
{
    private RpcEndpoint _rpc;
    public GeneratedServerProcedures(RpcEndpoint rpc){ _rpc=rpc; }
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "MemoryPack.Core currently reports Native AOT analysis warnings for formatter internals; see Cysharp/MemoryPack#251.")]
    public System.Threading.Tasks.Task<ServerStatus> GetStatus(int a,int b)
    {
    var a0=MemoryPackSerializer.Serialize(ref a, RpcCodec.SerializerOptions);
    var a1=MemoryPackSerializer.Serialize(ref b, RpcCodec.SerializerOptions);
        return _rpc.SendRequest<ServerStatus>(nameof(IServerProcedures.GetStatus),new byte[][]{a0,a1});
    }
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "MemoryPack.Core currently reports Native AOT analysis warnings for formatter internals; see Cysharp/MemoryPack#251.")]
    public System.Threading.Tasks.Task<System.Guid> GetCurrentUserId()
    {
        return _rpc.SendRequest<System.Guid>(nameof(IServerProcedures.GetCurrentUserId),System.Array.Empty<byte[]>());
    }
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "MemoryPack.Core currently reports Native AOT analysis warnings for formatter internals; see Cysharp/MemoryPack#251.")]
    public System.Threading.Tasks.Task<OpenProjectResult> OpenProject(System.Guid[] subscribeTypes)
    {
    var a0=MemoryPackSerializer.Serialize(ref subscribeTypes, RpcCodec.SerializerOptions);
        return _rpc.SendRequest<OpenProjectResult>(nameof(IServerProcedures.OpenProject),new byte[][]{a0});
    }
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "MemoryPack.Core currently reports Native AOT analysis warnings for formatter internals; see Cysharp/MemoryPack#251.")]
    public System.Threading.Tasks.Task<System.Guid> CreateUser(string userName)
    {
    var a0=MemoryPackSerializer.Serialize(ref userName, RpcCodec.SerializerOptions);
        return _rpc.SendRequest<System.Guid>(nameof(IServerProcedures.CreateUser),new byte[][]{a0});
    }
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "MemoryPack.Core currently reports Native AOT analysis warnings for formatter internals; see Cysharp/MemoryPack#251.")]
    public System.Threading.Tasks.Task<System.Guid[]> SubscribeType(System.Guid typId)
    {
    var a0=MemoryPackSerializer.Serialize(ref typId, RpcCodec.SerializerOptions);
        return _rpc.SendRequest<System.Guid[]>(nameof(IServerProcedures.SubscribeType),new byte[][]{a0});
    }
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "MemoryPack.Core currently reports Native AOT analysis warnings for formatter internals; see Cysharp/MemoryPack#251.")]
    public System.Threading.Tasks.Task<System.Guid[]> SearchQuery(IXDATOR.Data.DatabaseLayer.SearchQuery searchQuery)
    {
    var a0=MemoryPackSerializer.Serialize(ref searchQuery, RpcCodec.SerializerOptions);
        return _rpc.SendRequest<System.Guid[]>(nameof(IServerProcedures.SearchQuery),new byte[][]{a0});
    }
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "MemoryPack.Core currently reports Native AOT analysis warnings for formatter internals; see Cysharp/MemoryPack#251.")]
    public System.Threading.Tasks.Task<IXDATOR.Data.Querying.QueryResult> ExecuteQueryText(string queryText)
    {
    var a0=MemoryPackSerializer.Serialize(ref queryText, RpcCodec.SerializerOptions);
        return _rpc.SendRequest<IXDATOR.Data.Querying.QueryResult>(nameof(IServerProcedures.ExecuteQueryText),new byte[][]{a0});
    }
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "MemoryPack.Core currently reports Native AOT analysis warnings for formatter internals; see Cysharp/MemoryPack#251.")]
    public System.Threading.Tasks.Task<System.Guid[]> SearchType(System.Guid typId)
    {
    var a0=MemoryPackSerializer.Serialize(ref typId, RpcCodec.SerializerOptions);
        return _rpc.SendRequest<System.Guid[]>(nameof(IServerProcedures.SearchType),new byte[][]{a0});
    }
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "MemoryPack.Core currently reports Native AOT analysis warnings for formatter internals; see Cysharp/MemoryPack#251.")]
    public System.Threading.Tasks.Task<ModelDocuments> GetModel()
    {
        return _rpc.SendRequest<ModelDocuments>(nameof(IServerProcedures.GetModel),System.Array.Empty<byte[]>());
    }
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "MemoryPack.Core currently reports Native AOT analysis warnings for formatter internals; see Cysharp/MemoryPack#251.")]
    public System.Threading.Tasks.Task<SaveResult> Save(IXDATOR.Data.NetworkChangeSetContainer changeSet)
    {
    var a0=MemoryPackSerializer.Serialize(ref changeSet, RpcCodec.SerializerOptions);
        return _rpc.SendRequest<SaveResult>(nameof(IServerProcedures.Save),new byte[][]{a0});
    }
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "MemoryPack.Core currently reports Native AOT analysis warnings for formatter internals; see Cysharp/MemoryPack#251.")]
    public System.Threading.Tasks.Task<ModelSaveResult> SaveModel(IXDATOR.Data.Model.ModelEdit[] edits,int baseModelVersion)
    {
    var a0=MemoryPackSerializer.Serialize(ref edits, RpcCodec.SerializerOptions);
    var a1=MemoryPackSerializer.Serialize(ref baseModelVersion, RpcCodec.SerializerOptions);
        return _rpc.SendRequest<ModelSaveResult>(nameof(IServerProcedures.SaveModel),new byte[][]{a0,a1});
    }
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "MemoryPack.Core currently reports Native AOT analysis warnings for formatter internals; see Cysharp/MemoryPack#251.")]
    public System.Threading.Tasks.Task<IXDATOR.Data.DatabaseLayer.HistoryCommit[]> GetCommits(System.DateTime startTime,int count,System.Guid? onlyInvolvingObj)
    {
    var a0=MemoryPackSerializer.Serialize(ref startTime, RpcCodec.SerializerOptions);
    var a1=MemoryPackSerializer.Serialize(ref count, RpcCodec.SerializerOptions);
    var a2=MemoryPackSerializer.Serialize(ref onlyInvolvingObj, RpcCodec.SerializerOptions);
        return _rpc.SendRequest<IXDATOR.Data.DatabaseLayer.HistoryCommit[]>(nameof(IServerProcedures.GetCommits),new byte[][]{a0,a1,a2});
    }
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "MemoryPack.Core currently reports Native AOT analysis warnings for formatter internals; see Cysharp/MemoryPack#251.")]
    public System.Threading.Tasks.Task<ModelExportResult> ExportModel(string modelKey)
    {
    var a0=MemoryPackSerializer.Serialize(ref modelKey, RpcCodec.SerializerOptions);
        return _rpc.SendRequest<ModelExportResult>(nameof(IServerProcedures.ExportModel),new byte[][]{a0});
    }
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "MemoryPack.Core currently reports Native AOT analysis warnings for formatter internals; see Cysharp/MemoryPack#251.")]
    public System.Threading.Tasks.Task<EmptyResponse> GetObjData(System.Guid[] objs)
    {
    var a0=MemoryPackSerializer.Serialize(ref objs, RpcCodec.SerializerOptions);
        return _rpc.SendRequest<EmptyResponse>(nameof(IServerProcedures.GetObjData),new byte[][]{a0});
    }
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "MemoryPack.Core currently reports Native AOT analysis warnings for formatter internals; see Cysharp/MemoryPack#251.")]
    public System.Threading.Tasks.Task<CompiledPluginSet> GetPlugins()
    {
        return _rpc.SendRequest<CompiledPluginSet>(nameof(IServerProcedures.GetPlugins),System.Array.Empty<byte[]>());
    }
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "MemoryPack.Core currently reports Native AOT analysis warnings for formatter internals; see Cysharp/MemoryPack#251.")]
    public System.Threading.Tasks.Task<System.Guid[]> GetBreadcrumbsForObj(System.Guid startEntityId)
    {
    var a0=MemoryPackSerializer.Serialize(ref startEntityId, RpcCodec.SerializerOptions);
        return _rpc.SendRequest<System.Guid[]>(nameof(IServerProcedures.GetBreadcrumbsForObj),new byte[][]{a0});
    }
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "MemoryPack.Core currently reports Native AOT analysis warnings for formatter internals; see Cysharp/MemoryPack#251.")]
    public System.Threading.Tasks.Task<BlobResponse> GetBlob(string bucket,string key)
    {
    var a0=MemoryPackSerializer.Serialize(ref bucket, RpcCodec.SerializerOptions);
    var a1=MemoryPackSerializer.Serialize(ref key, RpcCodec.SerializerOptions);
        return _rpc.SendRequest<BlobResponse>(nameof(IServerProcedures.GetBlob),new byte[][]{a0,a1});
    }
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "MemoryPack.Core currently reports Native AOT analysis warnings for formatter internals; see Cysharp/MemoryPack#251.")]
    public System.Threading.Tasks.Task<EmptyResponse> PutBlob(string bucket,string key,byte[] data,string contentType)
    {
    var a0=MemoryPackSerializer.Serialize(ref bucket, RpcCodec.SerializerOptions);
    var a1=MemoryPackSerializer.Serialize(ref key, RpcCodec.SerializerOptions);
    var a2=MemoryPackSerializer.Serialize(ref data, RpcCodec.SerializerOptions);
    var a3=MemoryPackSerializer.Serialize(ref contentType, RpcCodec.SerializerOptions);
        return _rpc.SendRequest<EmptyResponse>(nameof(IServerProcedures.PutBlob),new byte[][]{a0,a1,a2,a3});
    }
}
