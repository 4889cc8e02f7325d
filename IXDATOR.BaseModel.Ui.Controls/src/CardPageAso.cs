/*
 * Lays out the field's referenced objects as wrapping cards, followed by an add card unless the
 * field is read-only. Clicking a card opens its object. An object chosen in the picker is linked
 * to this object in the session. The referenced ids are read into an arena scope that the using
 * ends with the call.
 */
using IXDATOR.BaseModel.Entities;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using IXDATOR.Ui.Host;
using RalnoNia;

namespace IXDATOR.BaseModel.Ui.Controls;

/// <summary>The referenced objects as a page of cards, each showing its name and opening its object on a click,
/// with a card that adds an object through the picker of the other entity.</summary>
internal class CardPageAso : IControl
{
    public ControlResult DrawControl(Gui gui, DbSession session, Guid objId, ControlContext context)
    {
        var field = (ReferenceField)context.Field;
        // aso is allocated in this scope's arena, so it is only used within this call.
        using var scope = session.Arena.Scope();
        var aso = session.GetAsoValues(objId, field.Id, scope.Arena);

        using var _ = gui.Node(Size.Expand(), Size.Fit).Gap(8).FlowX().Wrap().Enter();
        foreach (var other in aso)
        {
            // Keying the data scope by the referenced Guid's hash keeps each card's interactable
            // state apart from its siblings.
            using var __ = gui.EnterDataScope(other.GetHashCode());
            using (gui.Node(160, 72).Padding(10).Gap(6).Enter())
            {
                DrawCardBackground(gui);
                if (gui.CurrentNode.GetInteractable().OnClick())
                    ClientData.Open(other);
                // Objects not yet in the session are requested from the client data and show
                // "Loading..." in place of their name.
                if (session.TryGetObjFromGuid<RootEntity>(other, out var obj))
                {
                    gui.DrawIcon(field.OtherEntity.Icon, 16);
                    gui.DrawText(obj.DisplayName);
                }
                else
                {
                    ClientData.RequestObj(other);
                    gui.DrawText("Loading...");
                }
            }
        }

        // Read-only returns before the picker is fetched, so nothing can be linked.
        if (context.ReadOnly)
            return ControlResult.None;

        var picker = gui.GetPicker<RootEntity>();
        using (gui.Node(160, 72).ContentAlign(0.5f).Enter())
        {
            DrawCardBackground(gui);
            if (gui.CurrentNode.GetInteractable().OnClick())
                picker.Open(ClientData.Host.Pick(field.OtherEntity, _ => { }));
            gui.DrawIcon(Icons.Plus, 16);
        }

        // A picked object is linked, passing field.OtherId along, and the call returns Changed;
        // otherwise it returns None.
        if (!picker.TryGetPicked(out var picked))
            return ControlResult.None;
        session.LinkAso(objId, field.Id, picked.ObjId, field.OtherId);
        return ControlResult.Changed;
    }

    private static void DrawCardBackground(Gui gui)
        => gui.DrawSdBackgroundRect(cornerRadius: 4).SolidColor(Colors.White).Stroke(Colors.BorderGray, 1);
}
