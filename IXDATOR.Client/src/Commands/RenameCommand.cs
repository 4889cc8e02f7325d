/*
 * Renames one selected object through an inline edit of its primary name field. The entry is
 * hidden for multi-selections and for types without a name field. The old name is saved first so
 * it can be put back if the edit is cancelled.
 */
using IXDATOR.BaseModel.Entities;
using IXDATOR.BaseModel.Values;
using IXDATOR.Ui;

namespace IXDATOR.Client.Commands;

internal class RenameCommand : IContextCommand<RootEntity>
{
    public string GetTitle() => "Rename";
    public string? Icon => Icons.Edit;

    public Availability IsAvailable(RootEntity[] objs, CommandContext context)
    {
        if (objs.Length != 1)
            return Availability.Hidden;
        if (objs[0].GetEntityDefinition().PrimaryNameField == null)
            return Availability.Hidden;
        return Availability.Visible;
    }

    public void Execute(RootEntity[] objs, CommandContext context)
    {
        var obj = objs[0];
        var nameField = obj.GetEntityDefinition().PrimaryNameField;
        // Checks the name field again rather than relying on IsAvailable; with no name field,
        // nothing happens.
        if (nameField is null)
            return;
        // The captured previous value may be null, and that null is what gets written back on
        // cancel.
        string? previous = obj.DbSession.GetStringFldValue(obj.ObjId, nameField.Id);
        context.RequestInlineEdit(obj, nameField.Id, onCancel: ()=> obj.DbSession.SetStringFldValue(obj.ObjId, nameField.Id, previous));
    }
}
