/*
 * Edits a boolean field as a checkbox and draws the boolean search filter for it.
 */
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using RalnoNia;
using IXDATOR.BaseModel.Values;

namespace IXDATOR.BaseModel.Ui.Controls;

internal class BooleanControl : IControl
{
    public ControlResult DrawControl(Gui gui, DbSession session, Guid objId, ControlContext context)
    {
        gui.CurrentNode.ContentAlignY(0.5f);
        var value = session.GetBooleanFldValue(objId, context.Field.Id);
        var control = GuiControls.Checkbox(gui, value, context.ReadOnly);
        // The ReadOnly check guards the write even when the checkbox reports a change. Only an
        // actual write returns Dirty; every other path returns None.
        if (control.Changed && !context.ReadOnly) {
            session.SetBooleanValue(objId, context.Field.Id, control.Value);
            return ControlResult.Dirty;
        }

        return ControlResult.None;
    }

    public void DrawSearchFilter(Gui gui, FieldDefinition field, object filter)
    {
        SearchFilterControls.DrawBooleanFilter(gui, (BooleanSearchFilter)filter);
    }
}
