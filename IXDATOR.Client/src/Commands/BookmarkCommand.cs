/*
 * Creates a bookmark for exactly one selected entity, using its icon (or the default), display
 * name and detail-panel URI, owned by the current user in the config session. It then starts
 * saving that session.
 */
using IXDATOR.BaseModel;
using IXDATOR.BaseModel.Entities;
using IXDATOR.Client.Session;
using IXDATOR.Client.Ui.Panels;
using IXDATOR.Ui;

namespace IXDATOR.Client.Commands;

internal class BookmarkCommand : IContextCommand<RootEntity>
{
	private ClientState _clientState;

	public BookmarkCommand(ClientState clientState)
	{
		_clientState = clientState;
	}

	public Availability IsAvailable(RootEntity[] entities, CommandContext context)
	{
		return entities.Length == 1 ? Availability.Visible : Availability.Hidden;
	}

	public void Execute(RootEntity[] entities, CommandContext context)
	{
		var entity = entities[0];
		var bookmark = new Bookmark(_clientState.ConfigSession);
		bookmark.Icon = entity.GetEntityDefinition().Icon ?? Icons.Default;
		bookmark.Name = entity.DisplayName ;
		bookmark.User = BaseModel.CurrentUser.GetCurrentUser(_clientState.ConfigSession);
		bookmark.Uri = ObjectDetailPanel.ConstructUri(entity);
		// The bookmark reaches the server only through this save, which runs asynchronously and is
		// not awaited here.
		Saver.StartSave(_clientState.ConfigSession, _clientState);
	}

	public string GetTitle()
	{
		return "Bookmark";
	}

	public string Icon => Icons.Bookmark;
}
