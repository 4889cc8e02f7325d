using IXDATOR.BaseModel.Entities;
using IXDATOR.BaseModel.Values;
using IXDATOR.Data.Model;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using IXDATOR.Ui.Host;
using File = IXDATOR.BaseModel.Entities.File;

namespace IXDATOR.Client.Commands;

/// <summary>Lets the user pick whatever file they want, uploads it in the background, and then links the <see cref="File" />-object to the owner's list field.</summary>
internal class UploadFileCommand : IListCommand<File> {
	public string Icon => Icons.Upload;

	public string GetTitle()
		=> "Upload file";

	public Availability IsAvailable(RootEntity owner, ReferenceField field)
		=> Availability.Visible;

	public void Execute(RootEntity owner, ReferenceField field, CommandContext context) {
		ClientData.RunAsync(async () => {
			var filePath = await FilePickerStatic.PickFile();
			if (filePath != null) {
				var bytes = await System.IO.File.ReadAllBytesAsync(filePath);
				var blobHandle = await ClientData.Host.BlobService.UploadBlob(bytes);
				var fileObj = new File(owner.DbSession) {
					Name = System.IO.Path.GetFileName(filePath),
					Content = blobHandle,
				};
				owner.DbSession.LinkAso(owner.ObjId, field.Id, fileObj.ObjId, field.OtherId);
			}
		});
	}
}
