/*
 * Declares the procedures a client calls on a project's server. RpcCodec reads each method's
 * IxdatorRpc attribute by bare method name to pick the reply frame's encoding, so methods marked
 * Gzip get compressed replies while requests always travel unencoded. The RpcApi names label the
 * APIs generated from this interface. ServerBlobStore is one caller, reading and writing blobs
 * through GetBlob and PutBlob.
 */
using System.Diagnostics.CodeAnalysis;
using IXDATOR.Core.Rpc;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Data.Querying;

namespace IXDATOR.Core;

[SuppressMessage("Interface", "CA1040:Avoid empty interfaces")]
[RpcApi(
    tsApiName: "ServerProcedures",
    serverApiName: "ServerProceduresIn",
    clientApiName: "ServerProceduresOut"
)]
internal interface IServerProcedures {
    [IxdatorRpc]
    Task<ServerStatus> GetStatus(int a, int b);

    [IxdatorRpc]
    Task<Guid> GetCurrentUserId();

    [IxdatorRpc(contentEncoding: ContentEncoding.Gzip)]
    Task<OpenProjectResult> OpenProject(Guid[] subscribeTypes);

    [IxdatorRpc]
    Task<Guid> CreateUser(string userName);

    [IxdatorRpc]
    Task<Guid[]> SubscribeType(Guid typId);

    [IxdatorRpc]
    Task<Guid[]> SearchQuery(IXDATOR.Data.DatabaseLayer.SearchQuery searchQuery);

    [IxdatorRpc]
    Task<QueryResult> ExecuteQueryText(string queryText);

    [IxdatorRpc]
    Task<Guid[]> SearchType(Guid typId);

    [IxdatorRpc(contentEncoding: ContentEncoding.Gzip)]
    Task<ModelDocuments> GetModel();

    [IxdatorRpc]
    Task<SaveResult> Save(NetworkChangeSetContainer changeSet);

    /// <summary>
    /// The edits are made against baseModelVersion; ModelSaveResult returns the model's version and
    /// a Stale flag when the server's model has moved past that base.
    /// </summary>
    [IxdatorRpc(contentEncoding: ContentEncoding.Gzip)]
    Task<ModelSaveResult> SaveModel(ModelEdit[] edits, int baseModelVersion);

    [IxdatorRpc(contentEncoding: ContentEncoding.Gzip)]
    Task<HistoryCommit[]> GetCommits(DateTime startTime, int count, Guid? onlyInvolvingObj = null);

    [IxdatorRpc(contentEncoding: ContentEncoding.Gzip)]
    Task<ModelExportResult> ExportModel(string modelKey);

    [IxdatorRpc(contentEncoding: ContentEncoding.Gzip)]
    Task<EmptyResponse> GetObjData(Guid[] objs);

    [IxdatorRpc]
    Task<CompiledPluginSet> GetPlugins();

    [IxdatorRpc(contentEncoding: ContentEncoding.Gzip)]
    Task<Guid[]> GetBreadcrumbsForObj(Guid startEntityId);

    /// <summary>
    /// ServerBlobStore turns Found false into a KeyNotFoundException and a found blob with null
    /// Data into an empty array.
    /// </summary>
    [IxdatorRpc(contentEncoding: ContentEncoding.Gzip)]
    Task<BlobResponse> GetBlob(string bucket, string key);

    /// <summary>
    /// No Gzip here, so the upload's reply, an EmptyResponse, travels uncompressed; the data itself
    /// goes out in the request, which is never compressed.
    /// </summary>
    [IxdatorRpc]
    Task<EmptyResponse> PutBlob(string bucket, string key, byte[] data, string? contentType);
}
