/*
 * Renders the detail view of one root entity: a header of breadcrumb, identity, meta and tab rows,
 * followed by the view of the active layout. The constructor loads the entity's detail layouts and
 * builds one ObjLayoutView per layout, so _layouts and _views are parallel lists that must stay
 * index-aligned through adds, removals and drag swaps, with activeTab indexing both. Breadcrumbs
 * arrive asynchronously and stay null until then. Edit, save and cancel are deferred with
 * RunAfterFrame, so mode changes apply after the current frame has been drawn.
 */
#region

using IXDATOR.BaseModel.Entities;
using RalnoNia;
using IXDATOR.Client.Session;
using IXDATOR.Client.Ui.Overlays;
using IXDATOR.Data.DatabaseLayer;
using IXDATOR.Ui;
using IXDATOR.Ui.Controls;
using IXDATOR.Ui.Host;
using Gui = RalnoNia.Gui;

#endregion

namespace IXDATOR.Client.Ui.Panels.Objects;

// The object detail view: a header with breadcrumbs, meta data and a tab strip
// of the entity's detail layouts, which can be reordered and edited.
internal partial class ObjDetailLayout {
    /// <summary>
    /// These flags are handed unchanged to every ObjLayoutView built here, in the constructor and
    /// in AddLayout.
    /// </summary>
    public struct ObjDetailOptions {
        public bool MarkMandatoryFields;
        public bool ShowErrors;
        public bool EditingPossible;
    }

    /// <summary>
    /// Passed as the command context's pin scope by HeaderCommandContext.
    /// </summary>
    private const string PinScope = "ObjHeader";
    private const string StubRecordPosition = "3 of 47";

    private readonly RootEntity _rootEntity;
    private readonly ClientState _clientState;
    private readonly DbSession _dbSession;
    private readonly ObjDetailOptions _objDetailOptions;
    /// <summary>
    /// Parallel to _layouts: _views[i] always renders _layouts[i], so every insert, removal or swap
    /// on one list is mirrored on the other.
    /// </summary>
    private readonly List<ObjLayoutView> _views = [];
    private readonly List<ObjectLayout> _layouts;
    /// <summary>
    /// Tracks a tab drag keyed by layout ObjId; DrawSystemTabs reads its Dragged, Rect and Dropped
    /// state after all tabs are drawn.
    /// </summary>
    private DragReorder<Guid> _reorder;
    private bool _isEditMode;
    /// <summary>
    /// Stays null until the async lookup finishes, and also when the server returns no breadcrumbs.
    /// </summary>
    public RootEntity[] _breadcrumbs;
    /// <summary>
    /// Index into both _layouts and _views; ActiveView needs at least one layout to exist.
    /// </summary>
    private int activeTab;

    public ObjDetailLayout(RootEntity rootEntity, ClientState clientState, DbSession dbSession,
        ObjDetailOptions objDetailOptions) {
        _rootEntity = rootEntity;
        _clientState = clientState;
        _dbSession = dbSession;
        _objDetailOptions = objDetailOptions;
        // ToList makes a private list that this view reorders, extends and shrinks.
        _layouts = clientState.LayoutManager.GetLayouts(rootEntity.GetEntityDefinition(), ObjectLayout.KindEnum.Detail).ToList();
        foreach (var layout in _layouts) {
            _views.Add(new ObjLayoutView(rootEntity, clientState, dbSession, objDetailOptions, layout));
        }
        // The result is assigned from inside the async task; until then the breadcrumb row draws
        // empty at its fixed height.
        ClientData.RunAsync(async () => {
            var breadcrumbs = await clientState.ServerProcedures.GetBreadcrumbsForObj(rootEntity.ObjId);
            if (breadcrumbs.Length > 0)
                _breadcrumbs = breadcrumbs.Select(x => dbSession.GetObjFromGuid<RootEntity>(x).Value).ToArray();
        });
    }

    /// <summary>
    /// An empty prompt starts the name; a null answer means the prompt was cancelled and nothing is
    /// created.
    /// </summary>
    private void AddLayout() {
        ClientData.RunAsync(async () => {
            var name = await Prompts.GiveText(_clientState, "Name the new tab", "");
            if (name == null) return;
            var layout = _clientState.LayoutManager.CreateLayout(_rootEntity.GetEntityDefinition(), ObjectLayout.KindEnum.Detail, name, 0);
            var view = new ObjLayoutView(_rootEntity, _clientState, _dbSession, _objDetailOptions, layout);
            // A tab added while editing enters edit mode like its editable siblings. With three
            // tabs it is appended at index 3 in both lists and activeTab becomes 3.
            if (_isEditMode && _clientState.LayoutManager.IsEditable(layout)) view.EnterEditMode();
            _layouts.Add(layout);
            _views.Add(view);
            activeTab = _layouts.Count - 1;
        });
    }

    private void RenameLayout(int index) {
        // The layout object is fetched before the await, so the rename hits that layout even if
        // the tabs are reordered while the prompt is open.
        var layout = _layouts[index];
        ClientData.RunAsync(async () => {
            var name = await Prompts.GiveText(_clientState, "Rename tab", layout.Name);
            if (name == null) return;
            layout.Name = name;
            Saver.StartSave(_clientState.ConfigSession, _clientState);
        });
    }

    private void RemoveLayout(int index) {
        _clientState.ConfigSession.DeleteObj(_layouts[index].ObjId);
        Saver.StartSave(_clientState.ConfigSession, _clientState);
        _layouts.RemoveAt(index);
        _views.RemoveAt(index);
        // Keeps the same tab selected when an earlier one is removed. With tabs 0 to 3 and
        // activeTab 2, removing tab 0 gives 1; removing tab 3 while it is active leaves 3, which
        // the clamp turns into 2.
        if (index < activeTab) activeTab--;
        activeTab = Math.Clamp(activeTab, 0, _layouts.Count - 1);
    }

    public bool Draw(Gui gui) {
        DrawHeader(gui);
        // Returns whatever the active layout view's Draw returns.
        return ActiveView.Draw(gui);
    }

    private void EnterEditMode() {
        _isEditMode = true;
        // Only editable layouts are edited live.
        for (int i = 0; i < _views.Count; i++)
            if (_clientState.LayoutManager.IsEditable(_layouts[i]))
                _views[i].EnterEditMode();
    }

    private void SaveLayouts() {
        // Each view commits its own edits before the tab order is stored.
        foreach (var view in _views) view.CommitLayout();
        _clientState.LayoutManager.StoreOrder(_layouts);
        _isEditMode = false;
    }

    private void CancelEdits() {
        // Only view edits are rolled back; a tab order was already stored when its drag ended.
        foreach (var view in _views) view.CancelEdit();
        _isEditMode = false;
    }

    private ObjLayoutView ActiveView => _views[activeTab];

    // The object header, top to bottom: breadcrumb row, identity row, meta row,
    // tab bar, and a divider closing the header.
    private void DrawHeader(Gui gui) {
        // The header fills the width; the final one-pixel node draws the divider under the tab
        // bar.
        using var _ = gui.Node().Width(Size.Expand()).Enter();
        DrawBreadcrumbRow(gui);
        DrawIdentityRow(gui);
        DrawMetaRow(gui);
        DrawSystemTabs(gui);
        using var __ = gui.Node().Width(Size.Expand()).Height(1).Enter();
        Drawing.DrawBackgroundRect(gui, Colors.Gray11);
    }

    // The object's breadcrumbs, each opening its object on click.
    private void DrawBreadcrumbRow(Gui gui) {
        // The row is laid out before the null check so the header keeps its height while
        // breadcrumbs load.
        using var _ = gui.Node().Height(25).Width(Size.Expand()).PaddingX(16).FlowX().ContentAlignY(0.5f).Enter();
        if (_breadcrumbs == null) return;
        gui.SetTextSize(12); gui.SetTextColor(Colors.Gray6);
        Icons.DrawIcon(gui, Icons.Home, 12);
        foreach (var crumb in _breadcrumbs) {
            using (gui.Node().Padding(5, 3).Enter()) {
                var i = gui.CurrentNode.GetInteractable();
                if (i.OnHover()) gui.DrawSdBackgroundRect(5).SolidColor(Colors.Gray12);
                // The mode reported by the open click is handed to the workspace as the open mode.
                if (i.OnOpenClick(gui, out var mode)) _clientState.Workspace.Open(crumb, new OpenOptions { Mode = mode });
                gui.DrawText(crumb.DisplayName);
            }
            // A chevron goes between crumbs, so none follows the last one.
            if (crumb != _breadcrumbs.Last()) DrawCrumbSeparator(gui);
        }
    }

    private void DrawCrumbSeparator(Gui gui) {
        using var _ = gui.Node().Enter();
        gui.SetTextColor(Colors.Gray8);
        Icons.DrawIcon(gui, Icons.ChevronRight, 9);
    }

    // The record's place in the entity's record set, flanked by previous/next.
    // There is no record navigation yet, so it shows a stand-in.
    private void DrawRecordNav(Gui gui) {
        // A bordered box, 24 high, holding the left arrow, the position text and the right arrow.
        using var _ = gui.Node().Width(Size.Fit).MinWidth(24).Height(24).FlowX().ContentAlignY(0.5f).Enter();
        gui.DrawSdBackgroundRect(4).Stroke(Colors.BorderGray);
        DrawRecordNavArrow(gui, Icons.ChevronLeft);
        using (gui.Node().Width(Size.Fit).MinWidth(24).PaddingX(4).FlowX().ContentAlign(0.5f).Enter()) {
            gui.SetTextSize(12); gui.SetTextColor(Colors.Gray6);
            gui.DrawText(StubRecordPosition);
        }
        DrawRecordNavArrow(gui, Icons.ChevronRight);
    }

    private void DrawRecordNavArrow(Gui gui, string icon) {
        using var _ = gui.Node().Width(24).Height(24).ContentAlign(0.5f).Enter();
        // The arrows react to hover only.
        if (gui.CurrentNode.GetInteractable().OnHover()) Drawing.DrawBackgroundRect(gui, Colors.Gray13);
        gui.SetTextColor(Colors.Gray4);
        Icons.DrawIcon(gui, icon, 11);
    }

    private void DrawHeaderActions(Gui gui) {
        // Edit mode shows Save and Cancel; otherwise a single Edit button. Each action is deferred
        // to the end of the frame.
        if (_isEditMode) {
            if (gui.Button("Save Layout", true))
                _clientState.ManagedGui.RunAfterFrame(SaveLayouts);
            if (gui.Button("Cancel"))
                _clientState.ManagedGui.RunAfterFrame(CancelEdits);
        } else if (gui.Button("Edit layout", icon: Icons.Edit))
            _clientState.ManagedGui.RunAfterFrame(EnterEditMode);
        DrawPinnedActions(gui);
        if (gui.IconButton(Icons.ThreeDots))
            gui.OpenContextMenu(_ => { });
    }

    private CommandContext HeaderCommandContext() => new() { PinScope = PinScope };

    private void DrawMetaRow(Gui gui) {
        using var _ = gui.Node().Width(Size.Expand()).Height(28).PaddingLeft(60).PaddingRight(16)
            .PaddingTop(6).PaddingBottom(8).FlowX().ContentAlignY(0.5f).Gap(18).Enter();
        gui.SetTextSize(12); gui.SetTextColor(Colors.Gray7);
        // A record never edited shows only the creation stamp.
        if (_rootEntity.CreatedAt != _rootEntity.UpdatedAt) {
            DrawMetaEntry(gui, "Modified ",
                $"{_rootEntity.UpdatedAt:dd MMM yyyy} by {_rootEntity.UpdatedBy.Name}");
            DrawMetaSeparator(gui);
        }
        DrawMetaEntry(gui, "Created ", $"{_rootEntity.CreatedAt:dd MMM yyyy}");
    }

    // A label followed by its value in a darker text color.
    private void DrawMetaEntry(Gui gui, string label, string value) {
        using var _ = gui.Node().FlowX().ContentAlignY(0.5f).Gap(4).Enter();
        gui.DrawText(label);
        using (gui.Node().Enter()) {
            gui.SetTextColor(Colors.Gray4);
            gui.DrawText(value);
        }
    }

    private void DrawMetaSeparator(Gui gui) {
        using var _ = gui.Node().Width(1).Height(11).Enter();
        Drawing.DrawBackgroundRect(gui, Colors.Gray11);
    }

    // The tab strip of the layouts, with a plus to add one while editing.
    private void DrawSystemTabs(Gui gui) {
        using var _ = gui.Node().Width(Size.Expand()).Height(32).PaddingX(16).FlowX().ContentAlignY(0.5f).Gap(2).Enter();
        var barRect = gui.CurrentNode.ComputeInnerRect();
        // One target rect per layout, in current tab order, for the swap test below.
        var targetRects = gui.Storage.Scratch.PushArray<PgRect>(_layouts.Count);
        for (int i = 0; i < _layouts.Count; i++) {
            // Keying the scope by layout ObjId lets each tab's interaction state follow its layout
            // across swaps instead of staying at a position.
            using var _dataScope = gui.EnterDataScope(_layouts[i].ObjId.GetHashCode());
            targetRects[i] = DrawTab(gui, i, barRect);
        }
        if (_reorder.Dragged is { } dragged) {
            var index = _layouts.FindIndex(x => x.ObjId == dragged);
            // TrySwap changes _layouts; _views is swapped to match and activeTab follows its tab.
            // With tabs A,B,C and A active, dragging A onto B gives index 0, target 1, and
            // activeTab becomes 1, still A.
            if (DragReorder.TrySwap(_layouts, index, _reorder.Rect, targetRects.AsSpan(), out var target)) {
                (_views[index], _views[target]) = (_views[target], _views[index]);
                if (activeTab == index) activeTab = target;
                else if (activeTab == target) activeTab = index;
            }
        }
        if (_reorder.Dropped) {
            // Cleared at once so the order is stored only on the frame of the drop.
            _reorder.Dropped = false;
            _clientState.LayoutManager.StoreOrder(_layouts); // one save per gesture
        }
        if (_isEditMode) if (gui.IconButton(Icons.Plus, new Tooltip("Add tab"), size: 22)) AddLayout();
    }

    // A tab is its name with an underline when active; it returns the rect the
    // reorder uses as its drop target.
    private PgRect DrawTab(Gui gui, int i, PgRect barRect) {
        var layout = _layouts[i];
        var node = gui.Node().Width(Size.Fit).PaddingX(10).Height(32).FlowX().ContentAlignY(0.5f).Gap(6);
        using (node.Enter()) {
            var tabInteractable = gui.CurrentNode.GetInteractable();
            // The tab being dragged yields to the drag's own animation.
            bool dragging = _isEditMode && _reorder.Handle(gui, tabInteractable, node, layout.ObjId, barRect);
            gui.AnimateNode(gui.CurrentNode, _reorder.IsAnimating(gui) && !dragging, 22);
            // A click that ends a drag does not select the tab; selection is deferred like the
            // other header actions.
            if (!dragging && tabInteractable.OnClick())
                _clientState.ManagedGui.RunAfterFrame(() => activeTab = i);
            if (_isEditMode && tabInteractable.OnContextClick()) {
                // A copy of the index is captured for the menu callbacks.
                var index = i;
                gui.OpenContextMenu(menu => {
                    // For a layout that is not editable the menu gets no entries.
                    if (!_clientState.LayoutManager.IsEditable(layout)) return;
                    menu.Add("Rename", Icons.Edit, () => RenameLayout(index));
                    // Delete is offered only while more than one tab remains, so activeTab always
                    // has a layout.
                    if (_layouts.Count > 1) menu.Add("Delete", Icons.Trash, () => RemoveLayout(index));
                });
            }
            if (i == activeTab) {
                gui.SetTextFont(Fonts.FontMedium);
                var underline = gui.CurrentNode.Rect;
                // The underline is a two-pixel strip along the bottom edge of the tab.
                underline.Top = underline.Bottom - 2;
                Drawing.DrawRect(gui, ref underline, Colors.Blue4);
            } else {
                gui.SetTextColor(Colors.Gray4);
            }
            gui.DrawText(layout.Name);
            _views[i].CustomizeTab(gui);
        }
        // LiftOut supplies the rect that DrawSystemTabs collects as this tab's drop target.
        return _reorder.LiftOut(gui, node, layout.ObjId);
    }

    public bool TryFocusField(Guid fieldId) {
        // The active view is tried first; after that each other view in tab order, and the first
        // that takes focus becomes the active tab. Returns false if no view has the field.
        if (ActiveView.FocusField(fieldId))
            return true;
        for (int i = 0; i < _views.Count; i++) {
            if (i == activeTab) continue;
            if (_views[i].FocusField(fieldId)) {
                activeTab = i;
                return true;
            }
        }
        return false;
    }
}
