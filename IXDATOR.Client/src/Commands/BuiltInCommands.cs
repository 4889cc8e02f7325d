/*
 * Registers the built-in list and context commands with ClientData under fixed string ids. Delete
 * and remove share the delete group, and copy-id, copy and paste share the copy-paste group. Only
 * open and bookmark get the client state, because they work with its sessions.
 */
using IXDATOR.BaseModel.Entities;
using IXDATOR.Ui;
using IXDATOR.Ui.Host;
using IXDATOR.Client.Session;
using File = IXDATOR.BaseModel.Entities.File;

namespace IXDATOR.Client.Commands;

internal static class BuiltInCommands
{
	public static void Register(ClientState clientState)
	{
		ClientData.RegisterListCommandProvider(new CreateObjectCommands());
		// Upload is a list command restricted to File entities and placed in the new-item group.
		ClientData.RegisterListCommand<File>("BaseModel.UploadFile", new UploadFileCommand(), Group.NewGroup);

		ClientData.RegisterContextCommand<RootEntity>("BaseModel.OpenObj", new OpenObjectCommand(clientState));
		ClientData.RegisterContextCommand<RootEntity>("BaseModel.Bookmark", new BookmarkCommand(clientState));
		ClientData.RegisterContextCommand<RootEntity>("BaseModel.Rename", new RenameCommand());
		ClientData.RegisterContextCommand<RootEntity>("BaseModel.Delete", new DeleteCommand(), Group.DeleteGroup);
		ClientData.RegisterContextCommand<RootEntity>("BaseModel.Remove", new RemoveCommand(), Group.DeleteGroup);
		ClientData.RegisterContextCommand<RootEntity>("BaseModel.CopyId", new CopyIdCommand(), Group.CopyPasteGroup);
		ClientData.RegisterContextCommand<RootEntity>("BaseModel.Copy", new CopyCommand(), Group.CopyPasteGroup);
		ClientData.RegisterContextCommand<RootEntity>("BaseModel.Paste", new PasteCommand(), Group.CopyPasteGroup);
	}
}
