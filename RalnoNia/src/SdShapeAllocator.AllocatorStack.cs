using System.Collections.Generic;
using RalnoNia.Memory;

namespace RalnoNia;

public partial class SdShapeAllocator
{
    /// <summary>Each thread's stack of SDF allocators and the one on top, which shapes are made on.</summary>
    private static unsafe class Internals
    {
        [ThreadStatic] public static Stack<Ptr<LinearChunkAllocator>>? AllocatorStack;
        [ThreadStatic] public static LinearChunkAllocator* CurrentAllocator;
    }
}
