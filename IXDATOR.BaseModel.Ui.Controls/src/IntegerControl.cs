/*
 * Edits whole-number fields in a form, in a table cell and as a range search filter. The form and
 * cell paths read the value through the built-in accessors and write back to the session only when
 * the input changes. Losing focus marks the end of an edit: DrawControl reports it as Saved, and
 * DrawTableCell reports it through the edit context.
 */
using System;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using RalnoNia;
using RangeSearchFilter = IXDATOR.Data.RangeSearchFilter<long>;

namespace IXDATOR.BaseModel.Ui.Controls;

internal class IntegerControl : IControl
{
    public ControlResult DrawControl(Gui gui, DbSession session, Guid objId, ControlContext context)
    {
        var value = Values.BuiltInValueAccessors.GetIntegerFldValue(session, objId, context.Field.Id);
        var control = GuiControls.NumberField(gui, value, context.Errors, readOnly: context.ReadOnly);
        control.LayoutNode.MinWidth(0);
        if (context.Focus)
        {
            control.ValueInteractable.RequestFocus(FocusReason.Navigation);
        }

        // Writes happen on every change while typing, not only when the edit ends. In read-only
        // mode nothing is written.
        if (control.Changed && !context.ReadOnly)
        {
            Values.BuiltInValueAccessors.SetIntegerFldValue(session, objId, context.Field.Id, control.Value);
        }

        control.LayoutNode.Width(Size.Expand());

        // Saved is returned only on the pass where the number field loses focus. Every other pass
        // returns Handled.
        return control.ValueInteractable.OnLostFocus() ? ControlResult.Saved : ControlResult.Handled;
    }

    public void DrawTableCell(Gui gui, DbSession session, Guid objId, FieldDefinition field, EditContext editContext)
    {
        var value = Values.BuiltInValueAccessors.GetIntegerFldValue(session, objId, field.Id);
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

            // Leaving the cell notifies the edit context through HasChanged.
            if (interactable.OnLostFocus())
            {
                editContext.HasChanged();
            }

            var text = GuiControls.DrawEditableText2(gui, value.ToString(),
                gui.CurrentNode, interactable, out var newText);

            if (newText)
            {
                // Text is parsed first as an int and then as a long. A value beyond the int range,
                // such as 3000000000, is still stored through the long branch. Text that fails
                // both parses leaves the stored value unchanged.
                if (GuiControls.TryParseNumber(text, out int number))
                {
                    Values.BuiltInValueAccessors.SetIntegerFldValue(session, objId, field.Id, number);
                }
                else if (long.TryParse(text, out long longNumber))
                {
                    Values.BuiltInValueAccessors.SetIntegerFldValue(session, objId, field.Id, longNumber);
                }
            }
        }
    }

    public void DrawSearchFilter(Gui gui, FieldDefinition field, object filter)
    {
        // The filter must be a RangeSearchFilter of long, or the cast throws InvalidCastException.
        // Each bound is drawn as a number field with an empty error list.
        SearchFilterControls.DrawRangeFilter(gui, (RangeSearchFilter)filter,
            (g, value) => GuiControls.NumberField(g, value, [], 80));
    }
}
