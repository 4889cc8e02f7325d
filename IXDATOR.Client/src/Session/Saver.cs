/*
 * Sends a session's pending changes to the server and applies the outcome when the reply arrives.
 * StartSave logs the change set, packs it for the network and records its version, then runs the
 * server call asynchronously. On success it commits the local session, applies the server's
 * returned changes to the base session and reports dropped entries or success. On errors it shows
 * a notification listing them. Either way, the per-object errors are stored on the session and the
 * callback gets the result's success flag.
 */
using System;
using System.Linq;
using IXDATOR.BaseModel.Entities;
using IXDATOR.Client.App;
using IXDATOR.Core;
using IXDATOR.Core.Rpc;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Ui;
using IXDATOR.Ui.Host;

namespace IXDATOR.Client.Session;

internal static class Saver
{
	public static void StartSave(DbSession session, ClientState clientState, Action<bool>? onSaveComplete = null)
	{
		// With no changes there is no server call, and the callback is never invoked.
		if (!session.HasChanges())
		{
			return;
		}
		ThreadManager.AssertOnMainThread();
		Console.WriteLine("Client changeset sent to server:\n" + Client.Diagnostics.DebugUtils.PrintChangeSet(session));
		var changeSetContainer = NetworkChangeSetContainer.FromChangeSet(session.Store.ChangeSet);
		var sentVersion = session.Store.ChangeSet?.Version;
		
		ClientData.RunAsync(async () =>
		{
			var result = await clientState.ServerProcedures.Save(changeSetContainer);
			if (result.Errors.Length > 0)
			{
				clientState.Notifications.Add(Notification.Create("Error during saving", $"{result.Errors.Length} errors", Icons.Error,
					string.Join("\n", result.Errors.Select(x => x.ToString()))));

				foreach (var error in result.Errors)
				{
					Console.WriteLine(error.ValidationMessage.Message);
				}
			}
			else
			{
				// Edits made while the save was in flight were not sent: the session keeps them all, to be saved again.
				if (session.Store.ChangeSet?.Version == sentVersion)
					session.Commit();
				clientState.BaseSession.CommitReceived(received => received.ApplyChangeSet(result.Changes));
				if (result.DroppedEntryCount > 0)
				{
					clientState.Notifications.Add(Notification.Create("Saved, but incomplete",
						$"{result.DroppedEntryCount} entries were discarded by the server", Icons.Warning));
				}
				else if (session != clientState.ConfigSession)
				{
					clientState.Notifications.Add(Notification.Create("Save successful", "No errors", Icons.Info));
				}
			}
			// This map is replaced on every completion, so a successful save clears the errors
			// from an earlier one.
			session.ErrorsByObject = result.Errors.GroupBy(x => x.ObjId).ToDictionary(x => x.Key, x => x.ToArray());
			onSaveComplete?.Invoke(result.Success);
		});
	}
}
