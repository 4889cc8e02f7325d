/*
 * Offers a Copy context-menu entry with the copy icon for selected root entities, reported as
 * greyed out with a reason text, so it cannot be chosen.
 */
using IXDATOR.BaseModel.Entities;
using IXDATOR.Ui;
using IXDATOR.Ui.Host;

namespace IXDATOR.Client.Commands;

internal class CopyCommand : IContextCommand<RootEntity>
{
    public string Icon => Icons.Copy;

    public string GetTitle() => "Copy";

    public Availability IsAvailable(RootEntity[] objs, CommandContext context)
        => Availability.GreyedOut("Not implemented");

    public void Execute(RootEntity[] objs, CommandContext context)
    {
    }
}
