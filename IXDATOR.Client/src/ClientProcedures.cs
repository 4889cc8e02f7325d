/*
 * What the project server pushes to this client: other clients' saved changes go into the base
 * session, model edits into the model, and new history commits into the commit list.
 */
using IXDATOR.Core;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;

namespace IXDATOR.Client;

internal sealed class ClientProcedures(ClientState clientState) : IClientProcedures
{
	public void SendChangeSet(NetworkChangeSetContainer changeSet) => clientState.BaseSession.CommitReceived(received => received.ApplyChangeSet(changeSet));

	public void SendModelEdits(ModelEdit[] edits, int newModelVersion) => clientState.ModelApplier.ApplyEdits(edits, newModelVersion);

	public void SendNewHistoryCommit(HistoryCommit historyCommit) => clientState.Commits.TryAdd(historyCommit.TimestampUtc, historyCommit);
}
