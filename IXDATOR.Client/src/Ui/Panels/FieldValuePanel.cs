/*
 * Shows a large preview of one field of one object. Each frame it looks up the field definition by
 * id and lets that field type's default control draw the value for the stored object id.
 */
using IXDATOR.Client.Ui;
using IXDATOR.Data.Model;
using IXDATOR.Ui;
using RalnoNia;

namespace IXDATOR.Client.Ui.Panels;

internal class FieldValuePanel : IPanel
{
    private readonly ClientState _clientState;
    private readonly Guid _objId;
    private readonly Guid _fldId;

    public FieldValuePanel(ClientState clientState, Guid objId, Guid fldId)
    {
        _clientState = clientState;
        _objId = objId;
        _fldId = fldId;
    }

    public void DrawGui(Gui gui, bool focused)
    {
        var fld = _clientState.BaseSession.ModelCollection.GetById<FieldDefinition>(_fldId);
        fld.FieldType.DefaultControl.ControlInstance
            .DrawLargePreview(gui, _clientState.BaseSession, _objId, fld);
    }

    public string GetTitle()
    {
        return "TODO";
    }

    public string GetUri()
    {
        // The URI carries both the object id and the field id.
        return $"ixdator://fld/{_objId}/{_fldId}";
    }
}
