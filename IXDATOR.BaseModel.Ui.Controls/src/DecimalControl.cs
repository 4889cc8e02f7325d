/*
 * Edits a decimal field with a number field, storing each reported change in the session when
 * editable. It also draws a range search filter built from two narrower number fields.
 */
using System;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using RalnoNia;
using IXDATOR.BaseModel.Values;

namespace IXDATOR.BaseModel.Ui.Controls;

internal class DecimalControl : IControl
{
    public ControlResult DrawControl(Gui gui, DbSession session, Guid objId, ControlContext context)
    {
        var value = session.GetDecimalFldValue(objId, context.Field.Id);
        var control = GuiControls.NumberField(gui, value, context.Errors, 200, context.ReadOnly);
        control.LayoutNode.MinWidth((Size)0);
        // Focus is requested for navigation when the context asks for it.
        if (context.Focus)
            control.ValueInteractable.RequestFocus(FocusReason.Navigation);
        if (control.Changed && !context.ReadOnly)
        {
            session.SetDecimalFldValue(objId, context.Field.Id, control.Value);
        }

        // The value is written whenever control.Changed is true, but Dirty is reported only on the
        // call where the field loses focus.
        return control.ValueInteractable.OnLostFocus()
            ? ControlResult.Dirty : ControlResult.None;
    }

    public void DrawSearchFilter(Gui gui, FieldDefinition field, object filter)
    {
        SearchFilterControls.DrawRangeFilter(gui, (RangeSearchFilter<decimal>)filter,
            (g, value) => GuiControls.NumberField(g, value, [], minWidth: 80));
    }
}
