/*
 * Maintains a docking layout made of hosts, nodes and panels, all kept in arena slot allocators
 * and addressed by SlotHandle. Each host owns a binary tree of nodes whose leaves are tab nodes
 * holding doubly linked lists of panels, and two lookup dictionaries find hosts and panels by
 * TagId. Layout changes are queued as DockTransaction values and applied in FIFO order by
 * ApplyTransactions, which then runs NormalizeWorkspace to repair links, collapse empty split
 * branches and remove empty non-main hosts. A single drag session in the workspace data tracks a
 * dragged panel or floating host. BeginDrag, then UpdateDragTarget or UpdateDragFloatPreview, then
 * CommitDrag or CancelDrag drive that session, and a commit becomes a transaction. A layout can be
 * flattened into a snapshot and rebuilt from one.
 */
using RalnoNia.Debugging;
using RalnoNia.Memory;

namespace RalnoNia.Internal;

public static unsafe partial class DockingSystem
{
    /// <summary>
    /// Sets up empty allocators, the transaction queue and both id lookups on caller-owned memory,
    /// all drawing from the given allocation context. The context is stored so that temporary lists
    /// and ResetWorkspaceData can reuse it later. The small numbers are initial capacities. The
    /// floating host counter starts at 1, so the first generated floating id is the base offset
    /// plus one.
    /// </summary>
    public static void Init(DockWorkspaceData* data, AllocationContext allocationContext)
    {
        PgDebug.RuntimeAssert(data != null, "DockWorkspaceData pointer is null.");
        PgDebug.RuntimeAssert(allocationContext.Handle != null, "DockWorkspace requires a valid allocation context.");

        data->AllocationContext = allocationContext;
        data->Hosts = ArenaSlotAllocator<DockHostData>.Create(allocationContext);
        data->Nodes = ArenaSlotAllocator<DockNodeData>.Create(allocationContext);
        data->Panels = ArenaSlotAllocator<DockPanelData>.Create(allocationContext);
        data->PendingTransactions = ArenaQueue<DockTransaction>.Create(allocationContext, 4);
        data->HostLookup = ArenaDictionary<TagId, SlotHandle>.Create(allocationContext, 4);
        data->PanelLookup = ArenaDictionary<TagId, SlotHandle>.Create(allocationContext, 8);
        data->NextFloatingHostId = 1;
    }

    /// <summary>
    /// Returns the host registered under id and creates it with an empty root tab node when absent.
    /// For an existing host a kind of None leaves the stored kind untouched, while any other kind
    /// overwrites it, so calling again with Floating retypes an existing Main host.
    /// </summary>
    public static DockHostId EnsureHost(DockWorkspaceData* data, TagId id, DockHostKind kind)
    {
        if (data->HostLookup.TryGetValue(id, out var handlePtr))
        {
            var hostData = GetHostData(data, *handlePtr);
            if (hostData != null && kind != DockHostKind.None)
            {
                hostData->Kind = kind;
            }
            return new DockHostId { Handle = *handlePtr };
        }

        return CreateHost(data, id, kind, default);
    }

    /// <summary>
    /// Registers a panel under id on first use with a zeroed slot, so it starts unplaced, with no
    /// parent node, host or neighbours. Repeat calls return the same id and leave placement alone.
    /// The returned DockPanelId carries only the TagId, and every later access resolves it again
    /// through PanelLookup.
    /// </summary>
    public static DockPanelId EnsurePanel(DockWorkspaceData* data, TagId id)
    {
        if (!data->PanelLookup.TryGetValue(id, out var handlePtr))
        {
            var panelData = data->Panels.AssignSlotZeroed(out var handle);
            panelData->Handle = handle;
            panelData->Id = id;
            data->PanelLookup.Set(in id, in handle, out handlePtr);
        }

        return new DockPanelId { Id = id };
    }

    /// <summary>
    /// Only queues the transaction. Nothing in the layout changes until ApplyTransactions drains
    /// the queue.
    /// </summary>
    public static void EnqueueTransaction(DockWorkspaceData* data, in DockTransaction transaction)
    {
        data->PendingTransactions.Enqueue(transaction);
    }

    /// <summary>
    /// Drains the queue in FIFO order, so each transaction sees the effects of the ones before it,
    /// then normalizes the whole workspace once. The result is true if any transaction or the
    /// normalization reported a change. A transaction that fails adds false and the rest still run.
    /// </summary>
    public static bool ApplyTransactions(DockWorkspaceData* data)
    {
        bool changed = false;
        while (data->PendingTransactions.Count > 0)
        {
            var transaction = data->PendingTransactions.Dequeue();
            changed |= ApplyTransaction(data, in transaction);
        }

        changed |= NormalizeWorkspace(data);
        return changed;
    }

    /// <summary>
    /// Resets every non-floating host to a single empty tab node and removes every floating host,
    /// discarding queued transactions and any drag in progress. Panels stay allocated and
    /// registered but end up unplaced, because FreeSubtree detaches them before freeing their
    /// nodes. Returns true if any host had a tree, if any floating host existed, or if
    /// normalization changed anything.
    /// </summary>
    public static bool ClearLayout(DockWorkspaceData* data)
    {
        bool changed = false;
        // Temporary list from the workspace allocator. The finally block disposes it even if
        // removal throws.
        var floatingHosts = ArenaList<SlotHandle>.Create(data->AllocationContext, 4);

        try
        {
            data->PendingTransactions.Reset();
            data->DragSession = default;

            var hostIterator = data->Hosts.GetEnumerator();
            while (hostIterator.MoveNext())
            {
                var hostData = hostIterator.CurrentValue;
                if (hostData == null)
                {
                    continue;
                }

                // Floating hosts are only collected here and are removed after the loop, so no
                // host slot is freed while the enumerator walks the host allocator.
                if (hostData->Kind == DockHostKind.Floating)
                {
                    floatingHosts.Add(hostData->Handle);
                    changed = true;
                    continue;
                }

                if (!hostData->RootNode.IsNull)
                {
                    FreeSubtree(data, hostData->RootNode);
                    changed = true;
                }

                // The host is looked up again by handle before the new root is attached, rather
                // than reusing the pointer taken before FreeSubtree ran.
                hostData = GetHostData(data, hostData->Handle);
                if (hostData != null)
                {
                    // Every remaining host gets a fresh root tab node, including one whose root
                    // was already null.
                    hostData->RootNode = CreateRootTabsNode(data, hostData->Handle).Handle;
                }
            }

            for (int i = 0; i < floatingHosts.Count; ++i)
            {
                RemoveHost(data, floatingHosts[i]);
            }
        }
        finally
        {
            floatingHosts.Dispose();
        }

        changed |= NormalizeWorkspace(data);
        return changed;
    }

    /// <summary>
    /// Counts occupied slots in each allocator, so PanelCount includes unplaced panels as well.
    /// </summary>
    public static DockWorkspaceStats GetStats(DockWorkspaceData* data)
    {
        return new DockWorkspaceStats
        {
            HostCount = data->Hosts.FilledSlotCount,
            NodeCount = data->Nodes.FilledSlotCount,
            PanelCount = data->Panels.FilledSlotCount,
            PendingTransactionCount = data->PendingTransactions.Count
        };
    }

    /// <summary>
    /// Flattens every host into the snapshot in allocator enumeration order. Each host tree is
    /// written depth first into snapshot.Nodes with its index stored as RootNodeIndex, and tab
    /// lists go into snapshot.Tabs. The snapshot must already be allocated and is reset first, so
    /// afterwards it holds only the current layout. The floating id counter is saved, raised to at
    /// least 1, so that floating ids created after a restore continue from it.
    /// </summary>
    public static void CaptureLayout(DockWorkspaceData* data, ref DockLayoutSnapshot snapshot)
    {
        PgDebug.RuntimeAssert(snapshot.IsAllocated(), "DockLayoutSnapshot is not initialized.");

        snapshot.Reset();
        snapshot.NextFloatingHostId = PgMath.Max(1, data->NextFloatingHostId);

        var hostIterator = data->Hosts.GetEnumerator();
        while (hostIterator.MoveNext())
        {
            var hostData = hostIterator.CurrentValue;
            if (hostData == null)
            {
                continue;
            }

            // CaptureNodeSnapshot asserts that the node exists, so every host reached here must
            // have a resolvable root.
            int rootNodeIndex = CaptureNodeSnapshot(data, hostData->RootNode, ref snapshot);

            snapshot.Hosts.Add(new DockLayoutHostSnapshot
            {
                Id = hostData->Id,
                Kind = hostData->Kind,
                Rect = hostData->LastRect,
                RootNodeIndex = rootNodeIndex
            });
        }
    }

    /// <summary>
    /// Discards the whole workspace through ResetWorkspaceData, so no handle obtained earlier
    /// refers to this layout any more. It then recreates each host in snapshot order with its saved
    /// id, kind and rect. CreateHost gives each host a fresh empty root, which RestoreNodeSnapshot
    /// fills from the entry at RootNodeIndex. A negative index leaves that empty root in place. The
    /// result of the final normalization is ignored, since this method returns nothing.
    /// </summary>
    public static void RestoreLayout(DockWorkspaceData* data, in DockLayoutSnapshot snapshot)
    {
        var localSnapshot = snapshot;
        PgDebug.RuntimeAssert(localSnapshot.IsAllocated(), "DockLayoutSnapshot is not initialized.");

        ResetWorkspaceData(data);
        // Restores the counter, raised to at least 1, so new floating ids continue from the
        // captured value.
        data->NextFloatingHostId = PgMath.Max(1, snapshot.NextFloatingHostId);

        for (int hostIndex = 0; hostIndex < snapshot.Hosts.Count; ++hostIndex)
        {
            var hostSnapshot = snapshot.Hosts[hostIndex];
            var hostId = CreateHost(data, hostSnapshot.Id, hostSnapshot.Kind, hostSnapshot.Rect);
            var hostData = GetHostData(data, hostId.Handle);
            PgDebug.RuntimeAssert(hostData != null, "Dock host restore failed.");

            if (hostSnapshot.RootNodeIndex >= 0)
            {
                RestoreNodeSnapshot(data, in snapshot, hostSnapshot.RootNodeIndex, hostId.Handle, default, hostData->RootNode);
            }
        }

        NormalizeWorkspace(data);
    }

    /// <summary>
    /// Returns a null handle for an unknown host.
    /// </summary>
    public static DockNodeHandle GetRootNode(DockWorkspaceData* data, DockHostId host)
    {
        var hostData = GetHostData(data, host.Handle);
        return hostData == null ? default : new DockNodeHandle { Handle = hostData->RootNode };
    }

    /// <summary>
    /// Appends a node and its subtree in preorder and returns the node's index. For a split the
    /// first child always follows its parent directly, and the second child's index is computed
    /// before recursion from the size of the first subtree. Example: a root split whose first child
    /// is a split of two tab nodes gets index 0 and its first child gets 1. That first subtree has
    /// 3 nodes, so the second child gets 1 + 3 = 4. A tab node records a contiguous run in
    /// snapshot.Tabs that starts at the current tab count.
    /// </summary>
    private static int CaptureNodeSnapshot(DockWorkspaceData* data, SlotHandle nodeHandle, ref DockLayoutSnapshot snapshot)
    {
        var nodeData = GetNodeData(data, nodeHandle);
        PgDebug.RuntimeAssert(nodeData != null, "Cannot capture an invalid dock node.");

        // The index is read before AddZeroed, so it is the position of the entry about to be
        // added. checked makes a count too large for int throw instead of wrapping.
        int snapshotIndex = checked((int)snapshot.Nodes.Count);
        var nodeSnapshot = snapshot.Nodes.AddZeroed();
        nodeSnapshot->Kind = nodeData->Kind;
        nodeSnapshot->SplitAxis = nodeData->SplitAxis;
        nodeSnapshot->SplitRatio01 = nodeData->SplitRatio01;
        // Child indices start at -1 and TabCount at 0. Only the branch matching the node kind
        // overwrites them.
        nodeSnapshot->FirstChildIndex = -1;
        nodeSnapshot->SecondChildIndex = -1;
        nodeSnapshot->FirstTabIndex = -1;
        nodeSnapshot->TabCount = 0;
        nodeSnapshot->ActivePanelId = default;

        if (nodeData->Kind == DockNodeKind.Split)
        {
            int firstChildIndex = snapshotIndex + 1;
            nodeSnapshot->FirstChildIndex = firstChildIndex;
            // CountSnapshotNodes walks the same preorder shape, so this value matches where the
            // second recursive call starts writing, provided every child handle resolves.
            nodeSnapshot->SecondChildIndex = firstChildIndex + CountSnapshotNodes(data, nodeData->FirstChild);
            CaptureNodeSnapshot(data, nodeData->FirstChild, ref snapshot);
            CaptureNodeSnapshot(data, nodeData->SecondChild, ref snapshot);
            return snapshotIndex;
        }

        nodeSnapshot->FirstTabIndex = checked((int)snapshot.Tabs.Count);
        // TabCount is taken from PanelCount while the loop below adds one entry per linked panel.
        // The two agree when the list and the count are consistent, which NormalizeNode maintains.
        nodeSnapshot->TabCount = nodeData->PanelCount;

        // An active panel that does not resolve yields a default id.
        var activePanel = GetPanelId(data, nodeData->ActivePanel);
        nodeSnapshot->ActivePanelId = activePanel.Id;

        var panelHandle = nodeData->FirstPanel;
        while (!panelHandle.IsNull)
        {
            var panelData = GetPanelData(data, panelHandle);
            PgDebug.RuntimeAssert(panelData != null, "Cannot capture an invalid dock panel.");
            snapshot.Tabs.Add(new DockLayoutTabSnapshot
            {
                PanelId = panelData->Id
            });

            panelHandle = panelData->NextPanel;
        }

        return snapshotIndex;
    }

    /// <summary>
    /// Returns the size of a subtree as CaptureNodeSnapshot lays it out. Any non-split node counts
    /// as one entry, and so does a handle that does not resolve.
    /// </summary>
    private static int CountSnapshotNodes(DockWorkspaceData* data, SlotHandle nodeHandle)
    {
        var nodeData = GetNodeData(data, nodeHandle);
        if (nodeData == null || nodeData->Kind != DockNodeKind.Split)
        {
            return 1;
        }

        return 1 + CountSnapshotNodes(data, nodeData->FirstChild) + CountSnapshotNodes(data, nodeData->SecondChild);
    }

    /// <summary>
    /// Starts dragging a placed panel. An unknown or unplaced panel returns false, and so does
    /// beginning again for the panel already being dragged. Any other active drag is overwritten.
    /// The session starts in float mode with no target and records the source host and node.
    /// </summary>
    public static bool BeginDrag(DockWorkspaceData* data, DockPanelId panelId)
    {
        var panelData = GetPanelData(data, panelId);
        if (panelData == null || panelData->ParentNode.IsNull)
        {
            return false;
        }

        if (data->DragSession.IsActive &&
            HandlesEqual(data->DragSession.Panel, panelData->Handle))
        {
            return false;
        }

        data->DragSession.IsActive = true;
        data->DragSession.WillFloat = true;
        data->DragSession.SubjectKind = DockDragSubjectKind.Panel;
        data->DragSession.Panel = panelData->Handle;
        data->DragSession.ReferencePanel = default;
        data->DragSession.HasTabInsertionAnchor = false;
        data->DragSession.Host = default;
        data->DragSession.SourceHost = panelData->Host;
        data->DragSession.SourceNode = panelData->ParentNode;
        data->DragSession.TargetHost = default;
        data->DragSession.TargetNode = default;
        data->DragSession.Placement = DockPlacementKind.Float;
        data->DragSession.PreviewRect = default;
        return true;
    }

    /// <summary>
    /// Only floating hosts with a root can be dragged, so any other kind returns false. The preview
    /// starts at the host's last rect. A float commit with no preview update therefore keeps the
    /// host rect, except that a non-positive width or height gets the default size.
    /// </summary>
    public static bool BeginDrag(DockWorkspaceData* data, DockHostId hostId)
    {
        var hostData = GetHostData(data, hostId.Handle);
        if (hostData == null || hostData->Kind != DockHostKind.Floating || hostData->RootNode.IsNull)
        {
            return false;
        }

        if (data->DragSession.IsActive &&
            data->DragSession.SubjectKind == DockDragSubjectKind.Host &&
            HandlesEqual(data->DragSession.Host, hostData->Handle))
        {
            return false;
        }

        data->DragSession.IsActive = true;
        data->DragSession.WillFloat = true;
        data->DragSession.SubjectKind = DockDragSubjectKind.Host;
        data->DragSession.Panel = default;
        data->DragSession.ReferencePanel = default;
        data->DragSession.HasTabInsertionAnchor = false;
        data->DragSession.Host = hostData->Handle;
        data->DragSession.SourceHost = hostData->Handle;
        data->DragSession.SourceNode = hostData->RootNode;
        data->DragSession.TargetHost = default;
        data->DragSession.TargetNode = default;
        data->DragSession.Placement = DockPlacementKind.Float;
        data->DragSession.PreviewRect = hostData->LastRect;
        return true;
    }

    /// <summary>
    /// Points the active drag at a node and placement, but only when CanDrop accepts that drop. On
    /// rejection the session keeps its previous target and false is returned. The reference panel
    /// is resolved first, so naming the dragged panel itself means before its current successor.
    /// True means some session field changed, and leaving float mode counts as a change.
    /// </summary>
    public static bool UpdateDragTarget(DockWorkspaceData* data, in DockDragTargetUpdateArgs args)
    {
        if (!data->DragSession.IsActive || args.Node.IsNull())
        {
            return false;
        }

        // For a host drag session.Panel is null, so the moving panel passed here is null and the
        // self-reference case never applies.
        var resolvedReferencePanel = ResolveReferencePanelHandle(data, args.Node.Handle, args.ReferencePanel, GetPanelData(data, data->DragSession.Panel));
        if (!CanDrop(
            data,
            data->DragSession,
            args.Node,
            args.Placement,
            resolvedReferencePanel,
            args.HasTabInsertionAnchor))
        {
            return false;
        }

        // CanDrop has already checked this node. It is read again here to record its host as the
        // target host.
        var nodeData = GetNodeData(data, args.Node.Handle);
        if (nodeData == null)
        {
            return false;
        }

        bool changed =
            !HandlesEqual(data->DragSession.TargetNode, args.Node.Handle) ||
            !HandlesEqual(data->DragSession.TargetHost, nodeData->Host) ||
            !HandlesEqual(data->DragSession.ReferencePanel, resolvedReferencePanel) ||
            data->DragSession.HasTabInsertionAnchor != args.HasTabInsertionAnchor ||
            data->DragSession.Placement != args.Placement ||
            data->DragSession.WillFloat ||
            !data->DragSession.PreviewRect.Equals(args.PreviewRect);

        data->DragSession.WillFloat = false;
        data->DragSession.TargetNode = args.Node.Handle;
        data->DragSession.TargetHost = nodeData->Host;
        data->DragSession.ReferencePanel = resolvedReferencePanel;
        data->DragSession.HasTabInsertionAnchor = args.HasTabInsertionAnchor;
        data->DragSession.Placement = args.Placement;
        data->DragSession.PreviewRect = args.PreviewRect;

        return changed;
    }

    /// <summary>
    /// Runs the same acceptance test as UpdateDragTarget but leaves the session untouched.
    /// </summary>
    public static bool CanDropCurrentDrag(DockWorkspaceData* data, in DockDropRequestArgs args)
    {
        if (!data->DragSession.IsActive || args.Node.IsNull())
        {
            return false;
        }

        var resolvedReferencePanel = ResolveReferencePanelHandle(data, args.Node.Handle, args.ReferencePanel, GetPanelData(data, data->DragSession.Panel));
        return CanDrop(data, data->DragSession, args.Node, args.Placement, resolvedReferencePanel, args.HasTabInsertionAnchor);
    }

    /// <summary>
    /// Probes the five node-level drops, tab into the node and the four split sides, without a
    /// reference panel or insertion anchor. Each field of the result stays default when its drop
    /// would be rejected.
    /// </summary>
    public static DockNodeDropTargets GetNodeDropTargets(DockWorkspaceData* data, DockNodeHandle node)
    {
        var result = default(DockNodeDropTargets);
        if (!data->DragSession.IsActive || node.IsNull())
        {
            return result;
        }

        TryBuildDropTarget(data, node, DockPlacementKind.Tab,   default, false, DockDropTargetKind.TabIntoNode, out result.Tab);
        TryBuildDropTarget(data, node, DockPlacementKind.Left,  default, false, DockDropTargetKind.SplitLeft,   out result.Left);
        TryBuildDropTarget(data, node, DockPlacementKind.Right, default, false, DockDropTargetKind.SplitRight,  out result.Right);
        TryBuildDropTarget(data, node, DockPlacementKind.Top,   default, false, DockDropTargetKind.SplitTop,    out result.Top);
        TryBuildDropTarget(data, node, DockPlacementKind.Bottom,default, false, DockDropTargetKind.SplitBottom, out result.Bottom);

        return result;
    }

    /// <summary>
    /// Probes inserting before and after a given tab, both with the insertion anchor set. After is
    /// expressed as before the next panel. For the last tab the next panel is null, so the
    /// reference is empty and the insertion resolves to the end of the list. Example: with tabs A,
    /// B, C and panel C, InsertBefore references C and InsertAfter has no reference.
    /// </summary>
    public static DockTabDropTargets GetTabDropTargets(DockWorkspaceData* data, DockNodeHandle node, DockPanelId panel)
    {
        var result = default(DockTabDropTargets);
        if (!data->DragSession.IsActive || node.IsNull() || panel.IsNull())
        {
            return result;
        }

        TryBuildDropTarget(
            data,
            node,
            DockPlacementKind.Tab,
            panel,
            true,
            DockDropTargetKind.InsertBeforeTab,
            out result.InsertBefore);

        var panelData = GetPanelData(data, panel);
        var insertAfter = panelData == null ? default : GetPanelId(data, panelData->NextPanel);
        TryBuildDropTarget(
            data,
            node,
            DockPlacementKind.Tab,
            insertAfter,
            true,
            DockDropTargetKind.InsertAfterTab,
            out result.InsertAfter);

        return result;
    }

    /// <summary>
    /// Resolves the reference panel against the node and the dragged panel, then runs CanDrop. On
    /// success target gets the kind, the resolved reference converted back to a panel id, and the
    /// anchor flag. target is always assigned, and it is default on failure.
    /// </summary>
    private static bool TryBuildDropTarget(
        DockWorkspaceData* data,
        DockNodeHandle node,
        DockPlacementKind placement,
        DockPanelId referencePanel,
        bool hasTabInsertionAnchor,
        DockDropTargetKind kind,
        out DockDropTarget target)
    {
        target = default;

        if (!data->DragSession.IsActive || node.IsNull())
        {
            return false;
        }

        var resolvedReferencePanel = ResolveReferencePanelHandle(data, node.Handle, referencePanel, GetPanelData(data, data->DragSession.Panel));
        if (!CanDrop(data, data->DragSession, node, placement, resolvedReferencePanel, hasTabInsertionAnchor))
        {
            return false;
        }

        target = new DockDropTarget
        {
            Kind = kind,
            Node = node,
            Placement = placement,
            ReferencePanel = GetPanelId(data, resolvedReferencePanel),
            HasTabInsertionAnchor = hasTabInsertionAnchor
        };

        return true;
    }

    /// <summary>
    /// Switches the active drag back to floating at previewRect and clears any node target and
    /// reference. Returns true unless the session was already floating, with no target, at the same
    /// rect, so repeated calls with one rect report no change.
    /// </summary>
    public static bool UpdateDragFloatPreview(DockWorkspaceData* data, PgRect previewRect)
    {
        if (!data->DragSession.IsActive)
        {
            return false;
        }

        bool changed =
            !data->DragSession.WillFloat ||
            !data->DragSession.TargetNode.IsNull ||
            !data->DragSession.TargetHost.IsNull ||
            data->DragSession.Placement != DockPlacementKind.Float ||
            !data->DragSession.PreviewRect.Equals(previewRect);

        data->DragSession.WillFloat = true;
        data->DragSession.TargetNode = default;
        data->DragSession.TargetHost = default;
        data->DragSession.ReferencePanel = default;
        data->DragSession.HasTabInsertionAnchor = false;
        data->DragSession.Placement = DockPlacementKind.Float;
        data->DragSession.PreviewRect = previewRect;
        return changed;
    }

    /// <summary>
    /// Copies the session and clears it before acting. The drag therefore ends whether or not the
    /// commit succeeds, and the code run during the commit never sees an active session. Panel
    /// drags become place or float transactions, and host drags either move the floating host or
    /// merge it.
    /// </summary>
    public static bool CommitDrag(DockWorkspaceData* data)
    {
        if (!data->DragSession.IsActive)
        {
            return false;
        }

        var session = data->DragSession;
        data->DragSession = default;

        return session.SubjectKind switch
        {
            DockDragSubjectKind.Panel => CommitDraggedPanel(data, session),
            DockDragSubjectKind.Host => CommitDraggedHost(data, session),
            _ => false
        };
    }

    /// <summary>
    /// Ends the drag without applying anything, so the layout is unchanged.
    /// </summary>
    public static void CancelDrag(DockWorkspaceData* data)
    {
        data->DragSession = default;
    }

    public static bool HasActiveDrag(DockWorkspaceData* data)
    {
        return data->DragSession.IsActive;
    }

    /// <summary>
    /// Converts the internal session, which stores slot handles, into the public form. Panels are
    /// reported by the TagId read from their slots, so a panel handle that no longer resolves comes
    /// back as a default id. Hosts and nodes are wrapped as raw handles without checking that they
    /// still exist. An inactive session returns default.
    /// </summary>
    public static DockDragSession GetDragSession(DockWorkspaceData* data)
    {
        var session = data->DragSession;
        if (!session.IsActive)
        {
            return default;
        }

        var panel = default(DockPanelId);
        var panelData = GetPanelData(data, session.Panel);
        if (panelData != null)
        {
            panel = new DockPanelId { Id = panelData->Id };
        }

        var referencePanel = default(DockPanelId);
        var referencePanelData = GetPanelData(data, session.ReferencePanel);
        if (referencePanelData != null)
        {
            referencePanel = new DockPanelId { Id = referencePanelData->Id };
        }

        return new DockDragSession
        {
            IsActive = true,
            WillFloat = session.WillFloat,
            SubjectKind = session.SubjectKind,
            Panel = panel,
            ReferencePanel = referencePanel,
            HasTabInsertionAnchor = session.HasTabInsertionAnchor,
            Host = new DockHostId { Handle = session.Host },
            SourceHost = new DockHostId { Handle = session.SourceHost },
            SourceNode = new DockNodeHandle { Handle = session.SourceNode },
            TargetHost = new DockHostId { Handle = session.TargetHost },
            TargetNode = new DockNodeHandle { Handle = session.TargetNode },
            Placement = session.Placement,
            PreviewRect = session.PreviewRect
        };
    }

    /// <summary>
    /// Returns the first occupied host in allocator order, or default when there are none.
    /// </summary>
    public static DockHostId GetFirstHost(DockWorkspaceData* data)
    {
        var hostIterator = data->Hosts.GetEnumerator();
        while (hostIterator.MoveNext())
        {
            var hostData = hostIterator.CurrentValue;
            if (hostData != null)
            {
                return new DockHostId { Handle = hostData->Handle };
            }
        }

        return default;
    }

    /// <summary>
    /// Each call rescans from the start until it reaches the given host, so walking all hosts this
    /// way costs time quadratic in the host count. An unknown host, or the last one, returns
    /// default, which ends the walk.
    /// </summary>
    public static DockHostId GetNextHost(DockWorkspaceData* data, DockHostId host)
    {
        bool foundCurrent = false;
        var hostIterator = data->Hosts.GetEnumerator();
        while (hostIterator.MoveNext())
        {
            var hostData = hostIterator.CurrentValue;
            if (hostData == null)
            {
                continue;
            }

            if (foundCurrent)
            {
                return new DockHostId { Handle = hostData->Handle };
            }

            if (HandlesEqual(hostData->Handle, host.Handle))
            {
                foundCurrent = true;
            }
        }

        return default;
    }

    public static DockHostKind GetHostKind(DockWorkspaceData* data, DockHostId host)
    {
        var hostData = GetHostData(data, host.Handle);
        return hostData == null ? DockHostKind.None : hostData->Kind;
    }

    public static PgRect GetHostRect(DockWorkspaceData* data, DockHostId host)
    {
        var hostData = GetHostData(data, host.Handle);
        return hostData == null ? default : hostData->LastRect;
    }

    /// <summary>
    /// Unknown hosts are ignored. The stored rect is what CaptureLayout saves and what a host drag
    /// starts its preview from.
    /// </summary>
    public static void SetHostRect(DockWorkspaceData* data, DockHostId host, PgRect rect)
    {
        var hostData = GetHostData(data, host.Handle);
        if (hostData != null)
        {
            hostData->LastRect = rect;
        }
    }

    public static DockHostId GetNodeHost(DockWorkspaceData* data, DockNodeHandle node)
    {
        var nodeData = GetNodeData(data, node.Handle);
        return nodeData == null || nodeData->Host.IsNull ? default : new DockHostId { Handle = nodeData->Host };
    }

    /// <summary>
    /// Returns default when the node has no active panel or when the stored handle no longer
    /// resolves.
    /// </summary>
    public static DockPanelId GetActivePanel(DockWorkspaceData* data, DockNodeHandle node)
    {
        var nodeData = GetNodeData(data, node.Handle);
        if (nodeData == null || nodeData->ActivePanel.IsNull)
        {
            return default;
        }

        var panelData = GetPanelData(data, nodeData->ActivePanel);
        return panelData == null ? default : new DockPanelId { Id = panelData->Id };
    }

    public static DockPanelId GetFirstPanel(DockWorkspaceData* data, DockNodeHandle node)
    {
        var nodeData = GetNodeData(data, node.Handle);
        if (nodeData == null || nodeData->FirstPanel.IsNull)
        {
            return default;
        }

        var panelData = GetPanelData(data, nodeData->FirstPanel);
        return panelData == null ? default : new DockPanelId { Id = panelData->Id };
    }

    public static DockNodeKind GetNodeKind(DockWorkspaceData* data, DockNodeHandle node)
    {
        var nodeData = GetNodeData(data, node.Handle);
        return nodeData == null ? DockNodeKind.None : nodeData->Kind;
    }

    public static DockSplitAxis GetSplitAxis(DockWorkspaceData* data, DockNodeHandle node)
    {
        var nodeData = GetNodeData(data, node.Handle);
        return nodeData == null ? DockSplitAxis.None : nodeData->SplitAxis;
    }

    /// <summary>
    /// A missing node reports 0.5, the same ratio new nodes are created with.
    /// </summary>
    public static float GetSplitRatio01(DockWorkspaceData* data, DockNodeHandle node)
    {
        var nodeData = GetNodeData(data, node.Handle);
        return nodeData == null ? 0.5f : nodeData->SplitRatio01;
    }

    public static DockNodeHandle GetFirstChild(DockWorkspaceData* data, DockNodeHandle node)
    {
        var nodeData = GetNodeData(data, node.Handle);
        return nodeData == null || nodeData->FirstChild.IsNull ? default : new DockNodeHandle { Handle = nodeData->FirstChild };
    }

    public static DockNodeHandle GetSecondChild(DockWorkspaceData* data, DockNodeHandle node)
    {
        var nodeData = GetNodeData(data, node.Handle);
        return nodeData == null || nodeData->SecondChild.IsNull ? default : new DockNodeHandle { Handle = nodeData->SecondChild };
    }

    /// <summary>
    /// Follows tab order within the panel's node. The last panel, an unplaced panel or an unknown
    /// id returns default.
    /// </summary>
    public static DockPanelId GetNextPanel(DockWorkspaceData* data, DockPanelId panel)
    {
        var panelData = GetPanelData(data, panel);
        if (panelData == null || panelData->NextPanel.IsNull)
        {
            return default;
        }

        var nextPanelData = GetPanelData(data, panelData->NextPanel);
        return nextPanelData == null ? default : new DockPanelId { Id = nextPanelData->Id };
    }

    public static int GetPanelCount(DockWorkspaceData* data, DockNodeHandle node)
    {
        var nodeData = GetNodeData(data, node.Handle);
        return nodeData == null ? 0 : nodeData->PanelCount;
    }

    /// <summary>
    /// A panel counts as placed exactly when it has a parent node. EnsurePanel, panel removal and
    /// FreeSubtree leave panels unplaced.
    /// </summary>
    public static bool IsPanelPlaced(DockWorkspaceData* data, DockPanelId panel)
    {
        var panelData = GetPanelData(data, panel);
        return panelData != null && !panelData->ParentNode.IsNull;
    }

    public static DockNodeHandle GetPanelNode(DockWorkspaceData* data, DockPanelId panel)
    {
        var panelData = GetPanelData(data, panel);
        return panelData == null || panelData->ParentNode.IsNull ? default : new DockNodeHandle { Handle = panelData->ParentNode };
    }

    /// <summary>
    /// Allocates an empty tab node with no parent, which is what ValidateWorkspace requires of a
    /// host root. The split ratio is preset to 0.5 so that a later split starts from an even
    /// division.
    /// </summary>
    private static DockNodeHandle CreateRootTabsNode(DockWorkspaceData* data, SlotHandle hostHandle)
    {
        var nodeData = data->Nodes.AssignSlotZeroed(out var nodeHandle);
        nodeData->Handle = nodeHandle;
        nodeData->Host = hostHandle;
        nodeData->Kind = DockNodeKind.Tabs;
        nodeData->SplitRatio01 = 0.5f;
        return new DockNodeHandle { Handle = nodeHandle };
    }

    /// <summary>
    /// Allocates the host, gives it an empty root tab node, and registers its id in HostLookup.
    /// </summary>
    private static DockHostId CreateHost(DockWorkspaceData* data, TagId id, DockHostKind kind, PgRect rect)
    {
        var hostData = data->Hosts.AssignSlotZeroed(out var hostHandle);
        hostData->Handle = hostHandle;
        hostData->Id = id;
        hostData->Kind = kind;
        hostData->LastRect = rect;

        var rootNode = CreateRootTabsNode(data, hostHandle);
        hostData->RootNode = rootNode.Handle;

        data->HostLookup.Set(in id, in hostHandle, out _);
        return new DockHostId { Handle = hostHandle };
    }

    /// <summary>
    /// Builds an id by adding the running counter to a fixed offset and then incrementing the
    /// counter. With the counter at 1 the host gets offset + 1 and the counter becomes 2.
    /// </summary>
    private static DockHostId CreateFloatingHost(DockWorkspaceData* data, PgRect rect)
    {
        var id = (TagId)(0x40000000 + data->NextFloatingHostId++);
        return CreateHost(data, id, DockHostKind.Floating, rect);
    }

    /// <summary>
    /// Dispatches by transaction type. An unknown type is ignored and reports no change.
    /// </summary>
    private static bool ApplyTransaction(DockWorkspaceData* data, in DockTransaction transaction)
    {
        return transaction.Type switch
        {
            DockTransactionType.PlacePanel => ApplyPlacePanel(data, in transaction),
            DockTransactionType.SetActivePanel => ApplySetActivePanel(data, in transaction),
            DockTransactionType.SetSplitRatio => ApplySetSplitRatio(data, in transaction),
            DockTransactionType.FloatPanel => ApplyFloatPanel(data, in transaction),
            DockTransactionType.RemovePanel => ApplyRemovePanel(data, in transaction),
            DockTransactionType.MergeHost => ApplyMergeHost(data, in transaction),
            _ => false
        };
    }

    /// <summary>
    /// None is treated as Tab and the four sides become splits. Anything else, such as Float, trips
    /// a debug assertion and changes nothing.
    /// </summary>
    private static bool ApplyPlacePanel(DockWorkspaceData* data, in DockTransaction transaction)
    {
        if (transaction.Placement == DockPlacementKind.None || transaction.Placement == DockPlacementKind.Tab)
        {
            return ApplyPlacePanelAsTab(data, in transaction);
        }

        if (transaction.Placement is DockPlacementKind.Left or DockPlacementKind.Right or DockPlacementKind.Top or DockPlacementKind.Bottom)
        {
            return ApplyPlacePanelAsSplit(data, in transaction);
        }

        PgDebug.RuntimeAssert(false, "Unsupported docking placement.");
        return false;
    }

    /// <summary>
    /// Moves a panel into a tab node, either appended or inserted before a reference panel, and
    /// makes it active. If the panel is already last in that node and no reference applies, the
    /// only possible effect is activation. Otherwise it is unlinked from its current node and
    /// linked into the target. The old node is then collapsed away if it became empty and is not
    /// the target.
    /// </summary>
    private static bool ApplyPlacePanelAsTab(DockWorkspaceData* data, in DockTransaction transaction)
    {
        var panelData = GetPanelData(data, transaction.Panel);
        if (panelData == null)
        {
            return false;
        }

        var targetNode = ResolveTargetNode(data, in transaction, out var targetNodeHandle);
        if (targetNode == null)
        {
            return false;
        }

        if (targetNode->Kind != DockNodeKind.Tabs)
        {
            PgDebug.RuntimeAssert(false, "Only tab nodes are supported right now.");
            return false;
        }

        // Resolved before unlinking, because a reference to the moving panel itself maps to that
        // panel's current successor, which is only known while it is still linked.
        var referencePanelHandle = ResolveReferencePanelHandle(data, targetNodeHandle.Handle, transaction.ReferencePanel, panelData);

        if (HandlesEqual(panelData->ParentNode, targetNodeHandle.Handle) &&
            referencePanelHandle.IsNull &&
            HandlesEqual(targetNode->LastPanel, panelData->Handle))
        {
            if (HandlesEqual(targetNode->ActivePanel, panelData->Handle))
            {
                return false;
            }

            targetNode->ActivePanel = panelData->Handle;
            return true;
        }

        bool changed = false;
        var sourceNodeHandle = panelData->ParentNode;
        if (!sourceNodeHandle.IsNull)
        {
            var sourceNode = GetNodeData(data, sourceNodeHandle);
            if (sourceNode != null)
            {
                UnlinkPanelFromNode(data, sourceNode, panelData);
                changed = true;
            }
        }

        // The target is fetched and checked again after the unlink, before anything is linked into
        // it.
        targetNode = GetNodeData(data, targetNodeHandle.Handle);
        if (targetNode == null || targetNode->Kind != DockNodeKind.Tabs)
        {
            return changed;
        }

        if (referencePanelHandle.IsNull)
        {
            LinkPanelAtEnd(data, targetNodeHandle.Handle, targetNode, panelData);
        }
        else
        {
            LinkPanelBefore(data, targetNodeHandle.Handle, targetNode, panelData, referencePanelHandle);
        }
        changed = true;

        if (!HandlesEqual(targetNode->ActivePanel, panelData->Handle))
        {
            targetNode->ActivePanel = panelData->Handle;
        }

        // Runs after linking. If the target is the source's sibling, the collapse copies the
        // target's contents into the parent slot, and CollapseParentIntoSibling repoints the moved
        // panels, this one included, at that slot.
        if (!sourceNodeHandle.IsNull && !HandlesEqual(sourceNodeHandle, targetNodeHandle.Handle))
        {
            CleanupEmptyNode(data, sourceNodeHandle);
        }

        return changed;
    }

    /// <summary>
    /// Splits the target tab node and places the panel into the new half. An empty target is not
    /// split, and the panel just becomes a tab there. Left and Right split along X, Top and Bottom
    /// along Y, and Left or Top put the new half first. Example: placing P to the Right of a node
    /// holding A and B makes that node an X split whose first child holds A, B and whose second
    /// holds only P.
    /// </summary>
    private static bool ApplyPlacePanelAsSplit(DockWorkspaceData* data, in DockTransaction transaction)
    {
        if (GetPanelData(data, transaction.Panel) == null)
        {
            return false;
        }

        var targetNode = ResolveTargetNode(data, in transaction, out var resolvedNodeHandle);
        if (targetNode == null)
        {
            return false;
        }

        if (targetNode->Kind != DockNodeKind.Tabs)
        {
            PgDebug.RuntimeAssert(false, "Split placement currently only targets tab nodes.");
            return false;
        }

        if (targetNode->PanelCount == 0)
        {
            var tabTransaction = transaction;
            tabTransaction.Placement = DockPlacementKind.Tab;
            return ApplyPlacePanelAsTab(data, in tabTransaction);
        }

        var splitAxis = transaction.Placement is DockPlacementKind.Left or DockPlacementKind.Right
            ? DockSplitAxis.X
            : DockSplitAxis.Y;
        bool insertBefore = transaction.Placement is DockPlacementKind.Left or DockPlacementKind.Top;

        // SplitTabsNode keeps the target's handle for the split, so the host root or parent link
        // that pointed at it stays valid.
        var sourceNodeHandle = SplitTabsNode(data, resolvedNodeHandle, splitAxis, insertBefore, transaction.SplitRatio01);
        if (sourceNodeHandle.IsNull())
        {
            return false;
        }

        var placeTransaction = transaction;
        // Node now names the new half, which ResolveTargetNode prefers over Host.
        placeTransaction.Node = sourceNodeHandle;
        placeTransaction.Placement = DockPlacementKind.Tab;
        placeTransaction.Host = default;

        return ApplyPlacePanelAsTab(data, in placeTransaction);
    }

    /// <summary>
    /// Activates a panel within its own node. An unplaced panel, or one already active, reports no
    /// change.
    /// </summary>
    private static bool ApplySetActivePanel(DockWorkspaceData* data, in DockTransaction transaction)
    {
        var panelData = GetPanelData(data, transaction.Panel);
        if (panelData == null || panelData->ParentNode.IsNull)
        {
            return false;
        }

        var nodeData = GetNodeData(data, panelData->ParentNode);
        if (nodeData == null || HandlesEqual(nodeData->ActivePanel, panelData->Handle))
        {
            return false;
        }

        nodeData->ActivePanel = panelData->Handle;
        return true;
    }

    /// <summary>
    /// Only split nodes accept a ratio. The value passes through ClampSplitRatio, and a difference
    /// of 0.0001 or less counts as unchanged, so a tiny float difference does not report a change.
    /// </summary>
    private static bool ApplySetSplitRatio(DockWorkspaceData* data, in DockTransaction transaction)
    {
        if (transaction.Node.IsNull())
        {
            return false;
        }

        var nodeData = GetNodeData(data, transaction.Node.Handle);
        if (nodeData == null || nodeData->Kind != DockNodeKind.Split)
        {
            return false;
        }

        float clampedRatio = ClampSplitRatio(transaction.SplitRatio01);
        if (PgMath.Abs(nodeData->SplitRatio01 - clampedRatio) <= 0.0001f)
        {
            return false;
        }

        nodeData->SplitRatio01 = clampedRatio;
        return true;
    }

    /// <summary>
    /// Creates a new floating host at the requested rect, with the default size filled in for a
    /// non-positive width or height, and moves the panel into its root as a tab. If the panel ends
    /// up elsewhere, the empty floating host is removed by the normalization that ApplyTransactions
    /// runs afterwards.
    /// </summary>
    private static bool ApplyFloatPanel(DockWorkspaceData* data, in DockTransaction transaction)
    {
        var panelData = GetPanelData(data, transaction.Panel);
        if (panelData == null)
        {
            return false;
        }

        var floatRect = NormalizeFloatingRect(transaction.Rect);
        var floatingHost = CreateFloatingHost(data, floatRect);

        var placeTransaction = transaction;
        placeTransaction.Type = DockTransactionType.PlacePanel;
        placeTransaction.Host = floatingHost;
        placeTransaction.Node = default;
        placeTransaction.Placement = DockPlacementKind.Tab;
        return ApplyPlacePanelAsTab(data, in placeTransaction);
    }

    /// <summary>
    /// Detaches a placed panel and collapses its node if that node became empty. The panel stays
    /// allocated and registered under its id, so it can be placed again later.
    /// </summary>
    private static bool ApplyRemovePanel(DockWorkspaceData* data, in DockTransaction transaction)
    {
        var panelData = GetPanelData(data, transaction.Panel);
        if (panelData == null)
        {
            return false;
        }

        var nodeHandle = panelData->ParentNode;
        if (nodeHandle.IsNull)
        {
            return false;
        }

        var nodeData = GetNodeData(data, nodeHandle);
        if (nodeData == null)
        {
            return false;
        }

        UnlinkPanelFromNode(data, nodeData, panelData);
        CleanupEmptyNode(data, nodeHandle);
        return true;
    }

    /// <summary>
    /// Moves all of one host's content into a node of another host, then drops the source host.
    /// Merging into a node of the same host is refused. None and Tab merge panel lists, and the
    /// four sides graft the source tree beside the target node.
    /// </summary>
    private static bool ApplyMergeHost(DockWorkspaceData* data, in DockTransaction transaction)
    {
        var sourceHost = GetHostData(data, transaction.Host.Handle);
        if (sourceHost == null || sourceHost->RootNode.IsNull)
        {
            return false;
        }

        var targetNode = ResolveTargetNode(data, in transaction, out var resolvedNodeHandle);
        if (targetNode == null)
        {
            return false;
        }

        if (HandlesEqual(sourceHost->Handle, targetNode->Host))
        {
            return false;
        }

        if (transaction.Placement == DockPlacementKind.None || transaction.Placement == DockPlacementKind.Tab)
        {
            return ApplyMergeHostAsTab(data, sourceHost, resolvedNodeHandle, transaction.ReferencePanel);
        }

        if (transaction.Placement is DockPlacementKind.Left or DockPlacementKind.Right or DockPlacementKind.Top or DockPlacementKind.Bottom)
        {
            return ApplyMergeHostAsSplit(data, sourceHost, resolvedNodeHandle, transaction.Placement, transaction.SplitRatio01);
        }

        PgDebug.RuntimeAssert(false, "Unsupported host merge placement.");
        return false;
    }

    /// <summary>
    /// Accepts only a source whose root is a nonempty tab node, so a split source tree is refused
    /// here. Each source panel is detached by hand and linked into the target before the same
    /// reference, which keeps source order: sources A, B dropped before target panel R give A, B,
    /// R. The source's active panel becomes the target's active one. The source root is emptied
    /// before it is freed, so FreeSubtree finds no panels to detach.
    /// </summary>
    private static bool ApplyMergeHostAsTab(DockWorkspaceData* data, DockHostData* sourceHost, DockNodeHandle targetNodeHandle, DockPanelId referencePanel)
    {
        var sourceRootNode = GetNodeData(data, sourceHost->RootNode);
        var targetNode = GetNodeData(data, targetNodeHandle.Handle);
        if (sourceRootNode == null || targetNode == null || sourceRootNode->Kind != DockNodeKind.Tabs || targetNode->Kind != DockNodeKind.Tabs)
        {
            return false;
        }

        if (sourceRootNode->PanelCount <= 0 || sourceRootNode->FirstPanel.IsNull)
        {
            return false;
        }

        // Saved before the host is destroyed, because sourceHost points into the slot that
        // DestroyHostContainer frees.
        var sourceRootNodeHandle = sourceHost->RootNode;
        var sourceActivePanel = sourceRootNode->ActivePanel;
        // The moving panel is null because none of the merged panels is in the target yet, so the
        // self-reference case cannot arise.
        var referencePanelHandle = ResolveReferencePanelHandle(data, targetNodeHandle.Handle, referencePanel, null);
        bool changed = false;

        var panelHandle = sourceRootNode->FirstPanel;
        while (!panelHandle.IsNull)
        {
            var panelData = GetPanelData(data, panelHandle);
            if (panelData == null)
            {
                break;
            }

            // The next handle is read before relinking, because linking rewrites NextPanel.
            var nextPanelHandle = panelData->NextPanel;
            panelData->PrevPanel = default;
            panelData->NextPanel = default;

            if (referencePanelHandle.IsNull)
            {
                LinkPanelAtEnd(data, targetNodeHandle.Handle, targetNode, panelData);
            }
            else
            {
                LinkPanelBefore(data, targetNodeHandle.Handle, targetNode, panelData, referencePanelHandle);
            }

            changed = true;
            panelHandle = nextPanelHandle;
        }

        sourceRootNode->FirstPanel = default;
        sourceRootNode->LastPanel = default;
        sourceRootNode->ActivePanel = default;
        sourceRootNode->PanelCount = 0;

        // The target's active panel changes only when the source had one.
        if (!sourceActivePanel.IsNull)
        {
            targetNode->ActivePanel = sourceActivePanel;
        }

        DestroyHostContainer(data, sourceHost->Handle);
        FreeSubtree(data, sourceRootNodeHandle);
        return changed;
    }

    /// <summary>
    /// Grafts the source host's whole tree beside a nonempty target tab node. The target slot
    /// becomes the split, its former panels move into a new tab child, and the source root becomes
    /// the other child after RetargetSubtree rewrites host and parent links through it. Only the
    /// host container is destroyed, and the source nodes are reused in place. Left or Top puts the
    /// source first.
    /// </summary>
    private static bool ApplyMergeHostAsSplit(DockWorkspaceData* data, DockHostData* sourceHost, DockNodeHandle targetNodeHandle, DockPlacementKind placement, float splitRatio01)
    {
        var targetNode = GetNodeData(data, targetNodeHandle.Handle);
        var sourceRootNode = GetNodeData(data, sourceHost->RootNode);
        if (targetNode == null || sourceRootNode == null || targetNode->Kind != DockNodeKind.Tabs)
        {
            return false;
        }

        if (targetNode->PanelCount <= 0 || targetNode->FirstPanel.IsNull)
        {
            return false;
        }

        var splitAxis = placement is DockPlacementKind.Left or DockPlacementKind.Right
            ? DockSplitAxis.X
            : DockSplitAxis.Y;
        bool insertBefore = placement is DockPlacementKind.Left or DockPlacementKind.Top;

        var targetParentHandle = targetNode->Host;
        var sourceRootNodeHandle = sourceHost->RootNode;
        // A by-value copy taken before the target is rewritten as a split, so the original panel
        // list stays readable.
        var originalTargetState = *targetNode;

        var originalTargetChild = CreateTabsNode(data, targetParentHandle, targetNodeHandle.Handle);
        var originalTargetChildNode = GetNodeData(data, originalTargetChild.Handle);
        if (originalTargetChildNode == null)
        {
            return false;
        }

        originalTargetChildNode->FirstPanel = originalTargetState.FirstPanel;
        originalTargetChildNode->LastPanel = originalTargetState.LastPanel;
        originalTargetChildNode->ActivePanel = originalTargetState.ActivePanel;
        originalTargetChildNode->PanelCount = originalTargetState.PanelCount;

        // Links between the panels are unchanged. Only their parent node and host move to the new
        // child.
        var panelHandle = originalTargetState.FirstPanel;
        while (!panelHandle.IsNull)
        {
            var panelData = GetPanelData(data, panelHandle);
            if (panelData == null)
            {
                break;
            }

            panelData->ParentNode = originalTargetChild.Handle;
            panelData->Host = targetParentHandle;
            panelHandle = panelData->NextPanel;
        }

        // The source root's parent becomes the target slot, which turns into the split just below.
        RetargetSubtree(data, sourceRootNodeHandle, targetParentHandle, targetNodeHandle.Handle);

        targetNode->Kind = DockNodeKind.Split;
        targetNode->SplitAxis = splitAxis;
        targetNode->SplitRatio01 = ClampSplitRatio(splitRatio01);
        targetNode->FirstPanel = default;
        targetNode->LastPanel = default;
        targetNode->ActivePanel = default;
        targetNode->PanelCount = 0;

        if (insertBefore)
        {
            targetNode->FirstChild = sourceRootNodeHandle;
            targetNode->SecondChild = originalTargetChild.Handle;
        }
        else
        {
            targetNode->FirstChild = originalTargetChild.Handle;
            targetNode->SecondChild = sourceRootNodeHandle;
        }

        // The source tree lives on as a child, so only the host slot and its id entry are freed.
        DestroyHostContainer(data, sourceHost->Handle);
        return true;
    }

    /// <summary>
    /// The target was checked when it was set, but the layout may have changed since, so a
    /// non-floating drop is checked again with the stored reference, which is already resolved. A
    /// failed check abandons the commit, and the session is already cleared. The transaction is
    /// queued and ApplyTransactions runs at once, which also applies anything queued earlier.
    /// </summary>
    private static bool CommitDraggedPanel(DockWorkspaceData* data, in DockDragSessionData session)
    {
        var panelData = GetPanelData(data, session.Panel);
        if (panelData == null)
        {
            return false;
        }

        if (!session.WillFloat)
        {
            var targetNodeHandle = new DockNodeHandle { Handle = session.TargetNode };
            if (targetNodeHandle.IsNull() ||
                !CanDrop(
                    data,
                    in session,
                    targetNodeHandle,
                    session.Placement == DockPlacementKind.None ? DockPlacementKind.Tab : session.Placement,
                    session.ReferencePanel,
                    session.HasTabInsertionAnchor))
            {
                return false;
            }
        }

        var requestTransaction = new DockTransaction
        {
            Panel = new DockPanelId { Id = panelData->Id },
            ReferencePanel = GetPanelId(data, session.ReferencePanel),
            HasTabInsertionAnchor = session.HasTabInsertionAnchor,
        };

        // A missing target falls back to floating at the preview rect.
        if (session.WillFloat || session.TargetNode.IsNull)
        {
            requestTransaction.Type = DockTransactionType.FloatPanel;
            requestTransaction.Rect = session.PreviewRect;
        }
        else
        {
            requestTransaction.Type = DockTransactionType.PlacePanel;
            requestTransaction.Node = new DockNodeHandle { Handle = session.TargetNode };
            requestTransaction.Placement = session.Placement == DockPlacementKind.None ? DockPlacementKind.Tab : session.Placement;
        }

        EnqueueTransaction(data, in requestTransaction);
        return ApplyTransactions(data);
    }

    /// <summary>
    /// A floating commit only moves the host: its rect becomes the preview, with the default size
    /// for non-positive dimensions, and no transaction is used. Any other commit is checked again
    /// and becomes a MergeHost transaction.
    /// </summary>
    private static bool CommitDraggedHost(DockWorkspaceData* data, in DockDragSessionData session)
    {
        var hostData = GetHostData(data, session.Host);
        if (hostData == null || hostData->RootNode.IsNull)
        {
            return false;
        }

        if (session.WillFloat || session.TargetNode.IsNull)
        {
            var normalizedRect = NormalizeFloatingRect(session.PreviewRect);
            bool changed = !hostData->LastRect.Equals(normalizedRect);
            hostData->LastRect = normalizedRect;
            return changed;
        }

        var targetNodeHandle = new DockNodeHandle { Handle = session.TargetNode };
        if (!CanDrop(
            data,
            in session,
            targetNodeHandle,
            session.Placement == DockPlacementKind.None ? DockPlacementKind.Tab : session.Placement,
            session.ReferencePanel,
            session.HasTabInsertionAnchor))
        {
            return false;
        }

        var transaction = new DockTransaction
        {
            Type = DockTransactionType.MergeHost,
            Host = new DockHostId { Handle = hostData->Handle },
            ReferencePanel = GetPanelId(data, session.ReferencePanel),
            HasTabInsertionAnchor = session.HasTabInsertionAnchor,
            Node = new DockNodeHandle { Handle = session.TargetNode },
            Placement = session.Placement == DockPlacementKind.None ? DockPlacementKind.Tab : session.Placement
        };

        EnqueueTransaction(data, in transaction);
        return ApplyTransactions(data);
    }

    /// <summary>
    /// The acceptance test shared by previews, drop-target probing and commits. A drop can only
    /// target a tab node, and the remaining rules depend on whether a panel or a floating host is
    /// being dragged.
    /// </summary>
    private static bool CanDrop(
        DockWorkspaceData* data,
        in DockDragSessionData session,
        DockNodeHandle node,
        DockPlacementKind placement,
        SlotHandle referencePanelHandle,
        bool hasTabInsertionAnchor)
    {
        var targetNode = GetNodeData(data, node.Handle);
        if (targetNode == null || targetNode->Kind != DockNodeKind.Tabs)
        {
            return false;
        }

        return session.SubjectKind switch
        {
            DockDragSubjectKind.Panel => CanDropDraggedPanel(data, in session, node.Handle, targetNode, placement, referencePanelHandle, hasTabInsertionAnchor),
            DockDragSubjectKind.Host => CanDropDraggedHost(data, in session, targetNode, placement, hasTabInsertionAnchor),
            _ => false
        };
    }

    /// <summary>
    /// A tab drop into another node is always allowed. Within the same node it needs an insertion
    /// anchor and must actually move the panel. With tabs A, B, C, dragging C to the end is
    /// refused, and inserting B before C, its own successor, is refused. Split drops need a
    /// nonempty target, and splitting a node by one of its own panels needs at least two panels so
    /// neither side is empty.
    /// </summary>
    private static bool CanDropDraggedPanel(
        DockWorkspaceData* data,
        in DockDragSessionData session,
        SlotHandle targetNodeHandle,
        DockNodeData* targetNode,
        DockPlacementKind placement,
        SlotHandle referencePanelHandle,
        bool hasTabInsertionAnchor)
    {
        var panelData = GetPanelData(data, session.Panel);
        if (panelData == null || panelData->ParentNode.IsNull)
        {
            return false;
        }

        bool sameNode = HandlesEqual(panelData->ParentNode, targetNodeHandle);

        if (placement == DockPlacementKind.Tab)
        {
            if (!sameNode)
            {
                return true;
            }

            if (!hasTabInsertionAnchor)
            {
                return false;
            }

            if (referencePanelHandle.IsNull)
            {
                return !HandlesEqual(targetNode->LastPanel, panelData->Handle);
            }

            return !HandlesEqual(referencePanelHandle, panelData->NextPanel);
        }

        if (placement is DockPlacementKind.Left or DockPlacementKind.Right or DockPlacementKind.Top or DockPlacementKind.Bottom)
        {
            if (targetNode->PanelCount <= 0)
            {
                return false;
            }

            return !sameNode || targetNode->PanelCount > 1;
        }

        return false;
    }

    /// <summary>
    /// A host cannot be dropped on any node of its own tree. A tab drop needs a source root that is
    /// a nonempty tab node, matching what ApplyMergeHostAsTab accepts. A side drop needs a nonempty
    /// target and no tab insertion anchor.
    /// </summary>
    private static bool CanDropDraggedHost(
        DockWorkspaceData* data,
        in DockDragSessionData session,
        DockNodeData* targetNode,
        DockPlacementKind placement,
        bool hasTabInsertionAnchor)
    {
        var sourceHost = GetHostData(data, session.Host);
        if (sourceHost == null || sourceHost->RootNode.IsNull)
        {
            return false;
        }

        if (HandlesEqual(targetNode->Host, sourceHost->Handle))
        {
            return false;
        }

        var sourceRootNode = GetNodeData(data, sourceHost->RootNode);
        if (sourceRootNode == null)
        {
            return false;
        }

        return placement switch
        {
            DockPlacementKind.Tab => sourceRootNode->Kind == DockNodeKind.Tabs && sourceRootNode->PanelCount > 0,
            DockPlacementKind.Left or DockPlacementKind.Right or DockPlacementKind.Top or DockPlacementKind.Bottom =>
                !hasTabInsertionAnchor && targetNode->PanelCount > 0,
            _ => false
        };
    }

    /// <summary>
    /// Prefers an explicit node and otherwise uses the root of the transaction's host. The returned
    /// pointer can be null even when a handle is set, if that slot no longer resolves, and callers
    /// test only the pointer.
    /// </summary>
    private static DockNodeData* ResolveTargetNode(DockWorkspaceData* data, in DockTransaction transaction, out DockNodeHandle targetNodeHandle)
    {
        if (!transaction.Node.IsNull())
        {
            targetNodeHandle = transaction.Node;
            return GetNodeData(data, transaction.Node.Handle);
        }

        var hostData = GetHostData(data, transaction.Host.Handle);
        if (hostData != null)
        {
            targetNodeHandle = new DockNodeHandle { Handle = hostData->RootNode };
            return GetNodeData(data, hostData->RootNode);
        }

        targetNodeHandle = default;
        return null;
    }

    /// <summary>
    /// Appends to the node's doubly linked tab list and increments PanelCount. The panel's host,
    /// parent and neighbour fields are overwritten, so it must already be detached from any other
    /// list. The first panel linked into a node with no active panel becomes active.
    /// </summary>
    private static void LinkPanelAtEnd(DockWorkspaceData* data, SlotHandle nodeHandle, DockNodeData* node, DockPanelData* panel)
    {
        panel->Host = node->Host;
        panel->ParentNode = nodeHandle;
        panel->PrevPanel = node->LastPanel;
        panel->NextPanel = default;

        if (node->LastPanel.IsNull)
        {
            node->FirstPanel = panel->Handle;
        }
        else
        {
            var lastPanel = GetPanelData(data, node->LastPanel);
            if (lastPanel != null)
            {
                lastPanel->NextPanel = panel->Handle;
            }
        }

        node->LastPanel = panel->Handle;
        node->PanelCount++;

        if (node->ActivePanel.IsNull)
        {
            node->ActivePanel = panel->Handle;
        }
    }

    /// <summary>
    /// Inserts before a reference panel that belongs to this node. A null or foreign reference
    /// falls back to appending. Inserting before an existing panel never changes the tail, so
    /// LastPanel is set only when it was empty.
    /// </summary>
    private static void LinkPanelBefore(
        DockWorkspaceData* data,
        SlotHandle nodeHandle,
        DockNodeData* node,
        DockPanelData* panel,
        SlotHandle referencePanelHandle)
    {
        if (referencePanelHandle.IsNull)
        {
            LinkPanelAtEnd(data, nodeHandle, node, panel);
            return;
        }

        var referencePanel = GetPanelData(data, referencePanelHandle);
        if (referencePanel == null || !HandlesEqual(referencePanel->ParentNode, nodeHandle))
        {
            LinkPanelAtEnd(data, nodeHandle, node, panel);
            return;
        }

        panel->Host = node->Host;
        panel->ParentNode = nodeHandle;
        panel->PrevPanel = referencePanel->PrevPanel;
        panel->NextPanel = referencePanelHandle;

        // A missing previous panel means the reference was the head, so the new panel becomes
        // FirstPanel.
        var prevPanel = GetPanelData(data, referencePanel->PrevPanel);
        if (prevPanel != null)
        {
            prevPanel->NextPanel = panel->Handle;
        }
        else
        {
            node->FirstPanel = panel->Handle;
        }

        referencePanel->PrevPanel = panel->Handle;
        node->PanelCount++;

        if (node->LastPanel.IsNull)
        {
            node->LastPanel = panel->Handle;
        }

        if (node->ActivePanel.IsNull)
        {
            node->ActivePanel = panel->Handle;
        }
    }

    /// <summary>
    /// Turns a reference id into a handle that is valid for the target node. A panel outside that
    /// node resolves to null, which means append. A reference to the moving panel itself resolves
    /// to that panel's successor, so before itself means its current position. For the last panel
    /// that successor is null, which means the end.
    /// </summary>
    private static SlotHandle ResolveReferencePanelHandle(DockWorkspaceData* data, SlotHandle targetNodeHandle, DockPanelId referencePanel, DockPanelData* movingPanel)
    {
        var referencePanelData = GetPanelData(data, referencePanel);
        if (referencePanelData == null || !HandlesEqual(referencePanelData->ParentNode, targetNodeHandle))
        {
            return default;
        }

        if (movingPanel != null && HandlesEqual(referencePanelData->Handle, movingPanel->Handle))
        {
            return movingPanel->NextPanel;
        }

        return referencePanelData->Handle;
    }

    /// <summary>
    /// Removes a panel from its node's list and patches the head or tail when the panel was at an
    /// end. An active panel passes activity to its next neighbour, to its previous one when it was
    /// last, or to none when it was alone. PanelCount never drops below zero. The panel ends fully
    /// detached.
    /// </summary>
    private static void UnlinkPanelFromNode(DockWorkspaceData* data, DockNodeData* node, DockPanelData* panel)
    {
        var prevPanel = GetPanelData(data, panel->PrevPanel);
        var nextPanel = GetPanelData(data, panel->NextPanel);

        if (prevPanel != null)
        {
            prevPanel->NextPanel = panel->NextPanel;
        }
        else
        {
            node->FirstPanel = panel->NextPanel;
        }

        if (nextPanel != null)
        {
            nextPanel->PrevPanel = panel->PrevPanel;
        }
        else
        {
            node->LastPanel = panel->PrevPanel;
        }

        if (HandlesEqual(node->ActivePanel, panel->Handle))
        {
            node->ActivePanel = nextPanel != null ? nextPanel->Handle : panel->PrevPanel;
        }

        if (node->PanelCount > 0)
        {
            node->PanelCount--;
        }

        panel->Host = default;
        panel->ParentNode = default;
        panel->PrevPanel = default;
        panel->NextPanel = default;
    }

    private static DockPanelId GetPanelId(DockWorkspaceData* data, SlotHandle panelHandle)
    {
        var panelData = GetPanelData(data, panelHandle);
        return panelData == null ? default : new DockPanelId { Id = panelData->Id };
    }

    /// <summary>
    /// Recursively rewrites host and parent on every node of a subtree, and host and parent node on
    /// every panel, for moving a whole tree under another node. The parent given for the top node
    /// is the node it is attached to.
    /// </summary>
    private static void RetargetSubtree(DockWorkspaceData* data, SlotHandle nodeHandle, SlotHandle hostHandle, SlotHandle parentHandle)
    {
        var nodeData = GetNodeData(data, nodeHandle);
        if (nodeData == null)
        {
            return;
        }

        nodeData->Host = hostHandle;
        nodeData->Parent = parentHandle;

        if (nodeData->Kind == DockNodeKind.Split)
        {
            RetargetSubtree(data, nodeData->FirstChild, hostHandle, nodeHandle);
            RetargetSubtree(data, nodeData->SecondChild, hostHandle, nodeHandle);
            return;
        }

        var panelHandle = nodeData->FirstPanel;
        while (!panelHandle.IsNull)
        {
            var panelData = GetPanelData(data, panelHandle);
            if (panelData == null)
            {
                break;
            }

            panelData->Host = hostHandle;
            panelData->ParentNode = nodeHandle;
            panelHandle = panelData->NextPanel;
        }
    }

    /// <summary>
    /// Turns a tab node into a split in place and returns the new empty child. The node keeps its
    /// handle, so every reference to it stays valid, while its panels move to a new child placed
    /// second or first. The other child is new and empty. Both children get the original host and
    /// the split as their parent. Returns default if the target is not a tab node.
    /// </summary>
    private static DockNodeHandle SplitTabsNode(DockWorkspaceData* data, DockNodeHandle targetNodeHandle, DockSplitAxis axis, bool insertBefore, float splitRatio01)
    {
        var targetNode = GetNodeData(data, targetNodeHandle.Handle);
        if (targetNode == null || targetNode->Kind != DockNodeKind.Tabs)
        {
            return default;
        }

        // Copied by value before the node is rewritten, so the panel list and host stay readable
        // after the fields are cleared.
        var originalTargetState = *targetNode;

        var originalTargetChild = CreateTabsNode(data, originalTargetState.Host, targetNodeHandle.Handle);
        var sourceChild = CreateTabsNode(data, originalTargetState.Host, targetNodeHandle.Handle);
        var originalTargetChildNode = GetNodeData(data, originalTargetChild.Handle);
        var sourceChildNode = GetNodeData(data, sourceChild.Handle);
        if (originalTargetChildNode == null || sourceChildNode == null)
        {
            return default;
        }

        originalTargetChildNode->FirstPanel = originalTargetState.FirstPanel;
        originalTargetChildNode->LastPanel = originalTargetState.LastPanel;
        originalTargetChildNode->ActivePanel = originalTargetState.ActivePanel;
        originalTargetChildNode->PanelCount = originalTargetState.PanelCount;

        var panelHandle = originalTargetState.FirstPanel;
        while (!panelHandle.IsNull)
        {
            var panelData = GetPanelData(data, panelHandle);
            if (panelData == null)
            {
                break;
            }

            panelData->ParentNode = originalTargetChild.Handle;
            panelData->Host = originalTargetState.Host;
            panelHandle = panelData->NextPanel;
        }

        targetNode->Kind = DockNodeKind.Split;
        targetNode->SplitAxis = axis;
        targetNode->SplitRatio01 = ClampSplitRatio(splitRatio01);
        targetNode->FirstPanel = default;
        targetNode->LastPanel = default;
        targetNode->ActivePanel = default;
        targetNode->PanelCount = 0;

        if (insertBefore)
        {
            targetNode->FirstChild = sourceChild.Handle;
            targetNode->SecondChild = originalTargetChild.Handle;
        }
        else
        {
            targetNode->FirstChild = originalTargetChild.Handle;
            targetNode->SecondChild = sourceChild.Handle;
        }

        return sourceChild;
    }

    /// <summary>
    /// Like CreateRootTabsNode but with an explicit parent, for children created under a split.
    /// </summary>
    private static DockNodeHandle CreateTabsNode(DockWorkspaceData* data, SlotHandle hostHandle, SlotHandle parentHandle)
    {
        var nodeData = data->Nodes.AssignSlotZeroed(out var nodeHandle);
        nodeData->Handle = nodeHandle;
        nodeData->Host = hostHandle;
        nodeData->Parent = parentHandle;
        nodeData->Kind = DockNodeKind.Tabs;
        nodeData->SplitRatio01 = 0.5f;
        return new DockNodeHandle { Handle = nodeHandle };
    }

    /// <summary>
    /// Only the allocation context survives Dispose, and Init then reuses it. Every other field
    /// starts over.
    /// </summary>
    private static void ResetWorkspaceData(DockWorkspaceData* data)
    {
        var allocationContext = data->AllocationContext;
        Dispose(data);
        Init(data, allocationContext);
    }

    /// <summary>
    /// Repairs each host tree and prunes hosts. A host with a missing root gets a fresh empty one,
    /// and then its tree is normalized. A host that is not Main and whose tree holds no panels is
    /// removed after the loop, while Main hosts survive even when empty. Returns true if anything
    /// was repaired or removed.
    /// </summary>
    private static bool NormalizeWorkspace(DockWorkspaceData* data)
    {
        bool changed = false;
        var hostsToRemove = ArenaList<SlotHandle>.Create(data->AllocationContext, 4);

        try
        {
            var hostIterator = data->Hosts.GetEnumerator();
            while (hostIterator.MoveNext())
            {
                var hostData = hostIterator.CurrentValue;
                if (hostData == null)
                {
                    continue;
                }

                // A root that is null or no longer resolves is replaced before normalization.
                if (hostData->RootNode.IsNull || GetNodeData(data, hostData->RootNode) == null)
                {
                    var hostHandle = hostData->Handle;
                    var replacementRootNode = CreateRootTabsNode(data, hostHandle);
                    hostData->RootNode = replacementRootNode.Handle;
                    changed = true;
                }

                // NormalizeNode may copy a child's contents into the root slot, but the root
                // handle stays the same. It is read again afterwards.
                changed |= NormalizeNode(data, hostData->RootNode);
                var rootNodeData = GetNodeData(data, hostData->RootNode);

                // If the root is missing after normalization it is replaced, and the host is not
                // considered for removal in this pass.
                if (rootNodeData == null)
                {
                    var hostHandle = hostData->Handle;
                    var replacementRootNode = CreateRootTabsNode(data, hostHandle);
                    hostData->RootNode = replacementRootNode.Handle;
                    changed = true;
                    continue;
                }

                // Removal waits until the enumeration ends, as in ClearLayout.
                if (hostData->Kind != DockHostKind.Main && IsNodeEmpty(data, hostData->RootNode))
                {
                    hostsToRemove.Add(hostData->Handle);
                    continue;
                }
            }

            for (int i = 0; i < hostsToRemove.Count; ++i)
            {
                RemoveHost(data, hostsToRemove[i]);
                changed = true;
            }
        }
        finally
        {
            hostsToRemove.Dispose();
        }

        return changed;
    }

    /// <summary>
    /// Post-order repair of a subtree that returns true on any change. Splits normalize their
    /// children first. If both children are empty the split becomes an empty tab node, if only one
    /// is empty the split takes over the sibling's contents, and otherwise child links are fixed
    /// and stray panel fields are cleared. Tab nodes rebuild FirstPanel, LastPanel, PanelCount and
    /// back links by walking the list from FirstPanel.
    /// </summary>
    private static bool NormalizeNode(DockWorkspaceData* data, SlotHandle nodeHandle)
    {
        var nodeData = GetNodeData(data, nodeHandle);
        if (nodeData == null)
        {
            return false;
        }

        bool changed = false;

        if (nodeData->Kind == DockNodeKind.Split)
        {
            changed |= NormalizeNode(data, nodeData->FirstChild);
            changed |= NormalizeNode(data, nodeData->SecondChild);

            // Read again after the recursive calls instead of reusing the pointer taken before
            // them.
            nodeData = GetNodeData(data, nodeHandle);
            if (nodeData == null)
            {
                return changed;
            }

            var firstChildEmpty = nodeData->FirstChild.IsNull || IsNodeEmpty(data, nodeData->FirstChild);
            var secondChildEmpty = nodeData->SecondChild.IsNull || IsNodeEmpty(data, nodeData->SecondChild);
            if (firstChildEmpty && secondChildEmpty)
            {
                if (!nodeData->FirstChild.IsNull)
                {
                    FreeSubtree(data, nodeData->FirstChild);
                }
                // The equality check keeps the same subtree from being freed twice when both child
                // handles name one node.
                if (!nodeData->SecondChild.IsNull && !HandlesEqual(nodeData->SecondChild, nodeData->FirstChild))
                {
                    FreeSubtree(data, nodeData->SecondChild);
                }

                ConvertNodeToEmptyTabs(nodeData);
                return true;
            }

            if (firstChildEmpty != secondChildEmpty)
            {
                var emptyChildHandle = firstChildEmpty ? nodeData->FirstChild : nodeData->SecondChild;
                var siblingChildHandle = firstChildEmpty ? nodeData->SecondChild : nodeData->FirstChild;

                CollapseParentIntoSibling(data, nodeHandle, siblingChildHandle);

                // The empty child is no longer reachable via the tree — release it.
                if (!emptyChildHandle.IsNull) (*data).Nodes.FreeSlot(in emptyChildHandle);
                // After the collapse this slot holds the sibling's contents, so the sibling's
                // original slot is freed too.
                if (!siblingChildHandle.IsNull) (*data).Nodes.FreeSlot(in siblingChildHandle);

                changed = true;
                // The merged contents are normalized again under this handle, because a sibling
                // that was itself a split may need repair of its own.
                return NormalizeNode(data, nodeHandle) || changed;
            }

            var firstChildData = GetNodeData(data, nodeData->FirstChild);
            var secondChildData = GetNodeData(data, nodeData->SecondChild);
            if (firstChildData != null)
            {
                if (!HandlesEqual(firstChildData->Parent, nodeHandle))
                {
                    firstChildData->Parent = nodeHandle;
                    changed = true;
                }
                if (!HandlesEqual(firstChildData->Host, nodeData->Host))
                {
                    firstChildData->Host = nodeData->Host;
                    changed = true;
                }
            }

            if (secondChildData != null)
            {
                if (!HandlesEqual(secondChildData->Parent, nodeHandle))
                {
                    secondChildData->Parent = nodeHandle;
                    changed = true;
                }
                if (!HandlesEqual(secondChildData->Host, nodeData->Host))
                {
                    secondChildData->Host = nodeData->Host;
                    changed = true;
                }
            }

            // A split holds no panels itself, so any leftover panel fields are cleared.
            if (!nodeData->FirstPanel.IsNull || !nodeData->LastPanel.IsNull || !nodeData->ActivePanel.IsNull || nodeData->PanelCount != 0)
            {
                nodeData->FirstPanel = default;
                nodeData->LastPanel = default;
                nodeData->ActivePanel = default;
                nodeData->PanelCount = 0;
                changed = true;
            }

            return changed;
        }

        // A None node, such as a zeroed slot, is treated as an empty tab node.
        if (nodeData->Kind == DockNodeKind.None)
        {
            nodeData->Kind = DockNodeKind.Tabs;
            changed = true;
        }

        if (!nodeData->FirstChild.IsNull || !nodeData->SecondChild.IsNull)
        {
            nodeData->FirstChild = default;
            nodeData->SecondChild = default;
            changed = true;
        }

        // normalizedLast trails the walk so that each panel's PrevPanel can be checked against the
        // entry actually before it. foundActive starts true when no panel is active, so that case
        // is not treated as a missing active panel.
        var normalizedFirst = default(SlotHandle);
        var normalizedLast = default(SlotHandle);
        var panelHandle = nodeData->FirstPanel;
        int normalizedCount = 0;
        bool foundActive = nodeData->ActivePanel.IsNull;

        while (!panelHandle.IsNull)
        {
            var panelData = GetPanelData(data, panelHandle);
            // A handle that does not resolve ends the list, and the last good panel's NextPanel is
            // cut. Example: A, then B, then a missing handle leaves A, B with B's next cleared,
            // LastPanel B and PanelCount 2.
            if (panelData == null)
            {
                if (!normalizedLast.IsNull)
                {
                    var brokenPanel = GetPanelData(data, normalizedLast);
                    if (brokenPanel != null)
                    {
                        brokenPanel->NextPanel = default;
                    }
                }
                panelHandle = default;
                changed = true;
                break;
            }

            if (normalizedFirst.IsNull)
            {
                normalizedFirst = panelHandle;
            }

            if (!HandlesEqual(panelData->ParentNode, nodeHandle))
            {
                panelData->ParentNode = nodeHandle;
                changed = true;
            }

            if (!HandlesEqual(panelData->Host, nodeData->Host))
            {
                panelData->Host = nodeData->Host;
                changed = true;
            }

            if (!HandlesEqual(panelData->PrevPanel, normalizedLast))
            {
                panelData->PrevPanel = normalizedLast;
                changed = true;
            }

            if (HandlesEqual(nodeData->ActivePanel, panelHandle))
            {
                foundActive = true;
            }

            normalizedLast = panelHandle;
            panelHandle = panelData->NextPanel;
            normalizedCount++;
        }

        if (!HandlesEqual(nodeData->FirstPanel, normalizedFirst))
        {
            nodeData->FirstPanel = normalizedFirst;
            changed = true;
        }

        if (!HandlesEqual(nodeData->LastPanel, normalizedLast))
        {
            nodeData->LastPanel = normalizedLast;
            changed = true;
        }

        if (nodeData->PanelCount != normalizedCount)
        {
            nodeData->PanelCount = normalizedCount;
            changed = true;
        }

        // An active panel not found in the list falls back to the first panel. An empty list has
        // no active panel.
        var normalizedActive = normalizedCount > 0
            ? (foundActive ? nodeData->ActivePanel : normalizedFirst)
            : default;

        if (!HandlesEqual(nodeData->ActivePanel, normalizedActive))
        {
            nodeData->ActivePanel = normalizedActive;
            changed = true;
        }

        return changed;
    }

    /// <summary>
    /// A handle that does not resolve counts as empty, and a split is empty only when both its
    /// subtrees are. A tab node is empty when either its count or its head says so.
    /// </summary>
    private static bool IsNodeEmpty(DockWorkspaceData* data, SlotHandle nodeHandle)
    {
        var nodeData = GetNodeData(data, nodeHandle);
        if (nodeData == null)
        {
            return true;
        }

        if (nodeData->Kind == DockNodeKind.Split)
        {
            return IsNodeEmpty(data, nodeData->FirstChild) && IsNodeEmpty(data, nodeData->SecondChild);
        }

        return nodeData->PanelCount <= 0 || nodeData->FirstPanel.IsNull;
    }

    /// <summary>
    /// Resets every layout field to those of a fresh tab node. The node's handle, parent and host
    /// are kept.
    /// </summary>
    private static void ConvertNodeToEmptyTabs(DockNodeData* node)
    {
        node->Kind = DockNodeKind.Tabs;
        node->SplitAxis = DockSplitAxis.None;
        node->SplitRatio01 = 0.5f;
        node->FirstChild = default;
        node->SecondChild = default;
        node->FirstPanel = default;
        node->LastPanel = default;
        node->ActivePanel = default;
        node->PanelCount = 0;
    }

    /// <summary>
    /// Fills in a default size of 360 by 260 for a non-positive width or height and keeps the
    /// position and any positive dimension. Example: width 0 and height 400 give width 360 and
    /// height 400.
    /// </summary>
    private static PgRect NormalizeFloatingRect(PgRect rect)
    {
        if (rect.Width <= 0)
        {
            rect.Width = 360;
        }

        if (rect.Height <= 0)
        {
            rect.Height = 260;
        }

        return rect;
    }

    /// <summary>
    /// Frees only the host slot and its id entry. The caller handles the nodes, which the merge
    /// paths either free or reuse.
    /// </summary>
    private static void DestroyHostContainer(DockWorkspaceData* data, SlotHandle hostHandle)
    {
        var hostData = GetHostData(data, hostHandle);
        if (hostData == null)
        {
            return;
        }

        data->HostLookup.Remove(hostData->Id);
        data->Hosts.FreeSlot(in hostHandle);
    }

    /// <summary>
    /// Frees the host's whole tree, which leaves its panels unplaced, and then frees the host and
    /// its id entry.
    /// </summary>
    private static void RemoveHost(DockWorkspaceData* data, SlotHandle hostHandle)
    {
        var hostData = GetHostData(data, hostHandle);
        if (hostData == null)
        {
            return;
        }

        var hostId = hostData->Id;

        if (!hostData->RootNode.IsNull)
        {
            FreeSubtree(data, hostData->RootNode);
        }

        data->HostLookup.Remove(hostId);
        data->Hosts.FreeSlot(in hostHandle);
    }

    /// <summary>
    /// Frees a subtree from the leaves up. Panels in freed tab nodes are detached but stay
    /// allocated and registered, so they become unplaced rather than destroyed. Child handles are
    /// read before recursing.
    /// </summary>
    private static void FreeSubtree(DockWorkspaceData* data, SlotHandle nodeHandle)
    {
        var nodeData = GetNodeData(data, nodeHandle);
        if (nodeData == null)
        {
            return;
        }

        if (nodeData->Kind == DockNodeKind.Split)
        {
            var firstChild = nodeData->FirstChild;
            var secondChild = nodeData->SecondChild;

            if (!firstChild.IsNull)
            {
                FreeSubtree(data, firstChild);
            }

            if (!secondChild.IsNull && !HandlesEqual(secondChild, firstChild))
            {
                FreeSubtree(data, secondChild);
            }
        }
        else
        {
            var panelHandle = nodeData->FirstPanel;
            while (!panelHandle.IsNull)
            {
                var panelData = GetPanelData(data, panelHandle);
                if (panelData == null)
                {
                    break;
                }

                var nextPanelHandle = panelData->NextPanel;
                panelData->Host = default;
                panelData->ParentNode = default;
                panelData->PrevPanel = default;
                panelData->NextPanel = default;
                panelHandle = nextPanelHandle;
            }
        }

        data->Nodes.FreeSlot(in nodeHandle);
    }

    /// <summary>
    /// Collapses an empty tab node out of its split parent. The parent slot takes over the
    /// sibling's contents, then the empty node and the sibling's old slot are freed. A root, a
    /// nonempty node, or a node whose parent is not a split is left alone, and empty roots are
    /// handled by NormalizeWorkspace. Example: split S with children E, empty, and T, holding A and
    /// B, ends as a tab node in S's slot holding A, B.
    /// </summary>
    private static void CleanupEmptyNode(DockWorkspaceData* data, SlotHandle nodeHandle)
    {
        var nodeData = GetNodeData(data, nodeHandle);
        if (nodeData == null || nodeData->Kind != DockNodeKind.Tabs || nodeData->PanelCount > 0 || nodeData->Parent.IsNull)
        {
            return;
        }

        var parentNode = GetNodeData(data, nodeData->Parent);
        if (parentNode == null || parentNode->Kind != DockNodeKind.Split)
        {
            return;
        }

        var siblingHandle = HandlesEqual(parentNode->FirstChild, nodeHandle) ? parentNode->SecondChild : parentNode->FirstChild;
        var siblingNode = GetNodeData(data, siblingHandle);
        if (siblingNode == null)
        {
            return;
        }

        CollapseParentIntoSibling(data, parentNode->Handle, siblingHandle);

        data->Nodes.FreeSlot(in nodeHandle);
        data->Nodes.FreeSlot(in siblingHandle);
    }

    /// <summary>
    /// Overwrites the parent slot with a copy of the sibling but keeps the parent's own handle,
    /// parent and host, so everything that pointed at the parent now sees the sibling's content.
    /// The children or panels that pointed at the sibling are then repointed at the parent slot.
    /// The sibling's slot stays allocated and the callers free it.
    /// </summary>
    private static void CollapseParentIntoSibling(DockWorkspaceData* data, SlotHandle parentHandle, SlotHandle siblingHandle)
    {
        var parentNode = GetNodeData(data, parentHandle);
        var siblingNode = GetNodeData(data, siblingHandle);
        if (parentNode == null || siblingNode == null)
        {
            return;
        }

        var replacedHandle = parentNode->Handle;
        var replacedParent = parentNode->Parent;
        var replacedHost = parentNode->Host;

        var replacementState = *siblingNode;
        replacementState.Handle = replacedHandle;
        replacementState.Parent = replacedParent;
        replacementState.Host = replacedHost;
        *parentNode = replacementState;

        if (parentNode->Kind == DockNodeKind.Split)
        {
            var firstChildNode = GetNodeData(data, parentNode->FirstChild);
            var secondChildNode = GetNodeData(data, parentNode->SecondChild);
            if (firstChildNode != null)
            {
                firstChildNode->Parent = replacedHandle;
                firstChildNode->Host = replacedHost;
            }

            if (secondChildNode != null)
            {
                secondChildNode->Parent = replacedHandle;
                secondChildNode->Host = replacedHost;
            }
        }
        else if (parentNode->Kind == DockNodeKind.Tabs)
        {
            var panelHandle = parentNode->FirstPanel;
            while (!panelHandle.IsNull)
            {
                var panelData = GetPanelData(data, panelHandle);
                if (panelData == null)
                {
                    break;
                }

                panelData->ParentNode = replacedHandle;
                panelData->Host = replacedHost;
                panelHandle = panelData->NextPanel;
            }
        }
    }

    /// <summary>
    /// Debug check of host-level rules. Every host must have a resolvable root with no parent that
    /// points back to the host, and ValidateNode then checks each tree. Nothing is modified.
    /// </summary>
    public static void ValidateWorkspace(DockWorkspaceData* data)
    {
        var hostIterator = data->Hosts.GetEnumerator();
        while (hostIterator.MoveNext())
        {
            var hostData = hostIterator.CurrentValue;
            if (hostData == null)
            {
                continue;
            }

            PgDebug.RuntimeAssert(!hostData->RootNode.IsNull, "Dock host must have a root node.");
            var rootNode = GetNodeData(data, hostData->RootNode);
            PgDebug.RuntimeAssert(rootNode != null, "Dock host root node is invalid.");
            PgDebug.RuntimeAssert(rootNode->Parent.IsNull, "Dock host root node cannot have a parent.");
            PgDebug.RuntimeAssert(HandlesEqual(rootNode->Host, hostData->Handle), "Dock host root node must point back to its host.");
            ValidateNode(data, hostData->RootNode, hostData->Handle);
        }
    }

    private static DockHostData* GetHostData(DockWorkspaceData* data, SlotHandle handle)
    {
        return GetSlotPtr(ref data->Hosts, handle);
    }
    private static DockNodeData* GetNodeData(DockWorkspaceData* data, SlotHandle handle)
    {
        return GetSlotPtr(ref data->Nodes, handle);
    }
    /// <summary>
    /// Resolves a panel id through PanelLookup. A null or unregistered id gives null.
    /// </summary>
    private static DockPanelData* GetPanelData(DockWorkspaceData* data, DockPanelId panel)
    {
        if (panel.IsNull() || !data->PanelLookup.TryGetValue(panel.Id, out var handlePtr))
        {
            return null;
        }

        return GetPanelData(data, *handlePtr);
    }
    private static DockPanelData* GetPanelData(DockWorkspaceData* data, SlotHandle handle)
    {
        return GetSlotPtr(ref data->Panels, handle);
    }
    /// <summary>
    /// Compares only the chunk and the index of the two handles.
    /// </summary>
    private static bool HandlesEqual(SlotHandle a, SlotHandle b)
    {
        return a.SlotChunk == b.SlotChunk && a.SlotIndex == b.SlotIndex;
    }
    /// <summary>
    /// Ratios at or below 0.05 map to 0.5, ratios at or above 0.95 map to 0.95, and others pass
    /// through. Examples: 0.03 gives 0.5, 0.97 gives 0.95, and 0.3 stays 0.3. A zero ratio, such as
    /// an unset transaction field, therefore gives an even split.
    /// </summary>
    private static float ClampSplitRatio(float splitRatio01)
    {
        if (splitRatio01 <= 0.05f) return 0.5f;
        if (splitRatio01 >= 0.95f) return 0.95f;
        return splitRatio01;
    }
}
