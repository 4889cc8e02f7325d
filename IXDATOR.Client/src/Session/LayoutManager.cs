/*
 * Loads, creates and reorders the ObjectLayout records of one entity definition through the
 * client's config session. GetLayouts searches by the definition's id, keeps the requested kind
 * and sorts by SortOrder. If none match, it creates a "Default" layout, so the result is never
 * empty and GetLayout can safely take index 0. A layout is editable when SeededBy is empty or
 * equals the active model key. StoreOrder renumbers only editable layouts, then starts a save.
 */
using IXDATOR.BaseModel.Entities;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;

namespace IXDATOR.Client.Session;

internal class LayoutManager
{
	private ClientState _clientState;

	public LayoutManager(ClientState clientState)
	{
		_clientState = clientState;
	}

	public ObjectLayout[] GetLayouts(EntityDefinition entityDefinition, ObjectLayout.KindEnum kind)
	{
		// The search is unbounded (int.MaxValue), and kind is filtered in memory after the
		// exact-id match.
		var enumerable = Searcher.Search<ObjectLayout>(_clientState.ConfigSession, new FieldCriterion
		{
			FieldId = ObjectLayout.Fields.EntityDefinitionId,
			Filter = new StringSearchFilter
			{
				Type = StringMatchType.Exact,
				Value = entityDefinition.Id.ToString()
			}
		}, int.MaxValue).Where((ObjectLayout x) => x.Kind.Id == kind.Id);
		var array = enumerable.OrderBy((ObjectLayout x) => x.SortOrder).ToArray();
		// This fallback creates a layout and starts a save, so a plain read can write.
		if (array.Length == 0)
		{
			return new ObjectLayout[1] { CreateLayout(entityDefinition, kind, "Default") };
		}
		return array;
	}

	public bool IsEditable(ObjectLayout layout)
	{
		return string.IsNullOrEmpty(layout.SeededBy) || layout.SeededBy == _clientState.ActiveModelKey;
	}

	public void StoreOrder(List<ObjectLayout> layouts)
	{
		for (var i = 0; i < layouts.Count; i++)
		{
			var objectLayout = layouts[i];
			// A non-editable layout keeps its old SortOrder: with [A(edit,5), B(seeded
			// elsewhere,0)], A becomes 0 and B stays 0.
			if (objectLayout.SortOrder != i && IsEditable(objectLayout))
			{
				objectLayout.SortOrder = i;
			}
		}
		
		// The save starts even when no SortOrder changed.
		Saver.StartSave(_clientState.ConfigSession, _clientState, null);
	}

	public ObjectLayout GetLayout(EntityDefinition entityDefinition, ObjectLayout.KindEnum kind)
	{
		return GetLayouts(entityDefinition, kind)[0];
	}

	public ObjectLayout CreateLayout(EntityDefinition entityDefinition, ObjectLayout.KindEnum kind, string name, long sortOrder = 0)
	{
		var objectLayout = new ObjectLayout(_clientState.ConfigSession);
		objectLayout.EntityDefinitionId = entityDefinition.Id.ToString();
		objectLayout.Name = name;
		objectLayout.Kind = kind;
		objectLayout.SortOrder = sortOrder;
		// Stamping the active key keeps new layouts editable under the same model.
		objectLayout.SeededBy = _clientState.ActiveModelKey;
		Saver.StartSave(_clientState.ConfigSession, _clientState, null);
		return objectLayout;
	}
}
