/*
 * Edits a string field as a single-line input in forms and as in-place editable text in table
 * cells. Both paths read the field through the built-in accessors and write each change directly
 * to the session. Losing focus ends the edit: DrawControl reports it as Saved, and DrawTableCell
 * reports it through the edit context.
 */
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using RalnoNia;
using System;

namespace IXDATOR.BaseModel.Ui.Controls;

internal class TextControl : IControl
{
    public ControlResult DrawControl(Gui gui, DbSession session, Guid objId, ControlContext context)
    {
        var value = Values.BuiltInValueAccessors.GetStringFldValue(session, objId, context.Field.Id);
        var control = GuiControls.TextInput(gui, value, context.Errors, new GuiControls.TextInputOptions
        {
            Readonly = context.ReadOnly
        });

        if (context.Focus)
        {
            control.ValueInteractable.RequestFocus(FocusReason.Navigation);
        }

        if (control.Changed && !context.ReadOnly)
        {
            Values.BuiltInValueAccessors.SetStringFldValue(session, objId, context.Field.Id, control.Value);
        }

        control.LayoutNode.Width(Size.Expand()).MinWidth(0);

        // Saved is returned only on the pass where the input loses focus. Every other pass returns
        // Handled.
        return control.ValueInteractable.OnLostFocus() ? ControlResult.Saved : ControlResult.Handled;
    }

    public void DrawTableCell(Gui gui, DbSession session, Guid objId, FieldDefinition field, EditContext editContext)
    {
        using (gui.Node(Size.Expand()).ContentAlignY(0.5f).Enter())
        {
            var interactable = gui.CurrentNode.GetInteractable().MakeFocusable(Interactions.PointerDown, FocusReason.Interact);

            if (gui.State.GuiMode == GuiMode.Enabled)
            {
                interactable.PassThroughPropagation();
            }

            if (interactable.OnHover() && interactable.HasFocus())
            {
                gui.SetCursor(PgCursor.Text);
            }

            // When the edit context sets StartFocused, the cell requests focus with the same
            // Interact reason that a pointer press uses.
            if (editContext.StartFocused)
            {
                interactable.RequestFocus(FocusReason.Interact);
            }

            if (interactable.OnLostFocus())
            {
                // Leaving the cell notifies the edit context through HasChanged.
                editContext.HasChanged();
            }

            var value = Values.BuiltInValueAccessors.GetStringFldValue(session, objId, field.Id);

            var text =
                GuiControls.DrawEditableText2(gui, value, gui.CurrentNode, interactable, out var hasNewText);

            // Text changes are written at once, not held until focus is lost. The cell itself has
            // no read-only check.
            if (hasNewText)
            {
                Values.BuiltInValueAccessors.SetStringFldValue(session, objId, field.Id, text);
            }
        }
    }
}
