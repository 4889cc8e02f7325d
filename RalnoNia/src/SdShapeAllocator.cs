/*
 * Keeps a stack of linear chunk allocators in Internals for SDF allocations: each push makes its
 * allocator current, each pop restores the one below, and GetAllocator returns the current one or
 * panics if there is none.
 */
using System.Collections.Generic;
using RalnoNia.Debugging;
using RalnoNia.Memory;

namespace RalnoNia;

public partial class SdShapeAllocator
{
    public static unsafe void PushThreadStaticAllocator(LinearChunkAllocator* allocator)
    {
        // The stack is created on the first push.
        Internals.AllocatorStack ??= new Stack<Ptr<LinearChunkAllocator>>();
        Internals.AllocatorStack.Push(allocator);
        Internals.CurrentAllocator = allocator;
    }

    public static unsafe void PopThreadStaticAllocator()
    {
        var allocatorStack = Internals.AllocatorStack;
        if (allocatorStack != null && allocatorStack.Count > 0)
        {
            allocatorStack.Pop();
            // Popping the last entry leaves no current allocator, so GetAllocator panics until the
            // next push.
            Internals.CurrentAllocator = allocatorStack.Count > 0 ? allocatorStack.Peek() : null;
        }
        else
        {
            // Popping with no stack or an empty one is not an error; it only clears the current
            // allocator.
            Internals.CurrentAllocator = null;
        }
    }

    /// <summary>
    /// Gets the current thread static linear chunk allocator.
    /// </summary>
    /// <returns></returns>
    public static unsafe LinearChunkAllocator* GetAllocator()
    {
        if (Internals.CurrentAllocator == null)
        {
            PgDebug.Panic(
                $"No allocator was specified for SDF allocations. Call {nameof(SdShapeAllocator)}.{nameof(PushThreadStaticAllocator)} and pop it when done.");
        }

        return Internals.CurrentAllocator;
    }
}
