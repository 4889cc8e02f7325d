/*
 * Deletes every selected root entity, each through its own DbSession. The entry is always visible,
 * whatever the selection.
 */
using IXDATOR.BaseModel.Entities;
using IXDATOR.Ui;

namespace IXDATOR.Client.Commands;

internal class DeleteCommand : IContextCommand<RootEntity>
{
    public string GetTitle() => "Delete";

    public Availability IsAvailable(RootEntity[] objs, CommandContext context)
        => Availability.Visible;

    public void Execute(RootEntity[] objs, CommandContext context)
    {
        foreach (var obj in objs)
        {
            obj.DbSession.DeleteObj(obj.ObjId);
        }
    }

    public string? Icon => Icons.Trash;
}
