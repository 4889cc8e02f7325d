/*
 * The fields of the z-index tree: each node keeps its z-index, its place among its siblings (in
 * increasing z-index), the mesh drawn at that z-index in the current pass, the interactables added
 * there, and the pass it was last used in; the system keeps the root and the node that is current.
 */
using RalnoNia.Memory;

namespace RalnoNia.Internal;

public unsafe partial struct ZIndexNode
{
    public ZIndexNode* ThisPtr;
    public int ZIndex;
    public ZIndexId Id;
    public ZIndexNode* Parent;
    public ZIndexNode* FirstChild;
    public ZIndexNode* LastChild;
    public ZIndexNode* Next;
    public ZIndexNode* Previous;
    public ZIndexNode* NextPrediction;
    public UiMesh Mesh;
    public ArenaList<Interactable> Interactables;
    public ulong LastSeenPassCount;

    public unsafe partial struct DfsIterator
    {
        public bool IsFirst;
        public ZIndexNode* RootNode;
        public ZIndexNode* Node;
    }
}

public unsafe partial struct ZIndexNodeSystem
{
    public Gui Gui;
    public ZIndexNode* Root;
    public ZIndexNode* Current;
    public ulong PassCount;
}
