/*
 * Tears down, rebuilds and checks a dock workspace's tree of nodes. Restoring starts from a node
 * index into a layout snapshot: a split entry creates two child nodes and recurses into each, and
 * a tab entry links its panels at the end of the node's list. Validation walks the same tree with
 * debug assertions on the back links to host, parent and node and on the doubly linked tab lists.
 * Nodes and panels are reached by handle through slot lookups.
 */
using RalnoNia.Debugging;
using RalnoNia.Memory;

namespace RalnoNia.Internal;

public static unsafe partial class DockingSystem
{
    /// <summary>Frees every host, node and panel, the lookups and the pending transactions.</summary>
    public static void Dispose(DockWorkspaceData* data)
    {
        data->Hosts.Dispose();
        data->Nodes.Dispose();
        data->Panels.Dispose();
        data->PendingTransactions.Dispose();
        data->HostLookup.Dispose();
        data->PanelLookup.Dispose();
        data->DragSession = default;
    }

    /// <summary>
    /// Rebuilds node <paramref name="nodeIndex"/> of <paramref name="snapshot"/> into the existing node
    /// <paramref name="nodeHandle"/>: a split gets two new children restored recursively, a tab node
    /// gets its panels (created as needed) in order, and its active panel.
    /// </summary>
    private static void RestoreNodeSnapshot(DockWorkspaceData* data, in DockLayoutSnapshot snapshot, int nodeIndex,
        SlotHandle hostHandle, SlotHandle parentHandle, SlotHandle nodeHandle)
    {
        var nodeSnapshot = snapshot.Nodes[nodeIndex];
        var node = GetNodeData(data, nodeHandle);
        PgDebug.RuntimeAssert(node != null, "Dock node restore failed.");
        node->Host = hostHandle;
        node->Parent = parentHandle;
        // The ratio from the snapshot is clamped before it is stored, whichever kind the node ends
        // up with.
        node->SplitRatio01 = ClampSplitRatio(nodeSnapshot.SplitRatio01);

        if (nodeSnapshot.Kind == DockNodeKind.Split)
        {
            node->Kind = DockNodeKind.Split;
            node->SplitAxis = nodeSnapshot.SplitAxis;
            // Both children start as tab nodes; the recursive call turns a child into a split when
            // its own snapshot entry says so.
            var first = CreateTabsNode(data, hostHandle, nodeHandle).Handle;
            var second = CreateTabsNode(data, hostHandle, nodeHandle).Handle;
            // The node is read again by handle after the creations, and the children are linked
            // before recursing, so each child restore finds its parent already pointing at it.
            node = GetNodeData(data, nodeHandle);
            node->FirstChild = first;
            node->SecondChild = second;
            RestoreNodeSnapshot(data, in snapshot, nodeSnapshot.FirstChildIndex, hostHandle, nodeHandle, first);
            RestoreNodeSnapshot(data, in snapshot, nodeSnapshot.SecondChildIndex, hostHandle, nodeHandle, second);
            return;
        }

        node->Kind = DockNodeKind.Tabs;
        for (int i = 0; i < nodeSnapshot.TabCount; i++)
        {
            var panelId = EnsurePanel(data, snapshot.Tabs[nodeSnapshot.FirstTabIndex + i].PanelId);
            var panel = GetPanelData(data, panelId);
            node = GetNodeData(data, nodeHandle);
            // A panel that is missing or already sits in a node is skipped, so a panel id listed
            // twice in the snapshot is linked only at its first place.
            if (panel == null || !panel->ParentNode.IsNull)
                continue;
            LinkPanelAtEnd(data, nodeHandle, node, panel);
            // ActivePanel is set only when the snapshot's active id is among the panels linked
            // here; otherwise it keeps its earlier value.
            if (panel->Id == nodeSnapshot.ActivePanelId)
                node->ActivePanel = panel->Handle;
        }
    }

    /// <summary>Asserts that a node and its subtree point back to their host and parents, and that tab lists are linked both ways.</summary>
    private static void ValidateNode(DockWorkspaceData* data, SlotHandle nodeHandle, SlotHandle hostHandle)
    {
        var node = GetNodeData(data, nodeHandle);
        PgDebug.RuntimeAssert(node != null, "Dock node is invalid.");
        PgDebug.RuntimeAssert(HandlesEqual(node->Host, hostHandle), "Dock node must point back to its host.");

        if (node->Kind == DockNodeKind.Split)
        {
            PgDebug.RuntimeAssert(node->PanelCount == 0, "A split dock node cannot hold panels.");
            for (int c = 0; c < 2; c++)
            {
                var child = c == 0 ? node->FirstChild : node->SecondChild;
                var childData = GetNodeData(data, child);
                PgDebug.RuntimeAssert(childData != null, "A split dock node needs two children.");
                PgDebug.RuntimeAssert(HandlesEqual(childData->Parent, nodeHandle), "Dock node child must point back to its parent.");
                ValidateNode(data, child, hostHandle);
            }
            return;
        }

        int count = 0;
        SlotHandle previous = default;
        // The walk expects the first panel's PrevPanel to equal the default handle and each later
        // one to name the panel before it; for panels A then B, previous ends as B and count as 2,
        // which LastPanel and PanelCount must match.
        for (var panelHandle = node->FirstPanel; !panelHandle.IsNull; count++)
        {
            var panel = GetPanelData(data, panelHandle);
            PgDebug.RuntimeAssert(panel != null, "Dock node holds an invalid panel.");
            PgDebug.RuntimeAssert(HandlesEqual(panel->ParentNode, nodeHandle), "Dock panel must point back to its node.");
            PgDebug.RuntimeAssert(HandlesEqual(panel->PrevPanel, previous), "Dock panel list is broken.");
            previous = panelHandle;
            panelHandle = panel->NextPanel;
        }
        PgDebug.RuntimeAssert(count == node->PanelCount, "Dock node panel count does not match its list.");
        PgDebug.RuntimeAssert(HandlesEqual(node->LastPanel, previous), "Dock node last panel does not match its list.");
    }

    /// <summary>The slot of <paramref name="handle"/>, or null for a null or freed handle.</summary>
    private static T* GetSlotPtr<T>(ref ArenaSlotAllocator<T> allocator, SlotHandle handle) where T : unmanaged
    {
        // A null handle returns null without calling the allocator.
        return handle.IsNull ? null : allocator.GetSlot(in handle);
    }
}
