/*
 * Edits a single-choice field: its stored value is an option Id, shown as a drop-down in forms and
 * as a popup in table cells, and written back through the session when the user picks another
 * option. The field-settings editor lets the user reorder options by dragging, rename, delete and
 * add them, collecting every edit into one working copy of the option array. Drag progress is kept
 * across frames in GUI storage, because each frame rebuilds the whole layout. When any edit
 * happened in a frame, the working copy is serialized into the caller's data string.
 */
using System.Numerics;
using IXDATOR.BaseModel.FieldTypes;
using IXDATOR.BaseModel.Values;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using RalnoNia;

namespace IXDATOR.BaseModel.Ui.Controls;

internal class EnumControl : IControl
{
    /// <summary>
    /// Per-frame drag progress, kept in GUI storage; an empty OptionId means no drag is active.
    /// </summary>
    private struct OptionDragState
    {
        public Guid OptionId;
        /// <summary>
        /// Index the row had when the drag began; the hover target is measured from here.
        /// </summary>
        public int StartIndex;
        /// <summary>
        /// Total vertical pointer movement since the drag began.
        /// </summary>
        public float DragDeltaY;
    }

    public ControlResult DrawControl(Gui gui, DbSession session, Guid objId, ControlContext context)
    {
        var field = (FieldDefinition)context.Field;
        var enumType = (EnumField)field.FieldTypeInstance;
        Guid enumVal;

        using (session.Arena.Scope())
        {
            // An Id that matches no option gives index -1, which is shown as no selection.
            enumVal = session.GetEnumFldValue(objId, context.Field.Id);
            int index = enumType.GetOptionIdxFromId(enumVal);
            var options = enumType.Options;
            var curOption = index != -1 ? options[index] : (EnumField.Option?)null;

            var ddResult = gui.ValueDropDown(
                curOption,
                options,
                static s => s.Name,
                new GuiControls.DropDownOptions {AllowNone = !field.IsMandatory, MinWidth = 0.0f, Readonly = context.ReadOnly});

            ddResult.LayoutNode.Width(Size.Expand());

            if (ddResult.Changed && !context.ReadOnly)
            {
                // Clearing the selection stores Guid.Empty as the value.
                session.SetEnumFldValue(objId, context.Field.Id, ddResult.Value?.Id ?? Guid.Empty);
                return ControlResult.Changed;
            }
        }

        return ControlResult.Unchanged;
    }

    public void DrawTableCell(Gui gui, DbSession session, Guid objId, FieldDefinition field, EditContext editContext)
    {
        var fieldEnum = (EnumField)field.FieldTypeInstance;

        using var arenaScope = session.Arena.Scope();
        var enumVal = session.GetEnumFldValue(objId, field.Id);
        int index = fieldEnum.GetOptionIdxFromId(enumVal);
        // Index -1 yields the default option; hasSelection below stops its name from being drawn.
        EnumField.Option option = fieldEnum.Options.GetOrDefault(index);

        var popup = gui.GetPopup();
        using (gui.Node(Size.Expand()).Enter())
        {
            var inter = gui.CurrentNode.GetInteractable();
            // Clicking anywhere in the cell opens the option list.
            if(inter.OnClick()) popup.Open();

            var hasSelection = index != -1;
            var result = gui.DropDownPopUp(popup, gui.CurrentNode, fieldEnum.Options, ref option, ref hasSelection, static s => s.Name);
            var hasChanged = result.Item1;
            if (hasSelection) gui.DrawText(option.Name);
            if (hasChanged)
            {
                session.SetEnumFldValue(objId, field.Id, option.Id);
                // Tells the surrounding table that a cell value was written this frame.
                editContext.HasChanged();
            }
        }
    }

    public bool DrawFieldTypeDataOptions(Gui gui, FieldDefinition field, ref string data, bool readOnly)
    {
        // Working copy of the options; null means nothing changed yet.
        var enumType = (EnumField)field.FieldTypeInstance;
        var options = enumType.Options;
        // Each edit below starts from work when it is set, otherwise from options, so several
        // edits in one frame build on each other.
        EnumField.Option[] work = null;

        using (gui.ControlGrouping("Options").Enter())
        {
            using (gui.Node().Width(Size.Expand()).Gap(5).PaddingY(7).Enter())
            {
                ref var drag = ref gui.Storage.GetStruct<OptionDragState>();

                for (int i = 0; i < options.Length; i++)
                {
                    var option = options[i];
                    // Row state is keyed by the option Id, not its position, so it stays with the
                    // option when rows are reordered.
                    using var guard = gui.EnterDataScope(option.Id.GetHashCode());
                    using (gui.Node().Width(Size.Expand()).FlowX().Gap(0).PaddingX(7).ContentAlignY(0.5f).Enter())
                    {
                        var node = gui.CurrentNode;
                        // Distance from one row to the next, the row height plus the gap of 5,
                        // used to turn drag distance into a row count; it is at least 1 so the
                        // division below never divides by zero.
                        float itemOffset = MathF.Max(node.Rect.Height + 5, 1);
                        bool anyDragging = drag.OptionId != Guid.Empty;
                        bool isDragging = drag.OptionId == option.Id;

                        if (anyDragging) gui.SetCursor(PgCursor.Move);

                        gui.AnimateNode(node, !isDragging, 22f);

                        if (isDragging)
                        {
                            // Once the option has been moved to a new index, its layout slot
                            // shifts by (i - StartIndex) rows, so that shift is subtracted to keep
                            // it under the pointer. Example: StartIndex 1, drag 60, itemOffset 30:
                            // it is moved to index 3 and the offset is 60 - 2 * 30 = 0.
                            float dragOffsetRaw = drag.DragDeltaY - (i - drag.StartIndex) * itemOffset;
                            // The offset is clamped so the dragged row stays within its parent's
                            // bounds.
                            float dragClampMin = MathF.Max(dragOffsetRaw, node.Parent.Rect.Top - node.Rect.Top);
                            float dragClamped = MathF.Min(dragClampMin, node.Parent.Rect.Bottom - node.Rect.Bottom);
                            gui.SetLocalTranslation(new Vector2(0, dragClamped));
                            // Raises the dragged row above its neighbours so it is drawn over
                            // them.
                            gui.SetZIndex(gui.State.ZIndex + 1);
                        }

                        var inter = node.GetInteractable().IgnorePropagation();
                        if (isDragging || (inter.OnHover() && !anyDragging))
                            gui.DrawSdBackgroundRect().SolidColor(Colors.Gray13);

                        if (!readOnly)
                        {
                            using (gui.Node(20, 20).ContentAlign(0.5f).Enter())
                            {
                                // Always-visible drag handle
                                var dragInter = gui.CurrentNode.GetInteractable();
                                if (dragInter.OnHover() || dragInter.IsDragging() || isDragging)
                                    gui.SetCursor(PgCursor.Move);

                                if (dragInter.OnDragStart())
                                {
                                    drag.OptionId = option.Id;
                                    drag.StartIndex = i;
                                    drag.DragDeltaY = 0;
                                    anyDragging = true;
                                    isDragging = true;
                                }

                                if (drag.OptionId == option.Id && dragInter.OnDrag(out var dragData))
                                {
                                    drag.DragDeltaY = dragData.AccumulatedDragDelta.Y;
                                    // Target index is the start index plus the drag distance in
                                    // rows, rounded and clamped to the list. Example: start 0,
                                    // drag 35, itemOffset 30 gives 0 + round(1.17) = 1.
                                    int hoverIndex = Math.Clamp(
                                        drag.StartIndex + (int)MathF.Round(drag.DragDeltaY / itemOffset),
                                        0, options.Length - 1);
                                    if (hoverIndex != i)
                                    {
                                        // The option is moved by Id: it is removed and reinserted
                                        // at the target index, so the other options keep their
                                        // order.
                                        var list = new List<EnumField.Option>(work ?? options);
                                        list.RemoveAll(x => x.Id == option.Id);
                                        list.Insert(hoverIndex, option);
                                        work = list.ToArray();
                                    }
                                }

                                if (dragInter.OnDragEnd())
                                    drag = default;
                                gui.DrawIcon(Icons.Sort, 16);
                            }
                        }

                        var fieldNameInput = gui.TextInput(option.Name, new()
                        {
                            DontDrawBorderWhenNotFocused = true,
                            Readonly = readOnly
                        });
                        fieldNameInput.LayoutNode.Width(Size.Expand());
                        if (fieldNameInput.Changed)
                        {
                            // Option is a value type, so a copy is renamed and stored back at the
                            // option's current position in the working array.
                            work ??= (EnumField.Option[])options.Clone();
                            int workIndex = Array.FindIndex(work, x => x.Id == option.Id);
                            var renamed = option;
                            renamed.Name = fieldNameInput.Value;
                            work[workIndex] = renamed;
                        }

                        if (!readOnly)
                        {
                            // Always-layout delete button (transparent when hidden)
                            using (gui.Node(20, 20).ContentAlign(0.5f).Enter())
                            {
                                var delInter = gui.CurrentNode.GetInteractable();
                                // The delete button keeps its space in every row but is drawn and
                                // clickable only on the hovered or dragged row.
                                if (isDragging || (inter.OnHover() && !anyDragging))
                                {
                                    if (delInter.OnHover()) gui.DrawSdBackgroundRect(5f).SolidColor(Colors.Gray12);
                                    gui.DrawIcon(Icons.Cross, 10);

                                    if (delInter.OnClick())
                                        work = Array.FindAll(work ?? options, x => x.Id != option.Id);
                                }
                            }
                        }
                    }
                }

                // Draws the outline one level above the dragged row so it stays visible during a
                // drag.
                gui.SetZIndex(gui.State.ZIndex + 2);
                gui.DrawSdBackgroundRect(5f).Stroke(Colors.BorderGray, 0.5f);
            }

            if (!readOnly)
            {
                // Add option button
                if (gui.Button("Add option"))
                {
                    var src = work ?? options;
                    int k = 0;
                    var newOptions = new EnumField.Option[1 + src.Length];
                    var span = new ReadOnlySpan<EnumField.Option>(src);
                    // Copies the existing options into the front of an array one longer; k ends at
                    // the old length, which is where the new option goes. Example: 3 options give
                    // a 4-slot array with the new entry at index 3.
                    span.CopyTo(newOptions.AsSpan()[k..(k += span.Length)]);
                    // A new option starts with an empty name and a fresh Id.
                    newOptions[k] = new EnumField.Option { Name = "", Id = Guid.NewGuid() };
                    work = newOptions;
                }
            }
        }

        // Returns false and leaves data untouched when nothing was edited this frame.
        if (work == null) return false;
        data = EnumField.SerializeOptions(work);
        return true;
    }
}
