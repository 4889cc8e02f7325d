/*
 * Copies the IDs of the selected root entities to the clipboard as text, one per line. The entry
 * is shown for any selection.
 */
using IXDATOR.BaseModel.Entities;
using IXDATOR.Client.Ui.Shared;
using IXDATOR.Ui;
using IXDATOR.Ui.Host;

namespace IXDATOR.Client.Commands;

internal class CopyIdCommand : IContextCommand<RootEntity>
{
    public string GetTitle() => "Copy ID";

    public Availability IsAvailable(RootEntity[] objs, CommandContext context) => Availability.Visible;

    public void Execute(RootEntity[] objs, CommandContext context)
        => GuiExtensions.CopyToClipboard(string.Join('\n', objs.Select(x => x.ObjId)));
}
