/*
 * Keeps the client's model in step with the server. Apply deserializes a full document set,
 * records the active model key and passes the collection and version to the DbEnvironment and
 * BaseSession. ApplyEdits accepts only the next version. A gap, or an exception while applying,
 * falls back to Refetch. Refetch fetches the full model asynchronously and feeds it back through
 * Apply. The _refetching flag allows one fetch at a time.
 */
using IXDATOR.Core;
using IXDATOR.Data;
using IXDATOR.Data.Model;
using IXDATOR.Ui.Host;

namespace IXDATOR.Client.Session;

// Applies server model updates to the client: full document sets and
// incremental edit sets. A version gap on an applied delta is recovered
// by a full refetch, never a replay.
internal sealed class ModelApplier
{
	private ClientState _clientState;
	private IFieldTypeResolver _fieldTypeResolver;
	private bool _refetching;

	public ModelApplier(ClientState clientState, IFieldTypeResolver fieldTypeResolver)
	{
		_clientState = clientState;
		_fieldTypeResolver = fieldTypeResolver;
	}

	public void Apply(ModelDocuments model)
	{
		var collection = ModelJson.DeserializeCollection(model.Documents, _fieldTypeResolver);
		// This is set before adoption. LayoutManager.IsEditable compares layouts against this key.
		_clientState.ActiveModelKey = model.ActiveModelKey;
		_clientState.BaseSession.DbEnvironment.AdoptModelCollection(collection, model.ModelVersion);
		_clientState.BaseSession.SetModel(collection);
	}

	public void ApplyEdits(ModelEdit[] edits, int newModelVersion)
	{
		var dbEnvironment = _clientState.BaseSession.DbEnvironment;
		// Holding 5, only 6 is applied; 7 or 5 triggers a refetch.
		if (newModelVersion != dbEnvironment.ModelVersion + 1)
		{
			Logging.Log(LogFlags.Model, $"Model version {newModelVersion} arrived while holding {dbEnvironment.ModelVersion}; refetching.");
			Refetch();
			return;
		}

		try
		{
			var collection = ModelEditing.ApplyEdits(dbEnvironment.ModelCollection, edits);
			dbEnvironment.AdoptModelCollection(collection, newModelVersion);
			_clientState.BaseSession.SetModel(collection);
		}
		catch (Exception ex)
		{
			Logging.LogException(ex);
			Refetch();
		}
	}

	private void Refetch()
	{
		// Edits that arrive during a fetch already in progress are skipped, on the expectation
		// that the fetched model supersedes them.
		if (_refetching)
		{
			return;
		}

		_refetching = true;
		ClientData.RunAsync(async () =>
		{
			try
			{
				Apply(await _clientState.ServerProcedures.GetModel());
			}
			catch (Exception ex)
			{
				Logging.LogException(ex);
			}
			finally
			{
				// The flag is reset even after a failed fetch, so a later gap can try again.
				_refetching = false;
			}
		});
	}
}
