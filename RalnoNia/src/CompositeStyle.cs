/*
 * Builds and compares hash keys for composite styles made from a sequence of style data pointers,
 * and frees the pointer array a key holds. SetSignatureAndComputeHash must run before the key is
 * hashed or compared, since both GetHashCode and Equals read the cached HashCode. Two keys match
 * only when they list the same pointers in the same order.
 */
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia;

public partial struct CompositeStyleKey
{
    public unsafe void SetSignatureAndComputeHash(View<GuiStyleDataPtr> signature)
    {
        Signature = signature;
        // FNV-1a style mixing over each pointer address, using the 32-bit offset basis and prime
        // in a 64-bit accumulator, so the product can exceed 32 bits before it is folded.
        ulong hash = 2166136261ul;
        for (var i = 0; i < Signature.Count; i++)
        {
            hash ^= (ulong)Signature[i].Pointer;
            hash *= 16777619ul;
        }

        // Folds the 64-bit hash into an int: the remainder is at most uint.MaxValue - 1 and is
        // then reinterpreted as signed, so large remainders come out negative.
        HashCode = unchecked((int)(uint)(hash % uint.MaxValue));
    }

    public unsafe void FreeMemory(AllocationContext ctx)
    {
        // Resetting Signature to default makes a second call skip the free.
        if (Signature.Ptr != null)
        {
            ctx.Free(Signature.Ptr);
            Signature = default;
        }
    }

    public override int GetHashCode()
    {
        return HashCode;
    }

    public unsafe bool Equals(CompositeStyleKey other)
    {
        // The hash and length checks reject most mismatches before the pointer-by-pointer walk.
        if (HashCode != other.HashCode || Signature.Count != other.Signature.Count)
            return false;

        var view = Signature;
        for (var i = 0; i < view.Count; i++)
            if (view[i].Pointer != other.Signature[i].Pointer)
                return false;

        return true;
    }
}

public partial struct ConditionalStyleModifier
{
    /// <summary>
    /// Since this Data Pointer points to a within GuiStyle memory block, this pointer yields the owning GuiStyle's pointer.
    /// </summary>
    public unsafe GuiStyleData* GetOwningStyle() => DataPtr->OwningStyle;

    /// <summary>
    /// Safe to use throughout layout, drawing and event handler passes.
    /// Use this function when there are multiple conditions that set the variable or you don't know yet if the value will be used.
    /// Do not call this for every access.
    /// Do not expect to receive the default value.
    /// </summary>
    /// <param name="lowerBitMask">Macro Bit mask for value, array will be dynamically expanded, macro will tell you if the value is already set</param>
    public unsafe ref ModifierData<T> GetOrCreateValue<T>(StyleFlags flag, ulong flagBits, ulong lowerBitMask, int bitCount) where T:unmanaged => ref DataPtr->GetOrCreate<T>(flag, flagBits, lowerBitMask, bitCount);
    /// <summary>
    /// Safe to use throughout layout, drawing and event handler passes.
    /// Use this function instead of GetOrCreateValue if you know that the variable will be used.
    /// Since if you decide to to this sometimes and not other times, you will have a bad time.
    /// If it is unset it will still create the lazy slot.
    /// </summary>
    /// <param name="lowerBitMask">Macro Bit mask for value, array will be dynamically expanded, macro will tell you if the value is already set</param>
    public unsafe ref ModifierData<T> GetValue_FromLowerBitMask<T>(ulong lowerBitMask) where T : unmanaged => ref DataPtr->Get_FromLowerBitMask<T>(lowerBitMask);
}
