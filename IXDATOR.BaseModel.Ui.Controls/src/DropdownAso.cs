/*
 * Edits a single reference. The box shows the current object as a chip drawn by ChipAso.DrawChip.
 * A click on the box opens the picker, and removing the chip or picking an object sets the single
 * reference in the session.
 */
using IXDATOR.BaseModel.Entities;
using IXDATOR.BaseModel.Values;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using IXDATOR.Ui.Host;
using RalnoNia;
using static IXDATOR.BaseModel.Ui.Controls.ChipAso;

namespace IXDATOR.BaseModel.Ui.Controls;

/// <summary>A single reference in a dropdown box: the chosen object as a chip, removable, and the box opening the
/// picker of the other entity to choose another.</summary>
internal class DropdownAso : IControl
{
    public ControlResult DrawControl(Gui gui, DbSession session, Guid objId, ControlContext context)
    {
        var field = (ReferenceField)context.Field;
        var current = session.GetSingleAsoValue(objId, field.Id);

        using var _ = gui.Node(Size.Expand(), 29).Padding((Padding)9, 5).Gap(4).FlowX().ContentAlignY(0.5f).Enter();
        var box = gui.CurrentNode.GetInteractable();
        gui.DrawSdBackgroundRect(cornerRadius: 4).SolidColor(Colors.White).Stroke(Colors.BorderGray, 1);

        var result = ControlResult.None;
        // Clicking the chip's cross clears the reference by passing null. The picker is still
        // checked below, so a pick in the same call overwrites that.
        if (current != null && DrawChip(gui, session, current.Value, !context.ReadOnly))
        {
            session.SetSingleAso(objId, field.Id, null, field.OtherId);
            result = ControlResult.Changed;
        }

        // The empty expanding node acts as a spacer, pushing the chevron to the right end of the
        // box.
        using (gui.Node(Size.Expand(), Size.Fit).Enter()) ;
        gui.DrawIcon(Icons.ChevronDown, 12);

        var picker = gui.GetPicker<RootEntity>();
        // The click comes from the box interactable taken before any children were drawn;
        // read-only boxes never open the picker.
        if (!context.ReadOnly && box.OnClick())
            picker.Open(ClientData.Host.Pick(field.OtherEntity, _ => { }));
        if (picker.TryGetPicked(out var picked))
        {
            session.SetSingleAso(objId, field.Id, picked.ObjId, field.OtherId);
            result = ControlResult.Changed;
        }

        return result;
    }
}
