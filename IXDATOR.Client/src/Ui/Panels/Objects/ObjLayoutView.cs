using System.Numerics;
using System.Text.Json;
using IXDATOR.BaseModel.Entities;
using IXDATOR.Client.Session;
using IXDATOR.Data;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Data.Model;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using IXDATOR.Ui.Host;
using RalnoNia;

namespace IXDATOR.Client.Ui.Panels.Objects;

// One stored layout of an object, drawn as a grid of field controls. Its blocks and
// groups come from the layout's JSON data; a layout with none places every field of the
// entity with its default control. Edit mode works on a copy that is moved, resized and
// filled through EditLayout, and is written back to the layout by CommitLayout.
internal class ObjLayoutView {
    private const float RowHeight = 36;
    private const float CellGap = 8;

    private readonly RootEntity _rootEntity;
    private readonly ClientState _clientState;
    private readonly DbSession _dbSession;
    private readonly ObjDetailLayout.ObjDetailOptions _options;
    private ObjectLayout _layout;
    private EditLayout _view;
    private EditLayout? _editing;
    private LayoutPlan? _pending;
    private Vector2 _grab;
    private Guid? _focusField;
    private List<LayoutBlock> _shown = [];
    // How far each growing block's control, as last laid out, reaches below its rows.
    private readonly Dictionary<Guid, float> _grown = [];
    private float _reach;

    public ObjLayoutView(RootEntity rootEntity, ClientState clientState, DbSession dbSession,
        ObjDetailLayout.ObjDetailOptions options, ObjectLayout layout) {
        _rootEntity = rootEntity;
        _clientState = clientState;
        _dbSession = dbSession;
        _options = options;
        _layout = layout;
        _view = new EditLayout(ReadData());
    }

    public bool IsEditMode => _editing != null;

    private EditLayout Current => _editing ?? _view;

    private LayoutData ReadData() {
        var json = _layout.JsonData;
        if (!string.IsNullOrEmpty(json)) {
            var (data, ok) = JsonSerializer2.Deserialize<LayoutData>(json, JsonOptions.Compact);
            if (ok) return data;
        }
        var placed = new EditLayout(new LayoutData());
        foreach (var field in _rootEntity.GetEntityDefinition().GetAllFields()) Insert(placed, field);
        return placed.ToData();
    }

    // A field with its default control: half the width, or the full width and more rows when it grows.
    private static void Insert(EditLayout layout, IField field) {
        var choice = field.GetDefaultControl();
        var grows = choice.Control.Growable;
        layout.AutoInsert(grows ? layout.Columns : layout.Columns / 2, grows ? 4 : 1,
            new LayoutControl { FldId = field.Id, ControlId = choice.Control.Id, ControlData = choice.Data }, grows);
    }

    public void EnterEditMode() {
        _editing = new EditLayout(new LayoutData { Blocks = [.. _view.Blocks], Groups = [.. _view.Groups] });
    }

    public void CommitLayout() {
        if (_editing == null) return;
        _editing.SortReadingOrder();
        _layout.JsonData = JsonSerializer.Serialize(_editing.ToData(), JsonOptions.Compact);
        _view = _editing;
        _editing = null;
        _pending = null;
    }

    public void CancelEdit() {
        _editing = null;
        _pending = null;
    }

    // Each control of the layout may add to its tab, e.g. a count.
    public void CustomizeTab(Gui gui) {
        foreach (var block in _view.Blocks)
            if (TryResolve(block.LayoutControl, out var field, out var control))
                control.ControlInstance.CustomizeTab(gui, _dbSession, _rootEntity.ObjId, field);
    }

    // Focuses the field's control on the next draw, when this layout shows the field.
    public bool FocusField(Guid fieldId) {
        if (!_view.Blocks.Exists(x => x.LayoutControl.FldId == fieldId)) return false;
        _focusField = fieldId;
        return true;
    }

    // A widget draws the object rather than a field: its block has no field.
    private bool TryResolve(LayoutControl layoutControl, out IField field, out Control control) {
        field = null!;
        return _dbSession.ModelCollection.TryGetById(layoutControl.ControlId, out control)
            && (control.IsWidget || _dbSession.ModelCollection.TryGetById<IModelItem>(layoutControl.FldId, out var item)
                && item is IField f && (field = f) != null);
    }

    // Returns whether a control finished an edit that is to be saved. The layout scrolls within the room it is given.
    public bool Draw(Gui gui) {
        var layout = Current;
        var blocks = _pending?.Blocks ?? layout.Blocks;
        var groups = _pending?.Groups ?? layout.Groups;
        _shown = blocks;
        var rows = Math.Max(layout.RowCount(), _pending is { } p ? RowsOf(p) : 0) + (IsEditMode ? 1 : 0);
        using var scrollView = gui.EnterScrollView(gui.Node(Size.Expand()));
        // A field's label and input reach below its row: the rows take in how far the blocks reached in the last solve.
        var reach = _reach;
        _reach = 0;
        using var _ = gui.Node().Width(Size.Expand()).Height(Math.Max(reach, rows * (RowHeight + CellGap) - CellGap + Shift(int.MaxValue))).Enter();
        var area = gui.CurrentNode.Rect;
        var cell = new Vector2((area.Width - CellGap * (layout.Columns - 1)) / layout.Columns, RowHeight);
        // Each block and group has an id of its own, as a drag reorders them on the way. In edit mode the blocks are
        // drawn from the top row down: a block's handle row, label and input reach into the row below, and the block there,
        // drawn later, takes the press.
        foreach (var group in groups.ToArray())
            using (gui.EnterDataScope(group.Id.GetHashCode())) DrawGroup(gui, group, area, cell);
        var changed = false;
        foreach (var block in blocks.OrderBy(x => IsEditMode ? x.Row : 0).ToArray())
            using (gui.EnterDataScope(block.Id.GetHashCode())) changed |= DrawBlock(gui, block, area, cell);
        if (_editing != null && _pending == null) DrawAddButtons(gui, _editing, area, cell);
        _focusField = null;
        return changed;
    }

    private static int RowsOf(LayoutPlan plan) {
        var rows = 0;
        foreach (var block in plan.Blocks) rows = Math.Max(rows, block.Row + block.Height);
        foreach (var group in plan.Groups) rows = Math.Max(rows, group.Row + group.Height);
        return rows;
    }

    // The rows from this one down move below the growing blocks that end above it, by the most any grew at each end.
    private float Shift(int row) => _shown.Where(x => x.Row + x.Height <= row && _grown.ContainsKey(x.Id))
        .GroupBy(x => x.Row + x.Height).Sum(x => x.Max(b => _grown[b.Id]));

    // The row nearest a height in the rows, the room the growing blocks take above it left out.
    private int RowAt(float y) {
        var row = (int)MathF.Round(y / (RowHeight + CellGap));
        while (row > 0 && row * (RowHeight + CellGap) + Shift(row) - (RowHeight + CellGap) / 2 > y) row--;
        return row;
    }

    private LayoutNode Place(Gui gui, PgRect area, Vector2 cell, int row, int column, int width, int height) =>
        gui.Node().PositionRelativeToParent()
            .SelfOffset(column * (cell.X + CellGap), row * (cell.Y + CellGap) + Shift(row))
            .Width(width * cell.X + (width - 1) * CellGap)
            .Height(height * cell.Y + (height - 1) * CellGap);

    private void DrawGroup(Gui gui, LayoutGroup group, PgRect area, Vector2 cell) {
        using var _ = Place(gui, area, cell, group.Row, group.Column, group.Width, group.Height)
            .Height(group.Height * cell.Y + (group.Height - 1) * CellGap + Shift(group.Row + group.Height) - Shift(group.Row)).Enter();
        gui.DrawSdBackgroundRect(6).Stroke(Colors.BorderGray);
        using (gui.Node().Width(Size.Expand()).Height(22).PaddingX(8).FlowX().ContentAlignY(0.5f).Gap(6).Enter()) {
            gui.SetTextSize(12); gui.SetTextColor(Colors.Gray6);
            gui.DrawText(group.Name ?? "");
            if (_editing != null) {
                DragHandle(gui, group.Id, area, cell);
                if (gui.IconButton(Icons.Trash, new Tooltip("Remove group"), size: 18)) _editing.RemoveGroup(group.Id);
            }
        }
        if (_editing != null) ResizeHandle(gui, group.Id, area, cell);
    }

    private bool DrawBlock(Gui gui, LayoutBlock block, PgRect area, Vector2 cell) {
        if (!TryResolve(block.LayoutControl, out var field, out var control)) return false;
        var place = Place(gui, area, cell, block.Row, block.Column, block.Width, block.Height);
        var rowsHeight = block.Height * cell.Y + (block.Height - 1) * CellGap;
        // A growing block takes the height its control draws, when that is more than its rows.
        if (block.CanGrow) place.Height(Size.Fit).MinHeight(rowsHeight);
        using var _ = place.FlowY().Gap(4).Enter();
        if (block.CanGrow && gui.CurrentNode.Rect.Height > rowsHeight + 0.5f) _grown[block.Id] = gui.CurrentNode.Rect.Height - rowsHeight;
        else _grown.Remove(block.Id);
        _reach = Math.Max(_reach, gui.CurrentNode.ContentRect.Bottom - area.Top);
        // What the handle row (with the block's gap) and the label leave of the block's rows for the control.
        var room = rowsHeight - (_editing != null ? 20 + 4 : 0);
        if (_editing != null) {
            gui.DrawSdBackgroundRect(4).SolidColor(Colors.Gray13);
            using (gui.Node().Width(Size.Expand()).Height(20).FlowX().ContentAlignY(0.5f).Gap(6).Enter()) {
                DragHandle(gui, block.Id, area, cell);
                if (gui.IconButton(Icons.Trash, new Tooltip("Remove field"), size: 18)) _editing.RemoveLayoutBlock(block.Id);
                if (field != null) DrawControlChoice(gui, block, field, control);
            }
        }
        if (!control.DrawsOwnLabel && field != null) {
            var mandatory = _options.MarkMandatoryFields && field is FieldDefinition { IsMandatory: true };
            room -= gui.DrawFieldLabel(mandatory ? field.Name + " *" : field.Name).Rect.Height + 4;
        }
        var editing = _editing;
        var context = new ControlContext {
            AvailableHeight = Math.Max(0, room),
            Errors = _options.ShowErrors
                ? GuiControls.GetErrorsForFld(_dbSession.ErrorsByObject.GetValueOrDefault(_rootEntity.ObjId, []), _rootEntity.ObjId, field?.Id ?? Guid.Empty)
                : [],
            ControlData = block.LayoutControl.ControlData,
            IsEditMode = editing != null,
            ReadOnly = field is FieldDefinition { IsReadOnly: true } or FieldDefinition { IsComputed: true },
            Focus = _focusField == field?.Id,
            SaveControlData = editing == null ? null : data => editing.SetControlData(block.Id, data),
            EditControls = gui.CurrentNode,
            FieldOrNull = field,
        };
        var result = control.ControlInstance.DrawControl(gui, _dbSession, _rootEntity.ObjId, context);
        if (_editing != null) ResizeHandle(gui, block.Id, area, cell);
        return result is ControlResult.Saved or ControlResult.Changed or ControlResult.Dirty;
    }

    // The block's control among those that draw its field, its data left behind with the old control; and whether it grows.
    private void DrawControlChoice(Gui gui, LayoutBlock block, IField field, Control control) {
        var options = _dbSession.ModelCollection.GetAll<Control>()
            .Where(x => field is FieldDefinition f ? x.Supports(f.FieldType) : x.Supports((ReferenceField)field)).ToArray();
        var picked = gui.DropDown(control, options, x => x.Key, new GuiControls.DropDownOptions { MinWidth = 120 });
        if (picked.Changed && picked.Value != null && picked.Value != control)
            _editing!.ReplaceControl(block.Id, block.LayoutControl with { ControlId = picked.Value.Id, ControlData = null }, picked.Value.Growable);
        var grows = GuiControls.DrawLabeledCheckbox(gui, "Grows", block.CanGrow);
        if (grows.Changed) _editing!.SetCanGrow(block.Id, grows.Value);
    }

    // Dragging the handle moves the block or group; the others make way as the plan says,
    // and the plan is taken when the drag ends on a legal spot.
    private void DragHandle(Gui gui, Guid id, PgRect area, Vector2 cell) {
        var handle = gui.DrawIcon(Icons.ThreeDots, 14, Colors.Gray6);
        var actable = handle.GetInteractable();
        if (actable.OnHover()) gui.SetCursor(PgCursor.Move);
        var item = gui.CurrentNode.Parent.Rect;
        // The end is asked for every pass, as the library reports it at the release only where it was asked before.
        if (actable.OnDragEnd()) {
            if (_pending is { } plan) _editing!.Commit(plan);
            _pending = null;
        } else if (actable.OnDrag(out var drag)) {
            if (_pending == null) _grab = drag.DragStartPosition - new Vector2(item.Left, item.Top);
            var at = drag.CurrentDragPosition - _grab - new Vector2(area.Left, area.Top);
            _pending = _editing!.Plan(id, RowAt(at.Y), (int)MathF.Round(at.X / (cell.X + CellGap)));
        }
    }

    // The corner handle moves the right and bottom edges to the cell under the pointer.
    private void ResizeHandle(Gui gui, Guid id, PgRect area, Vector2 cell) {
        using var _ = gui.Node().Width(10).Height(10).PositionRelativeToParent(1, 1).SelfOffset(-10, -10).Enter();
        var actable = gui.CurrentNode.GetInteractable();
        if (actable.OnHover()) gui.SetCursor(PgCursor.Move);
        Drawing.DrawBackgroundRect(gui, Colors.Gray9);
        if (!actable.OnDrag(out var drag)) return;
        var column = (int)MathF.Round((drag.CurrentDragPosition.X - area.Left + CellGap) / (cell.X + CellGap));
        var row = RowAt(drag.CurrentDragPosition.Y - area.Top + CellGap);
        var groupIdx = _editing!.IndexOfGroup(id);
        if (groupIdx != -1) {
            if (_editing.ResizeGroup(groupIdx, Edge.Right | Edge.Bottom, column, row, out var group))
                _editing.SetGroup(groupIdx, group);
        } else if (_editing.Resize(id, Edge.Right | Edge.Bottom, column, row, out var block)) {
            _editing.Apply(block);
        }
    }

    // The entity's fields and the widgets not on the layout yet, each field with its default control, and a new group,
    // in the row kept free below the layout while editing.
    private void DrawAddButtons(Gui gui, EditLayout editing, PgRect area, Vector2 cell) {
        using var _ = Place(gui, area, cell, editing.RowCount(), 0, editing.Columns, 1).FlowX().Wrap().Gap(6).Enter();
        foreach (var field in _rootEntity.GetEntityDefinition().GetAllFields()) {
            if (editing.Blocks.Exists(x => x.LayoutControl.FldId == field.Id)) continue;
            if (gui.Button(field.Name, icon: Icons.Plus)) Insert(editing, field);
        }
        foreach (var widget in _dbSession.ModelCollection.GetAll<Control>().Where(x => x.IsWidget)) {
            if (editing.Blocks.Exists(x => x.LayoutControl.ControlId == widget.Id)) continue;
            if (gui.Button(widget.Key, icon: Icons.Plus))
                editing.AutoInsert(editing.Columns, 4, new LayoutControl { ControlId = widget.Id }, widget.Growable);
        }
        if (gui.Button("Group", icon: Icons.Plus)) editing.AutoInsertGroup(editing.Columns, 2, "Group");
    }
}
