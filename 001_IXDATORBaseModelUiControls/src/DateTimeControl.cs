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
        return ControlResult.None;
    }

    public void DrawSearchFilter(Gui gui, FieldDefinition field, object filter)
    {
        SearchFilterControls.DrawRangeFilter(gui, (RangeSearchFilter<DateTime>)filter,
            (g, value) => GuiControls.ParsedField(g, value,
                v => v.ToString(v.TimeOfDay == TimeSpan.Zero ? "yyyy-MM-dd" : "yyyy-MM-dd HH:mm",
                    System.Globalization.CultureInfo.InvariantCulture),
                (ReadOnlySpan<char> text, out DateTime v) => DateTime.TryParse(text,
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out v), [], minWidth: 120));
    }
}
