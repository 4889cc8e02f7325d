/*
 * Declares one-way calls: a generated proxy serializes each argument in order, and a generated
 * dispatcher decodes them and invokes an implementation.
 */
#nullable enable
using IXDATOR.Data;
using IXDATOR.Data.Model;
using IXDATOR.Data.DatabaseLayer;
namespace IXDATOR.Core;

internal interface IClientProcedures
{
    void SendChangeSet(NetworkChangeSetContainer changeSet);
    void SendModelEdits(ModelEdit[] edits, int newModelVersion);
    void SendNewHistoryCommit(HistoryCommit historyCommit);
}
