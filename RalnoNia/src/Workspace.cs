/*
 * Wraps a docking workspace and its layout snapshots. DockWorkspace owns one zero-initialised
 * DockWorkspaceData block, taken from an allocation context and set up by DockingSystem.Init, and
 * every other method asserts that the block exists and forwards to DockingSystem. Structural edits
 * are built into DockTransaction values by the Queue methods. They take effect only when
 * ApplyTransactions runs; the direct methods queue and then apply in a single call. Drags run
 * through BeginDrag, then target or float-preview updates, then CommitDrag or CancelDrag.
 * DockLayoutSnapshot holds three arena lists for hosts, nodes and tabs, which CaptureLayout fills
 * and RestoreLayout reads back.
 */
using RalnoNia.Debugging;
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia;

public partial struct DockLayoutSnapshot : IDisposable
{
    public static DockLayoutSnapshot Create()
    {
        // Snapshots made this way draw their lists from the global allocation context.
        return Create(AllocationContext.GlobalContext);
    }

    public static DockLayoutSnapshot Create(AllocationContext allocationContext)
    {
        // Only AllocationContext is set, so the minimum capacities stay zero and the main Create
        // falls back to its default sizes.
        DockLayoutSnapshotCreateArgs args = new()
        {
            AllocationContext = allocationContext
        };
        return Create(in args);
    }

    public static unsafe DockLayoutSnapshot Create(in DockLayoutSnapshotCreateArgs args)
    {
        var allocationContext = args.AllocationContext;
        // Every list allocation below goes through this context, so a context without a handle is
        // rejected before anything is allocated.
        PgDebug.RuntimeAssert(allocationContext.Handle != null, "DockLayoutSnapshot requires a valid allocation context.");

        // A capacity of zero or less selects the default. For example, MinHostCapacity 0 gives 4
        // hosts, while MinNodeCapacity 40 keeps 40 nodes.
        var hostCapacity = args.MinHostCapacity <= 0 ? 4 : args.MinHostCapacity;
        var nodeCapacity = args.MinNodeCapacity <= 0 ? 16 : args.MinNodeCapacity;
        var tabCapacity = args.MinTabCapacity <= 0 ? 32 : args.MinTabCapacity;

        // The floating host counter starts at 1, the same value Reset puts back.
        return new DockLayoutSnapshot
        {
            AllocationContext = allocationContext,
            Hosts = ArenaList<DockLayoutHostSnapshot>.Create(allocationContext, hostCapacity),
            Nodes = ArenaList<DockLayoutNodeSnapshot>.Create(allocationContext, nodeCapacity),
            Tabs = ArenaList<DockLayoutTabSnapshot>.Create(allocationContext, tabCapacity),
            NextFloatingHostId = 1
        };
    }

    public bool IsAllocated()
    {
        // This is true if any one of the lists is allocated, so a snapshot whose lists were only
        // partly allocated still counts as needing Dispose.
        return Hosts.IsAllocated || Nodes.IsAllocated || Tabs.IsAllocated;
    }

    public void Reset()
    {
        // This clears the contents of all three lists and returns the floating host counter to its
        // starting value without disposing the lists.
        Hosts.Reset();
        Nodes.Reset();
        Tabs.Reset();
        NextFloatingHostId = 1;
    }

    public void Dispose()
    {
        Hosts.Dispose();
        Nodes.Dispose();
        Tabs.Dispose();
        // After the lists are disposed, the whole struct is overwritten with its default. This
        // drops the allocation context and the stale list values, so later use sees an empty
        // snapshot.
        this = new DockLayoutSnapshot();
    }
}

/// <summary>
///     RAII wrapper around the internal docking workspace.
///     Structural docking operations are queued and committed via <see cref="ApplyTransactions" />.
/// </summary>
public partial struct DockWorkspace : IDisposable
{
    public static DockWorkspace Create()
    {
        // Workspaces made this way allocate their data block from the global allocation context.
        return Create(AllocationContext.GlobalContext);
    }

    public static unsafe DockWorkspace Create(AllocationContext allocationContext)
    {
        // The data block and everything DockingSystem.Init sets up come from this context, so a
        // context without a handle is rejected first.
        PgDebug.RuntimeAssert(allocationContext.Handle != null, "DockWorkspace requires a valid allocation context.");

        // The block is zeroed before Init sees it. Dispose later frees it through the
        // AllocationContext field stored inside the block.
        var data = allocationContext.AllocZeroed<DockWorkspaceData>();
        DockingSystem.Init(data, allocationContext);

        return new DockWorkspace
        {
            DataPtr = data
        };
    }

    public unsafe bool IsAllocated()
    {
        return DataPtr is not null;
    }

    public unsafe void Dispose()
    {
        // A second Dispose, or a Dispose on a workspace that was never created, does nothing.
        // Copies of this struct share DataPtr, though, and only the copy being disposed is set to
        // null.
        if (DataPtr is null)
            return;

        // The context is read out of the block before DockingSystem.Dispose runs, because the
        // block itself is freed right after through that same context.
        var allocationContext = DataPtr->AllocationContext;
        DockingSystem.Dispose(DataPtr);
        allocationContext.Free(DataPtr);
        DataPtr = null;
    }

    // - Construction -
    public DockHostId EnsureMainHost()
    {
        // The main host is simply the host with the tag id made from "main", with the default Main
        // kind.
        return EnsureHost("main");
    }

    public DockHostId EnsureHost(string id, DockHostKind kind = DockHostKind.Main)
    {
        // The string form turns the id into a TagId and defers to the TagId overload.
        return EnsureHost(TagId.FromString(id), kind);
    }

    public unsafe DockHostId EnsureHost(TagId id, DockHostKind kind = DockHostKind.Main)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        return DockingSystem.EnsureHost(DataPtr, id, kind);
    }

    public DockPanelId EnsurePanel(string id)
    {
        return EnsurePanel(TagId.FromString(id));
    }

    public unsafe DockPanelId EnsurePanel(TagId id)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        return DockingSystem.EnsurePanel(DataPtr, id);
    }

    public unsafe bool ClearLayout()
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        return DockingSystem.ClearLayout(DataPtr);
    }

    // - Direct docking operations -
    public bool PlacePanel(DockPanelId panel)
    {
        // Without a host, the panel goes to the host returned by EnsureMainHost, as a tab by
        // default.
        return PlacePanel(panel, EnsureMainHost());
    }

    public bool PlacePanel(DockPanelId panel, DockHostId host, DockPlacementKind placement = DockPlacementKind.Tab)
    {
        // Each direct operation queues one transaction and then returns what ApplyTransactions
        // reports. That queue may also hold transactions added earlier through the Queue methods,
        // which are applied in the same call.
        QueuePlacePanel(panel, host, placement);
        return ApplyTransactions();
    }

    public bool PlacePanel(DockPanelId panel, DockNodeHandle node, DockPlacementKind placement = DockPlacementKind.Tab)
    {
        QueuePlacePanel(panel, node, placement);
        return ApplyTransactions();
    }

    public bool PlacePanel(in DockPanelPlacementArgs args)
    {
        QueuePlacePanel(in args);
        return ApplyTransactions();
    }

    public bool SetActivePanel(DockPanelId panel)
    {
        QueueSetActivePanel(panel);
        return ApplyTransactions();
    }

    public bool SetSplitRatio(DockNodeHandle node, float splitRatio01)
    {
        QueueSetSplitRatio(node, splitRatio01);
        return ApplyTransactions();
    }

    public bool FloatPanel(DockPanelId panel, PgRect rect)
    {
        QueueFloatPanel(panel, rect);
        return ApplyTransactions();
    }

    public bool RemovePanel(DockPanelId panel)
    {
        QueueRemovePanel(panel);
        return ApplyTransactions();
    }

    public bool MergeHost(DockHostId host, DockNodeHandle node, DockPlacementKind placement = DockPlacementKind.Tab)
    {
        QueueMergeHost(host, node, placement);
        return ApplyTransactions();
    }

    public bool MergeHost(in DockHostMergeArgs args)
    {
        QueueMergeHost(in args);
        return ApplyTransactions();
    }

    public unsafe void Enqueue(in DockTransaction transaction)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        // This is the single entry point into the transaction queue. Every Queue method ends here,
        // and nothing changes until ApplyTransactions runs.
        DockingSystem.EnqueueTransaction(DataPtr, in transaction);
    }

    public void QueuePlacePanel(DockPanelId panel)
    {
        QueuePlacePanel(panel, EnsureMainHost());
    }

    public void QueuePlacePanel(DockPanelId panel, DockHostId host, DockPlacementKind placement = DockPlacementKind.Tab)
    {
        // A host-targeted placement leaves Node at its default and UseNode false.
        QueuePlacePanel(
            new DockPanelPlacementArgs
            {
                Panel = panel,
                Host = host,
                Placement = placement
            });
    }

    public void QueuePlacePanel(DockPanelId panel, DockNodeHandle node, DockPlacementKind placement = DockPlacementKind.Tab)
    {
        // A node-targeted placement sets UseNode so that the Node field is marked as the target.
        QueuePlacePanel(
            new DockPanelPlacementArgs
            {
                Panel = panel,
                Node = node,
                Placement = placement,
                UseNode = true
            });
    }

    public void QueuePlacePanel(in DockPanelPlacementArgs args)
    {
        // Placement arguments are copied field by field into a PlacePanel transaction, including
        // the reference panel and the tab-insertion anchor flag.
        Enqueue(
            new DockTransaction
            {
                Type = DockTransactionType.PlacePanel,
                Panel = args.Panel,
                ReferencePanel = args.ReferencePanel,
                HasTabInsertionAnchor = args.HasTabInsertionAnchor,
                Host = args.Host,
                Node = args.Node,
                Placement = args.Placement
            });
    }

    public void QueueSetActivePanel(DockPanelId panel)
    {
        Enqueue(
            new DockTransaction
            {
                Type = DockTransactionType.SetActivePanel,
                Panel = panel
            });
    }

    public void QueueSetSplitRatio(DockNodeHandle node, float splitRatio01)
    {
        // The ratio is stored in the transaction as given and is not checked here.
        Enqueue(
            new DockTransaction
            {
                Type = DockTransactionType.SetSplitRatio,
                Node = node,
                SplitRatio01 = splitRatio01
            });
    }

    public void QueueFloatPanel(DockPanelId panel, PgRect rect)
    {
        Enqueue(
            new DockTransaction
            {
                Type = DockTransactionType.FloatPanel,
                Panel = panel,
                Rect = rect
            });
    }

    public void QueueRemovePanel(DockPanelId panel)
    {
        Enqueue(
            new DockTransaction
            {
                Type = DockTransactionType.RemovePanel,
                Panel = panel
            });
    }

    public void QueueMergeHost(DockHostId host, DockNodeHandle node, DockPlacementKind placement = DockPlacementKind.Tab)
    {
        QueueMergeHost(
            new DockHostMergeArgs
            {
                Host = host,
                Node = node,
                Placement = placement
            });
    }

    public void QueueMergeHost(in DockHostMergeArgs args)
    {
        // A merge transaction carries the target node, the placement and the optional tab anchor,
        // with the host to merge given in Host.
        Enqueue(
            new DockTransaction
            {
                Type = DockTransactionType.MergeHost,
                Host = args.Host,
                Node = args.Node,
                ReferencePanel = args.ReferencePanel,
                HasTabInsertionAnchor = args.HasTabInsertionAnchor,
                Placement = args.Placement
            });
    }

    // - Drag and drop interaction -
    public unsafe bool BeginDrag(DockPanelId panel)
    {
        // This starts a drag session for a single panel. The overload below starts one for a whole
        // host.
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        return DockingSystem.BeginDrag(DataPtr, panel);
    }

    public unsafe bool BeginDrag(DockHostId host)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        return DockingSystem.BeginDrag(DataPtr, host);
    }

    /// <summary>
    /// This overload sets no reference panel or tab anchor, so those fields keep their defaults in
    /// the update arguments.
    /// </summary>
    public unsafe bool UpdateDragTarget(DockNodeHandle node,
        DockPlacementKind placement,
        PgRect previewRect)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        var args = new DockDragTargetUpdateArgs
        {
            Node = node,
            Placement = placement,
            PreviewRect = previewRect
        };
        return DockingSystem.UpdateDragTarget(DataPtr, in args);
    }

    public unsafe bool UpdateDragTarget(in DockDragTargetUpdateArgs args)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        return DockingSystem.UpdateDragTarget(DataPtr, in args);
    }

    public unsafe bool UpdateDragTarget(in DockDropTarget target, PgRect previewRect)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        // The target is copied into a local so that IsValid runs on the copy and not on the
        // readonly parameter. An invalid target returns false without reaching DockingSystem.
        var localTarget = target;
        if (!localTarget.IsValid())
            return false;

        // The node, placement and tab anchor come from the drop target, and the preview rectangle
        // comes from the caller.
        var args = new DockDragTargetUpdateArgs
        {
            Node = target.Node,
            Placement = target.Placement,
            PreviewRect = previewRect,
            ReferencePanel = target.ReferencePanel,
            HasTabInsertionAnchor = target.HasTabInsertionAnchor
        };
        return DockingSystem.UpdateDragTarget(DataPtr, in args);
    }

    public unsafe bool CanDropCurrentDrag(DockNodeHandle node,
        DockPlacementKind placement)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        // Only the node and placement are set, so the drop check here never involves a reference
        // panel.
        var args = new DockDropRequestArgs
        {
            Node = node,
            Placement = placement
        };
        return DockingSystem.CanDropCurrentDrag(DataPtr, in args);
    }

    public unsafe bool CanDropCurrentDrag(in DockDropRequestArgs args)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        return DockingSystem.CanDropCurrentDrag(DataPtr, in args);
    }

    public unsafe DockNodeDropTargets GetNodeDropTargets(DockNodeHandle node)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        // The drop targets are computed for the given node. The tab variant below also takes the
        // panel the tabs are measured against.
        return DockingSystem.GetNodeDropTargets(DataPtr, node);
    }

    public unsafe DockTabDropTargets GetTabDropTargets(DockNodeHandle node, DockPanelId panel)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        return DockingSystem.GetTabDropTargets(DataPtr, node, panel);
    }

    public unsafe bool UpdateDragFloatPreview(PgRect previewRect)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        // This updates the preview rectangle used while the dragged item would float rather than
        // dock.
        return DockingSystem.UpdateDragFloatPreview(DataPtr, previewRect);
    }

    public unsafe bool CommitDrag()
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        // This ends the active drag by applying it. CancelDrag below ends it without applying
        // anything.
        return DockingSystem.CommitDrag(DataPtr);
    }

    public unsafe void CancelDrag()
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        DockingSystem.CancelDrag(DataPtr);
    }

    public unsafe bool HasActiveDrag()
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        return DockingSystem.HasActiveDrag(DataPtr);
    }

    public unsafe DockDragSession GetDragSession()
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        return DockingSystem.GetDragSession(DataPtr);
    }

    // - Transaction queue -
    public unsafe bool ApplyTransactions()
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        // This commits the queued transactions. Every direct docking method ends with this call
        // and returns its result.
        return DockingSystem.ApplyTransactions(DataPtr);
    }

    public unsafe DockWorkspaceStats GetStats()
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        return DockingSystem.GetStats(DataPtr);
    }

    public unsafe void CaptureLayout(ref DockLayoutSnapshot snapshot)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        // This fills a snapshot the caller already owns, so one snapshot can be reused across
        // captures.
        DockingSystem.CaptureLayout(DataPtr, ref snapshot);
    }

    public DockLayoutSnapshot CaptureLayout()
    {
        return CaptureLayout(AllocationContext.GlobalContext);
    }

    public DockLayoutSnapshot CaptureLayout(AllocationContext allocationContext)
    {
        // The returned snapshot is owned by the caller, who must Dispose it to release its three
        // lists.
        var snapshot = DockLayoutSnapshot.Create(allocationContext);
        CaptureLayout(ref snapshot);
        return snapshot;
    }

    public unsafe void RestoreLayout(in DockLayoutSnapshot snapshot)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        // The snapshot is passed by in, so the workspace reads it but does not take ownership of
        // its lists.
        DockingSystem.RestoreLayout(DataPtr, in snapshot);
    }

    // - Read-only traversal helpers -
    public unsafe DockNodeHandle GetRootNode(DockHostId host)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        return DockingSystem.GetRootNode(DataPtr, host);
    }

    public unsafe DockHostId GetFirstHost()
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        // Hosts are walked by starting from GetFirstHost and passing each result to GetNextHost.
        return DockingSystem.GetFirstHost(DataPtr);
    }

    public unsafe DockHostId GetNextHost(DockHostId host)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        return DockingSystem.GetNextHost(DataPtr, host);
    }

    public unsafe DockHostKind GetHostKind(DockHostId host)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        return DockingSystem.GetHostKind(DataPtr, host);
    }

    public unsafe PgRect GetHostRect(DockHostId host)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        return DockingSystem.GetHostRect(DataPtr, host);
    }

    public unsafe void SetHostRect(DockHostId host, PgRect rect)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        DockingSystem.SetHostRect(DataPtr, host, rect);
    }

    public unsafe DockHostId GetNodeHost(DockNodeHandle node)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        return DockingSystem.GetNodeHost(DataPtr, node);
    }

    public unsafe DockPanelId GetActivePanel(DockNodeHandle node)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        return DockingSystem.GetActivePanel(DataPtr, node);
    }

    public unsafe DockPanelId GetFirstPanel(DockNodeHandle node)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        return DockingSystem.GetFirstPanel(DataPtr, node);
    }

    public unsafe DockNodeKind GetNodeKind(DockNodeHandle node)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        return DockingSystem.GetNodeKind(DataPtr, node);
    }

    public unsafe DockSplitAxis GetSplitAxis(DockNodeHandle node)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        return DockingSystem.GetSplitAxis(DataPtr, node);
    }

    public unsafe float GetSplitRatio01(DockNodeHandle node)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        return DockingSystem.GetSplitRatio01(DataPtr, node);
    }

    /// <summary>
    /// Split nodes are walked through their first and second children. The split's axis and ratio
    /// come from the two getters above.
    /// </summary>
    public unsafe DockNodeHandle GetFirstChild(DockNodeHandle node)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        return DockingSystem.GetFirstChild(DataPtr, node);
    }

    public unsafe DockNodeHandle GetSecondChild(DockNodeHandle node)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        return DockingSystem.GetSecondChild(DataPtr, node);
    }

    /// <summary>
    /// Panels within a node are walked by starting from GetFirstPanel and passing each result to
    /// GetNextPanel.
    /// </summary>
    public unsafe DockPanelId GetNextPanel(DockPanelId panel)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        return DockingSystem.GetNextPanel(DataPtr, panel);
    }

    public unsafe int GetPanelCount(DockNodeHandle node)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        return DockingSystem.GetPanelCount(DataPtr, node);
    }

    public unsafe bool IsPanelPlaced(DockPanelId panel)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        return DockingSystem.IsPanelPlaced(DataPtr, panel);
    }

    public unsafe DockNodeHandle GetPanelNode(DockPanelId panel)
    {
        PgDebug.RuntimeAssert(DataPtr is not null, "DockWorkspace is not initialized.");
        return DockingSystem.GetPanelNode(DataPtr, panel);
    }
}
