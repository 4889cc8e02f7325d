/*
 * The data halves of docking: the workspace's slot-allocated hosts, nodes and panels with their id
 * lookups, the queue of pending transactions and the drag in progress; a layout snapshot's lists;
 * the control a drawn workspace returns, its visible panels and the scope that enters one.
 */
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia
{
    public unsafe partial struct DockWorkspace
    {
        public DockWorkspaceData* DataPtr;
    }

    public partial struct DockLayoutSnapshot
    {
        public AllocationContext AllocationContext;
        public ArenaList<DockLayoutHostSnapshot> Hosts;
        public ArenaList<DockLayoutNodeSnapshot> Nodes;
        public ArenaList<DockLayoutTabSnapshot> Tabs;
        public int NextFloatingHostId;
    }

    public struct DockLayoutSnapshotCreateArgs
    {
        public AllocationContext AllocationContext;
        /// <summary>Initial capacities; 0 or less takes the defaults.</summary>
        public int MinHostCapacity;
        public int MinNodeCapacity;
        public int MinTabCapacity;
    }

    /// <summary>Draws the content of one visible docked panel, inside the panel's scope.</summary>
    public delegate void DockPanelContentRenderer(Gui gui, DockPanelId panel);

    public struct DefaultDockWorkspaceArgs
    {
        public DockWorkspace Workspace;
        public DockHostId MainHost;
        public DockPanelContentRenderer? RenderPanel;
    }

    public partial struct DockWorkspaceControl
    {
        public Gui Gui;
        public DockWorkspace Workspace;
        public DockHostId MainHost;
        public StorageList<DockVisiblePanelEntry> VisiblePanels;
    }

    public partial struct DockPanelEntry
    {
        public Gui Gui;
        public DockWorkspace Workspace;
        public DockPanelId Panel;
        public DockVisiblePanelEntry Internal;
    }

    public partial struct DockPanelScope
    {
        public DockPanelId Panel;
        public DataScopeScope DataScope;
        public StateScope StateScope;
        public EnteredLayoutNodeScope NodeScope;
    }
}

namespace RalnoNia.Internal
{
    public struct DockWorkspaceData
    {
        public AllocationContext AllocationContext;
        public ArenaSlotAllocator<DockHostData> Hosts;
        public ArenaSlotAllocator<DockNodeData> Nodes;
        public ArenaSlotAllocator<DockPanelData> Panels;
        public ArenaQueue<DockTransaction> PendingTransactions;
        public ArenaDictionary<TagId, SlotHandle> HostLookup;
        public ArenaDictionary<TagId, SlotHandle> PanelLookup;
        public int NextFloatingHostId;
        public DockDragSessionData DragSession;
    }
}
