/*
 * Removes the selected objects from the list they are shown in by breaking the association,
 * without deleting the objects. The entry appears only when the context names a list field.
 */
using IXDATOR.BaseModel.Entities;
using IXDATOR.Data;
using IXDATOR.Ui;

namespace IXDATOR.Client.Commands;

internal class RemoveCommand : IContextCommand<RootEntity>
{
    public string GetTitle() => "Remove";

    public Availability IsAvailable(RootEntity[] objs, CommandContext context)
    {
        if (context.InList == null)
            return Availability.Hidden;
        else
            return Availability.Visible;
    }

    public void Execute(RootEntity[] objs, CommandContext context)
    {
        foreach (var obj in objs)
        {
            // Looks up the object's single value for the list field and unlinks the two ends using
            // the field's Id and OtherId. If there is no list field or no linked value, an error
            // is logged and that object is skipped.
            if (context.InList is { } field && obj.DbSession.GetSingleAsoValue(obj.ObjId, field.Id) is { } list)
            {
                obj.DbSession.UnlinkAso(obj.ObjId, field.Id, list, field.OtherId);
            }
            else
            {
                Logging.Log(LogFlags.Error, "Should not happen");
            }
        }
    }

    public string? Icon => Icons.Minus;
}
