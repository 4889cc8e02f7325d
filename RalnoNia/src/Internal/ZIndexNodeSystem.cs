/*
 * Keeps the z-index tree and the Current node that drawing targets, and links each node to a
 * UiMesh for the current pass. Init creates the root and its child 0, then registers BeginPass,
 * EndPass and Dispose on the Gui events. BeginPass clears every node's mesh. SetZIndex stamps each
 * node it uses with PassCount and fetches a mesh the first time, and EndPass frees the nodes not
 * stamped this pass. Switching layers captures the old mesh's state snapshot, then restores or
 * inherits state on the new one.
 */
using RalnoNia.Memory;

namespace RalnoNia.Internal;
public unsafe partial struct ZIndexNodeSystem
{
    public void Init(Gui gui)
    {
        Gui = gui;
        Root = AllocateNewZIndexNode(0);
        Current = AddOrGetChildZIndexNode(Root, 0);
        // The static methods are registered as function pointers, and each forwards to the system
        // stored on the Gui it receives.
        Gui.InternalData.Events.BeginPass.Add( &BeginPass);
        Gui.InternalData.Events.EndPass.Add(&EndPass);
        Gui.InternalData.Events.DisposeGui.Add(&Dispose);
    }

    static void BeginPass(Gui gui) => gui.InternalData.ZIndexNodeSystem.BeginPass();
    static void EndPass(Gui gui) => gui.InternalData.ZIndexNodeSystem.EndPass();
    static void Dispose(Gui gui) => gui.InternalData.ZIndexNodeSystem.Dispose();
    public void Dispose()
    {
        // Frees the whole tree including the root; the count is not used.
        int removedCount = 0;
        RecursivelyFreeNode(Root, ref removedCount);
    }
    public void SetZIndex(ZIndexNode* zIndex)
    {
        var oldZIndex = Current;
        if(zIndex != oldZIndex)
        {
            // Records the state in effect on the layer being left, so that returning to it later
            // restores the same state.
            Current->Mesh.CaptureCurrentFrameResourceSnapshotIndex();
        }
        zIndex->LastSeenPassCount = PassCount;
        Current = zIndex;
        // BeginPass sets every Mesh to default, so a null pointer means the node has no mesh yet
        // this pass.
        if (Current->Mesh.UiMeshDataPtr == null)
        {
            Current->Mesh = Gui.InternalData.TargetFrameDataBuffer.GetEmptyUiMesh(Current->Id);
        }
        if(Current != oldZIndex)
        {
            Current->Mesh.RestoreLastFrameResources();
        }
    }
    public void SetZIndex(int zIndex, bool inheritStateFromCurrent)
    {
        var oldZIndex = Current;
        // NextPrediction remembers which node followed this one last time, so a repeated sequence
        // of switches skips the sibling search. It is used only if it shares Current's parent and
        // has the requested ZIndex.
        var prediction = oldZIndex->NextPrediction;

        ZIndexNode* zNode;
        if (prediction != null && prediction->Parent == Current->Parent && zIndex == prediction->ZIndex)
        {
            zNode = prediction;
        }
        else
        {
            // The target is a sibling of Current, inserted in sorted position if it does not exist
            // yet.
            zNode = AddOrGetChildZIndexNode(Current->Parent, zIndex);
        }

        if (zNode != oldZIndex)
        {
            oldZIndex->Mesh.CaptureCurrentFrameResourceSnapshotIndex();
        }
        Current = zNode;
        Current->LastSeenPassCount = PassCount;
        oldZIndex->NextPrediction = Current;

        if (Current->Mesh.UiMeshDataPtr == null)
        {
            Current->Mesh = Gui.InternalData.TargetFrameDataBuffer.GetEmptyUiMesh(Current->Id);
        }
        // Inheriting copies the old layer's last captured snapshot, refreshed just above whenever
        // the node changed; otherwise the new layer resumes its own last state.
        if(inheritStateFromCurrent)
        {
            Current->Mesh.CopyStateFrom(oldZIndex->Mesh);
            return;
        }
        if(Current != oldZIndex)
        {
            Current->Mesh.RestoreLastFrameResources();
        }
    }
    public void BeginPass()
    {
        PassCount++;
        // Setting Mesh to default drops last pass's mesh pointers, and setting Count to 0 empties
        // each interactable list.
        foreach (ZIndexNode* zIndexNode in Root->GetDfsIterator())
        {
            zIndexNode->Mesh = default;
            zIndexNode->Interactables.Count = 0;
        }
        // Each pass starts drawing at root child 0, which gets a fresh mesh and is stamped as
        // seen.
        this.Current = AddOrGetChildZIndexNode(Root, 0);
        Current->Mesh = Gui.InternalData.TargetFrameDataBuffer.GetEmptyUiMesh(Current->Id);
        Current->LastSeenPassCount = PassCount;
    }
    public void EndPass()
    {
        int removedCount = 0;
       
        // Nodes whose LastSeenPassCount is not PassCount went unused this pass and are removed
        // together with their subtrees.
        RecursivelyRemoveUnusedNodes(Root, ref removedCount);
        // After any removal a NextPrediction may point at a freed node, so every prediction is
        // cleared.
        if (removedCount > 0)
        {
            foreach (ZIndexNode* zIndexNode in Root->GetDfsIterator())
            {
                zIndexNode->NextPrediction = null;
            }
        }
    }
    public void RecursivelyRemoveUnusedNodes(ZIndexNode* node, ref int removedCount)
    {
        // The root is never removed; an unseen node is freed with its whole subtree, including any
        // descendants seen this pass.
        if (node != Root && node->LastSeenPassCount != PassCount)
        {
            DetachFromParent(node);
            RecursivelyFreeNode(node, ref removedCount);
            return;
        }

        for (ZIndexNode* child = node->FirstChild, nextChild; child != null; child = nextChild)
        {
            // The next sibling is read before recursing because detaching clears the child's Next
            // link.
            nextChild = child->Next;
            RecursivelyRemoveUnusedNodes(child, ref removedCount);
        }
    }
    public void RecursivelyFreeNode(ZIndexNode* node, ref int removedCount)
    {
        // Children are freed before their parent, with Next read before each free; each freed node
        // adds one, e.g. a node with two leaf children adds 3.
        for (ZIndexNode* child = node->FirstChild, nextChild; child != null; child = nextChild)
        {
            nextChild = child->Next;
            RecursivelyFreeNode(child, ref removedCount);
        }
        node->Interactables.Dispose();
        Gui.InternalData.AllocationContext.Free(node);
        removedCount++;
    }
    public ZIndexNode* AllocateNewZIndexNode(int zIndex)
    {
        // Zeroed memory leaves every link, the mesh pointer and LastSeenPassCount at zero; ThisPtr
        // lets the node hand itself to DfsIterator.
        var node = Gui.InternalData.AllocationContext.AllocZeroed<ZIndexNode>();
        node->ThisPtr = node;
        node->ZIndex = zIndex;
        node->Interactables = ArenaList<RalnoNia.Interactable>.Create(Gui.InternalData.AllocationContext, 0);
        return node;
    }
    public void DetachFromParent(ZIndexNode* node)
    {
        // Unlinks the node from its siblings and fixes the parent's first and last child; the
        // node's own children stay attached to it.
        if (node->Previous != null)
        {
            node->Previous->Next = node->Next;
        }
        if (node->Next != null)
        {
            node->Next->Previous = node->Previous;
        }
        if (node->Parent != null)
        {
            if (node->Parent->FirstChild == node)
            {
                node->Parent->FirstChild = node->Next;
            }
            if (node->Parent->LastChild == node)
            {
                node->Parent->LastChild = node->Previous;
            }
        }

        node->Next = null;
        node->Previous = null;
        node->Parent = null;
    }

    public ZIndexNode* AddOrGetChildZIndexNode(ZIndexNode* parent, int zIndex)
    {
        ZIndexNode* n;
        ZIndexNode* child;
        // Children are sorted ascending, so scanning back from the last child either finds an
        // equal node or stops at the first smaller one. Example: children 0, 5, 10 and a request
        // for 7 stop at 5 and insert 7 after it; a request for -1 runs past the front and is
        // prepended.
        for (child = parent->LastChild; child != null; child = child->Previous)
        {
            if (child->ZIndex == zIndex)
            {
                n = child;
                return n;
            }
            if (zIndex > child->ZIndex)
            {
                break;
            }
        }

        // With no smaller child, or no children at all, the new node becomes the first child, and
        // also the last if the list was empty.
        if (child == null)
        {
            n = AllocateNewZIndexNode(zIndex);
            n->Parent = parent;
            n->Next = parent->FirstChild;
            n->Previous = null;
            if (parent->FirstChild != null)
            {
                parent->FirstChild->Previous = n;
            }
            parent->FirstChild = n;
            if (parent->LastChild == null)
            {
                parent->LastChild = n;
            }
        }
        else
        {
            //insert new child after child
            n = AllocateNewZIndexNode(zIndex);
            n->Parent = parent;
            n->Next = child->Next;
            n->Previous = child;
            if (child->Next != null)
            {
                child->Next->Previous = n;
            }
            child->Next = n;
            if (parent->LastChild == child)
            {
                parent->LastChild = n;
            }
        }
        // The id is created from the node pointer after the node is linked.
        n->Id = ZIndexId.CreateNew(n);
        return n;
    }


}
