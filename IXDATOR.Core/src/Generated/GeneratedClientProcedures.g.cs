using IXDATOR.Core.Rpc;
using MemoryPack;
namespace IXDATOR.Core.Generated;

internal sealed class GeneratedClientProcedures : IClientProcedures
{
    private RpcEndpoint _rpc;
    public GeneratedClientProcedures(RpcEndpoint rpc){ _rpc=rpc; }
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "MemoryPack.Core currently reports Native AOT analysis warnings for formatter internals; see Cysharp/MemoryPack#251.")]
    public void SendChangeSet(IXDATOR.Data.NetworkChangeSetContainer changeSet)
    {
    var a0=MemoryPackSerializer.Serialize(ref changeSet, RpcCodec.SerializerOptions);
        _rpc.SendNotification(nameof(IClientProcedures.SendChangeSet),new byte[][]{a0});
    }
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "MemoryPack.Core currently reports Native AOT analysis warnings for formatter internals; see Cysharp/MemoryPack#251.")]
    public void SendModelEdits(IXDATOR.Data.Model.ModelEdit[] edits,int newModelVersion)
    {
    var a0=MemoryPackSerializer.Serialize(ref edits, RpcCodec.SerializerOptions);
    var a1=MemoryPackSerializer.Serialize(ref newModelVersion, RpcCodec.SerializerOptions);
        _rpc.SendNotification(nameof(IClientProcedures.SendModelEdits),new byte[][]{a0,a1});
    }
    [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("AOT", "IL3050", Justification = "MemoryPack.Core currently reports Native AOT analysis warnings for formatter internals; see Cysharp/MemoryPack#251.")]
    public void SendNewHistoryCommit(IXDATOR.Data.DatabaseLayer.HistoryCommit historyCommit)
    {
    var a0=MemoryPackSerializer.Serialize(ref historyCommit, RpcCodec.SerializerOptions);
        _rpc.SendNotification(nameof(IClientProcedures.SendNewHistoryCommit),new byte[][]{a0});
    }
}
