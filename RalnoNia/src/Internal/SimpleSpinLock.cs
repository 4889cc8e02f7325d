/*
 * A four-byte busy-wait lock: 1 in LOCK_IS_CLAIMED means held, a CompareExchange from 0 to 1
 * claims it, and writing 0 releases it. ClaimScope returns a Scope whose Dispose releases the
 * lock, for use with using.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;

namespace RalnoNia.Internal;

[StructLayout(LayoutKind.Explicit, Size = 4)]
public struct SimpleSpinLock
{
    [FieldOffset(0)]
    public volatile Int32 LOCK_IS_CLAIMED;
    
    public bool TryClaim()
    {
        if (Interlocked.CompareExchange(ref LOCK_IS_CLAIMED, 1, 0) == 0)
            return true;

        return false;
    }
    
    /// <summary>
    /// Yields between attempts instead of sleeping. The lock records no owner, so claiming twice on
    /// one thread without Release never returns, and any caller can release it.
    /// </summary>
    public void Claim()
    {
        while (true)
        {
            if (Interlocked.CompareExchange(ref LOCK_IS_CLAIMED, 1, 0) == 0)
                break;

            Thread.Yield();
        }
    }

    public void Release() => LOCK_IS_CLAIMED = 0;

    public static unsafe Scope ClaimScope(SimpleSpinLock* lockPtr)
    {
        lockPtr->Claim();
        return new()
        {
            LockPtr = lockPtr
        };
    }

    public struct Scope : IDisposable 
    {
        public required unsafe SimpleSpinLock* LockPtr;
        
        public unsafe void Dispose() => LockPtr->Release();
    }
}
