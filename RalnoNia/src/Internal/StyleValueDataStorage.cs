/*
 * Holds a style's typed values in a BitFlagStorage created on first write, with Flags recording
 * which properties were created. Slot addresses are reinterpreted as ValueData<T>.
 */
using System.Runtime.CompilerServices;
using RalnoNia.Debugging;
using RalnoNia.Memory;

namespace RalnoNia.Internal;

public unsafe partial struct StyleValueDataStorage
{
    public void FreeMemory(AllocationContext allocationContext)
    {
        // Flags is cleared together with Data, so it never lists values that are gone.
        Flags = StyleFlags.None;
        Data.Dispose();
    }

    public ref ValueData<T> GetOrCreate<T>(StyleFlags flag, ulong flagBits, ulong lowerBitMask, int bitCount, AllocationContext allocationContext) where T : unmanaged
    {
        if (Data.Ptr == null)
            Data = new BitFlagStorage(16, 0, allocationContext);

        Flags |= flag;
        nuint index = (nuint)Data.GetOrAddSlot(flagBits, lowerBitMask, bitCount);
        return ref Unsafe.AsRef<ValueData<T>>((void*)index);
    }

    public ref ValueData<T> Get_FromLowerBitMask<T>(ulong lowerBitMask) where T : unmanaged
    {
        nuint index = (nuint)Data.GetSlot(lowerBitMask);
        return ref Unsafe.AsRef<ValueData<T>>((void*)index);
    }
}
