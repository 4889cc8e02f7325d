/*
 * Edits a field holding a list of text tags, shown as chips inside a bordered, focusable box that
 * wraps onto new lines. Each chip's cross button removes that tag. The plus button, or Space while
 * the box has focus, opens a text picker, and the picked text is appended. DrawChip draws one chip
 * for both the editor and the table cell, and reports whether its cross was clicked. Every change
 * is written straight to the session and reported as Saved.
 */
using System;
using System.Linq;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using IXDATOR.Ui.Host;
using RalnoNia;

namespace IXDATOR.BaseModel.Ui.Controls;

internal class TagsControl : IControl
{
    public ControlResult DrawControl(Gui gui, DbSession session, Guid objId, ControlContext context)
    {
        var fld = context.Field.Id;

        var value = Values.BuiltInValueAccessors.GetTagsFldValue(session, objId, fld);

        var hasChanged = false;

        using (gui.Node(Size.Expand(), Size.Fit).MinHeight(29).Padding(9, 5).FlowX().Gap(4).Wrap().Enter())
        {
            var wrapPref = WordWrap.Word;
            gui.SetWordWrap(ref wrapPref);


            var interactable = gui.CurrentNode.GetInteractable().MakeFocusable(Interactions.PointerDown, FocusReason.Interact);
            var container = gui.DrawSdBackgroundRect(4).SolidColor(Colors.White);
            if (interactable.HasFocus())
            {
                container.Stroke(Colors.Blue, 2);
            }
            else
            {
                container.Stroke(Colors.BorderGray);
            }

            // Clipping to the box keeps chips and the button from drawing outside its border.
            gui.SetClipRect(gui.CurrentNode.Rect);

            // A Space press counts only when editing is allowed and the box holds focus. It is
            // read before the chips are drawn.
            var pickerKeyDown = !context.ReadOnly && interactable.HasFocus() &&
                                interactable.OnKeyDown(Key.Space);

            for (int i = 0; i < value.Length; i++)
            {
                if (DrawChip(gui, value[i], removable: !context.ReadOnly))
                {
                    // Removal filters by index from the array read at the start. Clicking the
                    // cross on chip 1 of [a, b, c] writes [a, c], and later chips in this pass are
                    // still drawn from the old array.
                    Values.BuiltInValueAccessors.SetTagsFldValue(session, objId, fld,
                        value.Where((_, idx) => idx != i).ToArray());
                    hasChanged = true;
                }
            }

            var picker = gui.GetPicker<string>();

            if (!context.ReadOnly)
            {
                if (GuiControls.IconButton(gui, Icons.Plus, "Add tag") || pickerKeyDown)
                {
                    picker.Open(ClientData.Host.GiveText("Add tag"));
                }
            }

            if (picker.TryGetPicked(out var pickedTag))
            {
                // A null pick is ignored. A tag equal to one already present is appended again,
                // since no check is made.
                if (pickedTag != null)
                {
                    value = [.. value, pickedTag];
                    Values.BuiltInValueAccessors.SetTagsFldValue(session, objId, fld, value);
                    hasChanged = true;
                }
            }
        }

        return hasChanged ? ControlResult.Saved : ControlResult.Handled;
    }

    public void DrawTableCell(Gui gui, DbSession session, Guid objId, FieldDefinition field,
        EditContext editContext)
    {
        using (gui.Node(Size.Expand()).FlowX().Gap(4).ContentAlignY(0.5f).Enter())
        {
            var value = Values.BuiltInValueAccessors.GetTagsFldValue(session, objId, field.Id);
            foreach (var tag in value)
            {
                DrawChip(gui, tag);
            }
        }
    }

    /// <summary>
    /// The node gets a right padding of 3 instead of 8 when removable, with the 14x14 cross node
    /// sitting on that side. Returns true only on the pass where the cross is left-clicked.
    /// </summary>
    private static bool DrawChip(Gui gui, string tag, bool removable = false)
    {
        var remove = false;
        using (gui.Node(Size.Fit, 20).PaddingLeft(8).PaddingRight(removable ? 3 : 8).FlowX().Gap(2)
                   .ContentAlignY(0.5f).Enter())
        {
            gui.DrawSdBackgroundRect(3)
                .SolidColor(Colors.Blue12)
                .Stroke(Colors.Blue9);

            gui.SetTextSize(12);
            gui.SetTextColor(Colors.Blue2);
            gui.DrawText(tag);

            // Returning here still exits the chip node through the using block.
            if (!removable) return false;

            using (gui.Node(14, 14).ContentAlign(0.5f).Enter())
            {
                var interactable = gui.CurrentNode.GetInteractable();
                if (interactable.OnClick(MouseButtons.Left)) remove = true;

                if (interactable.OnHover())
                {
                    gui.DrawSdCircle(gui.CurrentNode.Rect.Center, 7).SolidColor(Colors.Blue9);
                }

                Icons.DrawCross(gui, gui.CurrentNode.Rect.Center, 6, 1.2f, Colors.Blue3);
            }
        }

        return remove;
    }
}
