/*
 * Edits a date-time field as a text field parsed in invariant culture, and reuses the same field
 * for both ends of a range search filter. Midnight values display as a date only; other values
 * display with hours and minutes.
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

internal class DateTimeControl : IControl
{
    public ControlResult DrawControl(Gui gui, DbSession session, Guid objId, ControlContext context)
    {
        // Field validation errors are passed through, and the minimum width is 120.
        var control = DateField(gui, session.GetDateTimeFldValue(objId, context.Field.Id), context.Errors, 120, context.ReadOnly);
        control.LayoutNode.Width(Size.Expand()).MinWidth(0);
        if (context.Focus)
            control.ValueInteractable.RequestFocus(FocusReason.Navigation);
        if (control.Changed && !context.ReadOnly)
            session.SetDateTimeFldValue(objId, context.Field.Id, control.Value);
        // Saved is returned when the field loses focus and Handled otherwise, even if nothing was
        // edited.
        return control.ValueInteractable.OnLostFocus() ? ControlResult.Saved : ControlResult.Handled;
    }

    public void DrawSearchFilter(Gui gui, FieldDefinition field, object filter)
    {
        SearchFilterControls.DrawRangeFilter(gui, (RangeSearchFilter<DateTime>)filter,
            (g, value) => DateField(g, value, [], 120));
    }

    private static IXDATOR.Ui.Controls.Control<DateTime> DateField(Gui gui, DateTime value, ValidationError[] errors, float minWidth, bool readOnly = false)
        => GuiControls.ParsedField(gui, value,
                v => v.ToString(v.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm",
                    System.Globalization.CultureInfo.InvariantCulture),
                (ReadOnlySpan<char> text, out DateTime v) => DateTime.TryParse(text,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out v), errors, minWidth, readOnly);
}
