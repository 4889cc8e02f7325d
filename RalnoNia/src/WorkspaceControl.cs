/*
 * Gives access, by index or by panel id, to the panels of a docking workspace that are visible in
 * a frame. Each entry copies the internal record for one visible panel. Entering an entry pushes a
 * GUI data scope keyed by the workspace and the panel, together with a state scope, a transform, a
 * clip rectangle, a z-index and a root layout node. The returned scope undoes these in reverse
 * order when it is disposed.
 */
using RalnoNia.Debugging;

namespace RalnoNia;

public partial struct DockWorkspaceControl
{
    public unsafe bool IsValid()
    {
        // The control counts as valid only once its visible-panel list has storage.
        return VisiblePanels.DataPtr is not null;
    }

    public int GetVisiblePanelCount()
    {
        if (!IsValid())
            return 0;

        return VisiblePanels.Count;
    }

    /// <summary>
    /// There is no validity or range check here, so the index should lie between 0 and
    /// GetVisiblePanelCount() - 1.
    /// </summary>
    public unsafe DockPanelEntry GetVisiblePanel(int index)
    {
        var entry = VisiblePanels.GetPtr(index);
        return new DockPanelEntry
        {
            Gui = Gui,
            Workspace = Workspace,
            Panel = new DockPanelId { Id = entry->PanelId },
            Internal = *entry
        };
    }

    public unsafe DockPanelEntry GetPanel(DockPanelId panel)
    {
        if (!IsValid() || panel.IsNull())
            return new DockPanelEntry();

        // This is a linear scan in which the first entry with a matching id wins. If no entry
        // matches, an empty entry is returned.
        for (var i = 0; i < VisiblePanels.Count; i++)
        {
            var entry = VisiblePanels.GetPtr(i);
            if (entry->PanelId.Id != panel.Id.Id)
                continue;

            return new DockPanelEntry
            {
                Gui = Gui,
                Workspace = Workspace,
                Panel = panel,
                Internal = *entry
            };
        }

        return new DockPanelEntry();
    }

    public bool TryGetPanel(DockPanelId panel, out DockPanelEntry view)
    {
        view = GetPanel(panel);
        // Success means that the returned entry passes IsVisible.
        return view.IsVisible();
    }

    public bool TryEnterPanel(DockPanelId panel, out DockPanelScope scope)
    {
        if (!TryGetPanel(panel, out var entry))
        {
            scope = default;
            return false;
        }

        // The caller must Dispose the scope to pop everything that Enter pushed.
        scope = entry.Enter();
        return true;
    }

    public DockPanelEntry GetPanel(string id)
    {
        return GetPanel(new DockPanelId { Id = TagId.FromString(id) });
    }

    public bool TryGetPanel(string id, out DockPanelEntry view)
    {
        view = GetPanel(id);
        return view.IsVisible();
    }

    public bool TryEnterPanel(string id, out DockPanelScope scope)
    {
        if (!TryGetPanel(id, out var entry))
        {
            scope = default;
            return false;
        }

        scope = entry.Enter();
        return true;
    }
}

public partial struct DockPanelEntry
{
    public bool IsVisible()
    {
        return !Panel.IsNull() && Internal.IsValid();
    }

    public DockPanelScope Enter()
    {
        PgDebug.RuntimeAssert(IsVisible(), "Cannot enter a dock panel that is not currently visible.");

        // The data scope id mixes the workspace's data address with the panel id. The same panel
        // shown in two workspaces therefore gets separate GUI data.
        var dataScope = Gui.EnterDataScope(GetPanelScopeId(Workspace, Panel));
        var stateScope = Gui.EnterStateScope();
        Gui.SetTransform(Internal.Transform, false);
        Gui.SetClipRect(Internal.ClipRect, true);
        Gui.SetZIndex(in Internal.ZIndex);

        // The panel's root node is sized to the panel rectangle and placed relative to the layout
        // root at the rectangle's position.
        var rootNode = Gui.Node(Internal.Rect.Width, Internal.Rect.Height)
            .PositionRelativeToRoot()
            .SelfOffset(Internal.Rect.Position);
        var nodeScope = rootNode.Enter();

        return new DockPanelScope
        {
            Panel = Panel,
            DataScope = dataScope,
            StateScope = stateScope,
            NodeScope = nodeScope
        };
    }

    private static unsafe TagId GetPanelScopeId(DockWorkspace workspace, DockPanelId panel)
    {
        var address = (nuint)workspace.DataPtr;
        // Both halves of a 64-bit address are folded together and then XORed with the panel id
        // multiplied by a constant. The multiplication wraps in the default unchecked context.
        var id = (int)address
                 ^ (int)(address >> 32)
                 ^ (panel.Id.Id * 16777619)
                 ^ 0x44504E4C;

        // A result of zero is replaced by a fixed nonzero value, so the id returned is never zero.
        if (id == 0)
            id = 0x44504E4D;

        return (TagId)id;
    }
}

public partial struct DockPanelScope : IDisposable
{
    public LayoutNode Node => NodeScope.Node;

    public void Dispose()
    {
        // The scopes are released in the reverse of the order Enter opened them: node, then state,
        // then data.
        NodeScope.Dispose();
        StateScope.Dispose();
        DataScope.Dispose();
    }
}
