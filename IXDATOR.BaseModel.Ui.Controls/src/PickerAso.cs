/*
 * Edits a single reference from one object to another through an object picker. The current target
 * is looked up in the session. If it isn't loaded yet, it is requested from the client, and the
 * picker shows no value on that pass. Selecting an object writes the reference and reports Saved.
 */
using System;
using IXDATOR.BaseModel.Entities;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using IXDATOR.Ui.Host;
using RalnoNia;

namespace IXDATOR.BaseModel.Ui.Controls;

internal class PickerAso : IControl
{
    public ControlResult DrawControl(Gui gui, DbSession session, Guid objId, ControlContext context)
    {
        var field = (ReferenceField)context.Field;

        RootEntity? value = null;
        var singleAso = session.GetSingleAsoValue(objId, field.Id);
        if (singleAso != null)
        {
            value = session.GetObjFromGuid<RootEntity>(singleAso.Value);
            if (value == null)
            {
                ClientData.RequestObj(singleAso.Value);
            }
        }

        var control = GuiControls.ObjPickerControl(gui, value, field.OtherEntity);
        control.LayoutNode.MinWidth(0).Width(Size.Expand());

        // Any change reports Saved, but only a non-null pick is written. Picking nothing leaves
        // the stored reference as it was.
        if (control.Changed)
        {
            if (control.Value != null)
            {
                session.SetSingleAso(objId, field.Id, control.Value.Value.ObjId, field.OtherId);
            }

            return ControlResult.Saved;
        }

        return ControlResult.Handled;
    }
}
