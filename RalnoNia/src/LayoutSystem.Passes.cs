/*
 * The data half of LayoutSystem and its per-pass work. Each pass starts from a root node that
 * covers the gui's rect; every node made during the pass is noted, and at the end of the pass the
 * tree is built from the nodes' parents and child orders and solved, which writes each node's
 * Rect and ContentRect. When a rect moved, another pass is requested so the gui code can read
 * the new layout.
 */
using System.Numerics;
using RalnoNia.Debugging;
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia;

/// <summary>
/// The per-pass lists that sizes, margins, paddings, gaps and offsets point into by index
/// (blends and PercentOf entries).
/// </summary>
public struct LayoutNodeDataBuffers
{
    public ArenaList<PercentOfEntry> PercentOfEntries;
    public ArenaList<SizeBlendProportions> SizeBlendProportionsValues;
    public ArenaList<MarginBlendProportions> MarginBlendProportionsValues;
    public ArenaList<PaddingBlendProportions> PaddingBlendProportionsValues;
    public ArenaList<GapBlendProportions> GapBlendProportionsValues;
    public ArenaList<OffsetBlendProportions> OffsetBlendProportionsValues;
}

public unsafe partial struct LayoutSystem
{
    const int NODE_REGION_CAPACITY = 16;
    const int NODE_BLOCK_CAPACITY = 4;
    const int WRAP_RESULT_CACHE_SIZE = 16;

    public Gui Gui;
    public RegionAllocator RegionAllocator;
    /// <summary>The region the root data scope takes its nodes from.</summary>
    public RegionAllocator.Region* RootRegion;
    public LayoutNodeData* RootNode;
    /// <summary>A node to hand out where no node is found, so writes to it do no harm.</summary>
    public LayoutNode InvalidNode;
    public DataScopeSystem* ScopeSystem;
    public IssueContext IssueContext;
    public ScratchArena ScratchArena;
    public LayoutNodeDataBuffers NodeData;
    public ArenaList<CachedWrapResult> CachedWrapResults;
    public int CachedWrapResultsRotatingSetIndex;
    /// <summary>The nodes made in this pass, in the order they were made.</summary>
    public ArenaList<nint> PassNodes;
    public NodeVersionBit CurrentPassVersion;
    /// <summary>Set when the layout must be solved again (a pass was requested for it, or the last solve moved a rect).</summary>
    public bool IsDirty;

    public void Init(Gui gui)
    {
        var system = &gui.DataPtr->InternalData.LayoutSystem;
        var ctx = gui.InternalData.AllocationContext;
        Gui = gui;
        ScopeSystem = &gui.DataPtr->InternalData.DataScopeSystem;
        IssueContext = IssueContext.Create("Layout".AsSpan());
        RegionAllocator = new RegionAllocator(
            gui,
            &SetDefaultData,
            &CopyAndClearPointers,
            &SanityCheckData,
            sizeof(LayoutNodeData) * NODE_REGION_CAPACITY,
            sizeof(LayoutNodeData) * NODE_BLOCK_CAPACITY);
        RegionAllocator.ResetUnusedDataToDefault = true;
        RootRegion = RegionAllocator.GetNewRegion();
        NodeData.PercentOfEntries = ArenaList<PercentOfEntry>.Create(ctx, 0);
        NodeData.SizeBlendProportionsValues = ArenaList<SizeBlendProportions>.Create(ctx, 0);
        NodeData.MarginBlendProportionsValues = ArenaList<MarginBlendProportions>.Create(ctx, 0);
        NodeData.PaddingBlendProportionsValues = ArenaList<PaddingBlendProportions>.Create(ctx, 0);
        NodeData.GapBlendProportionsValues = ArenaList<GapBlendProportions>.Create(ctx, 0);
        NodeData.OffsetBlendProportionsValues = ArenaList<OffsetBlendProportions>.Create(ctx, 0);
        CachedWrapResults = ArenaList<CachedWrapResult>.Create(ctx, WRAP_RESULT_CACHE_SIZE);
        for (int i = 0; i < WRAP_RESULT_CACHE_SIZE; i++)
            CachedWrapResults.Add(default);
        PassNodes = ArenaList<nint>.Create(ctx, 0);
        InvalidNode = new LayoutNode((LayoutNodeData*)ctx.AllocZeroed(sizeof(LayoutNodeData)));
        *InvalidNode.DataPtr = CreateDefaultNodeData(system);
        CurrentPassVersion = NodeVersionBit.VersionBit0;
        IsDirty = true;

        gui.InternalData.Events.BeginPass.Add(&BeginPass);
        gui.InternalData.Events.EndPass.Add(&EndPass);
        gui.InternalData.Events.DisposeGui.Add(&Dispose);
    }

    static void Dispose(Gui gui)
    {
        ref var sys = ref gui.InternalData.LayoutSystem;
        sys.RegionAllocator.Dispose();
        sys.NodeData.PercentOfEntries.Dispose();
        sys.NodeData.SizeBlendProportionsValues.Dispose();
        sys.NodeData.MarginBlendProportionsValues.Dispose();
        sys.NodeData.PaddingBlendProportionsValues.Dispose();
        sys.NodeData.GapBlendProportionsValues.Dispose();
        sys.NodeData.OffsetBlendProportionsValues.Dispose();
        sys.CachedWrapResults.Dispose();
        sys.PassNodes.Dispose();
        gui.InternalData.AllocationContext.Free(sys.InvalidNode.DataPtr);
        sys.IssueContext.Dispose();
    }

    static void BeginPass(Gui gui)
    {
        ref var sys = ref gui.InternalData.LayoutSystem;
        var system = &gui.DataPtr->InternalData.LayoutSystem;
        sys.CurrentPassVersion = sys.CurrentPassVersion == NodeVersionBit.VersionBit0 ? NodeVersionBit.VersionBit1 : NodeVersionBit.VersionBit0;
        sys.NodeData.PercentOfEntries.SetCount(0);
        sys.NodeData.SizeBlendProportionsValues.SetCount(0);
        sys.NodeData.MarginBlendProportionsValues.SetCount(0);
        sys.NodeData.PaddingBlendProportionsValues.SetCount(0);
        sys.NodeData.GapBlendProportionsValues.SetCount(0);
        sys.NodeData.OffsetBlendProportionsValues.SetCount(0);
        sys.PassNodes.SetCount(0);
        *sys.InvalidNode.DataPtr = CreateDefaultNodeData(system);
        sys.RegionAllocator.BeginPass();

        // Every pass lays out from a fresh root node that covers the frame's rect.
        var root = sys.GetNextNode(sys.RootRegion);
        root->StateAtCreation = gui.State.BaseState;
        root->StateToRestoreTo = gui.State.BaseState;
        sys.RootNode = root;
        gui.DataPtr->RootNode = root;
        gui.DataPtr->CurrentNode = root;
        new LayoutNode(root).Width(gui.Rect.Width).Height(gui.Rect.Height).SelfOffset(gui.Rect.Position);
    }

    static void EndPass(Gui gui)
    {
        ref var sys = ref gui.InternalData.LayoutSystem;
        sys.ScratchArena = gui.InternalData.ScratchArena;
        if (LayoutSolver.SolvePass(&gui.DataPtr->InternalData.LayoutSystem))
        {
            sys.IsDirty = true;
            gui.RequestPass("The layout moved a node", false);
        }
        else
        {
            sys.IsDirty = false;
        }
    }

    /// <summary>
    /// Clears what the gui code sets on a node each pass, and keeps the rects of the last solve.
    /// </summary>
    void StartNodeForPass(LayoutNodeData* node)
    {
        var rect = node->Rect;
        var contentRect = node->ContentRect;
        fixed (LayoutSystem* system = &this)
            *node = CreateDefaultNodeData(system);
        node->Rect = rect;
        node->ContentRect = contentRect;
        node->Y.Properties.Flags |= DimensionPropertyFlags.IsYDimension;
        node->NodeVersionBit = CurrentPassVersion;
        PassNodes.Add((nint)node);
    }

    private static void SetDefaultData(Gui gui, byte* ptr, long bytes)
    {
        long count = bytes / sizeof(LayoutNodeData);
        var nodes = (LayoutNodeData*)ptr;
        var system = &gui.DataPtr->InternalData.LayoutSystem;
        for (long i = 0; i < count; i++)
            nodes[i] = CreateDefaultNodeData(system);
    }
}
