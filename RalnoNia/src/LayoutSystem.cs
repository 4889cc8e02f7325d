/*
 * Gives the allocator the defaults, move and check callbacks that Init registers, plus thin
 * wrappers over it. GetNextNode carves one LayoutNodeData from a region and resets it through
 * StartNodeForPass, which also records it in PassNodes for the end-of-pass solve.
 */
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia;

public unsafe partial struct LayoutSystem
{
    private static LayoutNodeData CreateDefaultNodeData(LayoutSystem* system)
    {
        // Both axes start as FitContent with value 1; StartNodeForPass then flags Y as the
        // vertical axis.
        var dims = new DimData()
                   {
                       Properties =
                       new PropertyDimData()
                       {
                           Size = new Size()
                                  {
                                      Type = SizeMode.FitContent,
                                      Value = 1.0f
                                  }
                       }
                   };

        return new LayoutNodeData
               {
                   System = system,
                   X = dims,
                   Y = dims
               };
    }

    private static void CopyAndClearPointers(byte* src, byte* dst, long bytes)
    {
        long count = bytes / sizeof(LayoutNodeData);
        var sourceEnd = (LayoutNodeData*)src;
        var targetEnd = (LayoutNodeData*)dst;

        // use direction depending on which has a higher destination
        if (sourceEnd < targetEnd)
        {
            // last index entries
            sourceEnd += (count - 1);
            targetEnd += (count - 1);

            // When the target lies above the source, copying from the last node down keeps
            // overlapping ranges intact; moving 3 nodes up one slot copies index 2, then 1, then
            // 0.
            for (int i = 0; i < count; i++)
            {
                *targetEnd = *sourceEnd;

                // These hold node pointers that the move can leave aimed at old addresses, so each
                // copy starts without them.
                targetEnd->Props.HierarchyParent = null;
                targetEnd->Props.PosParent = null;
                targetEnd->ComputedHierarchy = default;

                --targetEnd;
                --sourceEnd;
            }
        }
        else
        {
            for (int i = 0; i < count; i++)
            {
                *targetEnd = *sourceEnd;

                targetEnd->Props.HierarchyParent = null;
                targetEnd->Props.PosParent = null;
                targetEnd->ComputedHierarchy = default;

                ++targetEnd;
                ++sourceEnd;
            }
        }
    }

    private static void SanityCheckData(Gui gui, byte* ptr, long bytes)
    {
        long count = bytes / sizeof(LayoutNodeData);
        var dataArray = (LayoutNodeData*)ptr;

        for (int i = 0; i < count; i++)
        {
        }
    }

    public void FreeRegion(RegionAllocator.Region* layoutNodeRegion)
    {
        RegionAllocator.FreeRegion(layoutNodeRegion);
    }

    public RegionAllocator.Region* GetNewRegion()
    {
        return RegionAllocator.GetNewRegion();
    }

    /// <summary>
    /// StartNodeForPass keeps the Rect and ContentRect these bytes already held, so a node in a
    /// reused slot starts with the last solved rects.
    /// </summary>
    public LayoutNodeData* GetNextNode(RegionAllocator.Region* layoutNodeRegion)
    {
        var node = (LayoutNodeData*)RegionAllocator.GetNextBytes(layoutNodeRegion, sizeof(LayoutNodeData));
        StartNodeForPass(node);
        return node;
    }
}
