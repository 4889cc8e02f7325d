/*
 * Contract for a field control. Only DrawControl is required, and the other members have defaults
 * that draw nothing or return false, apart from DrawSearchFilter.
 */
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Ui.Controls;
using RalnoNia;

namespace IXDATOR.Ui;

public interface IControl
{
    ControlResult DrawControl(Gui gui, DbSession session, Guid objId, ControlContext context);

    public bool DrawDataOptions(Gui gui, IField field, ref string? data, bool readOnly)
        => false;

    public void CustomizeTab(Gui gui, DbSession session, Guid objId, IField field)
    {
    }

    public void DrawTableCell(Gui gui, DbSession session, Guid objId, FieldDefinition field, EditContext editContext)
    {
    }

    /// <summary>Optional. Returns whether anything was drawn.</summary>
    public bool DrawLargePreview(Gui gui, DbSession session, Guid objId, FieldDefinition field)
        => false;

    public bool DrawFieldTypeDataOptions(Gui gui, FieldDefinition field, ref string? data, bool readOnly)
        => false;

    /// <summary>
    /// By default only a StringSearchFilter gets an editor; any other filter type draws nothing
    /// unless a control overrides this.
    /// </summary>
    public void DrawSearchFilter(Gui gui, FieldDefinition field, object filter)
    {
        if (filter is StringSearchFilter sf)
            SearchFilterControls.DrawStringFilter(gui, sf);
    }
}
