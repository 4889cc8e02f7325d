/*
 * Edits a multi-reference field as a focusable box of chips, one per referenced object. When
 * editable, each chip has a remove cross and the box ends with a plus button that opens the other
 * entity's picker. Removals unlink and picks link through the session, and either makes the result
 * Changed. DrawChip is shared with other controls: it draws one chip, requests an unloaded object
 * from the client data, and reports whether its cross was clicked.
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

internal class ChipAso : IControl
{
    public ControlResult DrawControl(Gui gui, DbSession session, Guid objId, ControlContext context)
    {
        using var scope = session.Arena.Scope();

        var reference = (ReferenceField)context.Field;
        var aso = session.GetAsoValues(objId, context.Field.Id, scope.Arena);

        using var _ = gui.Node(Size.Expand(), Size.Fit)
            .MinHeight(29)
            .Padding((Padding)9, 5)
            .Gap(4)
            .FlowX()
            .Wrap()
            .Enter();

        // Focus comes from a pointer down on the box. Focus enables F2 and switches the border
        // from the 1px gray stroke to a 2px blue one.
        var interactable = gui.CurrentNode.GetInteractable()
            .MakeFocusable(Interactions.PointerDown);
        var bgBuilder = gui.DrawSdBackgroundRect(cornerRadius:4)
            .SolidColor(Colors.White);
        // F2 counts only when the field is editable and the box is focused; it then acts like a
        // click on the plus button.
        var keyPress = !context.ReadOnly && interactable.HasFocus()
            && interactable.OnKeyDown(Key.F2);
        if (interactable.HasFocus())
        {
            bgBuilder.Stroke(Colors.Blue, 2);
        } else {
            bgBuilder.Stroke(Colors.BorderGray, 1);
        }

        // clip chip
        gui.SetClipRect(gui.CurrentNode.Rect);
        var changed = false;
        // Each chip whose cross was clicked is unlinked at once. Several removals plus a pick in
        // one call still yield a single Changed.
        for (int i = 0; i < aso.Length; i++)
        {
            var removed = DrawChip(gui, session, aso[i], !context.ReadOnly);
            if (removed)
            {
                session.UnlinkAso(objId, context.Field.Id, aso[i], reference.OtherId);
                changed = true;
            }
        }

        var picker = gui.GetPicker<RootEntity>();
        if (!context.ReadOnly)
        {
            if (gui.IconButton(Icons.Plus, new Tooltip("Add object"), 16) || (keyPress))
            {
                picker.Open(
                    ClientData.Host.Pick(reference.OtherEntity, 
                    (_) => {}
                ));
            }
        }

        // A pick is linked whichever way the picker was opened, by the button or by F2.
        if (picker.TryGetPicked(out var newObj))
        {
            session.LinkAso(objId, context.Field.Id, newObj.ObjId, reference.OtherId);
            changed = true;
        }

        return changed ? ControlResult.Changed : ControlResult.None;
    }

    internal static bool DrawChip(Gui gui, DbSession session, Guid objId, bool removable = false)
    {
        bool result = false;
        bool objRef = true;
        // obj is only read when objRef is true; otherwise the chip shows "Loading..." while the
        // object is requested.
        if (!session.TryGetObjFromGuid<RootEntity>(objId, out var obj)) {
            objRef = false;
            ClientData.RequestObj(objId);
        }

        using var _ = gui.Node(Size.Fit, 20)
            .Gap(2)
            .PaddingLeft(8)
            .PaddingRight((Padding)(removable ? 3 : 8))
            .ContentAlignY(0.5f)
            .FlowX()
            .Enter();

        gui.DrawSdBackgroundRect(cornerRadius:3)
            .SolidColor(Colors.Blue12)
            .Stroke(Colors.Blue9);
        gui.SetTextSize(12);
        gui.SetTextColor(Colors.Blue2);
        gui.DrawText(objRef ? obj.DisplayName : "Loading...");
        // Without removable no cross is drawn, so the chip can never report a removal.
        if (!removable)
            return false;
        using var _1 = gui.Node(14, 14).ContentAlign(.5f).Enter();
        var interactable = gui.CurrentNode.GetInteractable();
        if (interactable.OnClick(MouseButtons.Left))
            result = true;
        // The hover circle has radius 7, filling the 14x14 cross node.
        if (interactable.OnHover())
        {
            gui.DrawSdCircle(gui.CurrentNode.Rect.Center, 7)
                .SolidColor(Colors.Blue9);
        }

        Icons.DrawCross(gui, gui.CurrentNode.Rect.Center, 6, 1.2f, Colors.Blue3);

        return result;
    }
}
