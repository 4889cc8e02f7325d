/*
 * Edits a string field as a multi-line text box. Each change is written to the session, and Saved
 * is reported on the pass where the box loses focus.
 */
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using RalnoNia;
using System;

namespace IXDATOR.BaseModel.Ui.Controls;

internal class TextAreaControl : IControl
{
    public ControlResult DrawControl(Gui gui, DbSession session, Guid objId, ControlContext context)
    {
        var value = Values.BuiltInValueAccessors.GetStringFldValue(session, objId, context.Field.Id);
        // The box is at least 28 high and grows to the available height: 10 available gives 28,
        // and 120 gives 120.
        var control = GuiControls.TextInput(gui, value, context.Errors, new GuiControls.TextInputOptions
        {
            Multiline = true,
            MinHeight = MathF.Max(context.AvailableHeight, 28),
            Readonly = context.ReadOnly
        });

        control.LayoutNode.MinWidth(0);
        if (context.Focus)
        {
            control.ValueInteractable.RequestFocus(FocusReason.Navigation);
        }

        // Each change is written immediately while typing, unless the context is read-only.
        if (control.Changed && !context.ReadOnly)
        {
            Values.BuiltInValueAccessors.SetStringFldValue(session, objId, context.Field.Id, control.Value);
        }

        control.LayoutNode.Width(Size.Expand());

        return control.ValueInteractable.OnLostFocus() ? ControlResult.Saved : ControlResult.Handled;
    }
}
