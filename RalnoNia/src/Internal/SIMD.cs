/*
 * Compares the raw bytes of two unmanaged buffers with Span.SequenceEqual. The overloads that take
 * two lengths reject unequal lengths first, and a zero length counts as equal without touching
 * memory.
 */
namespace RalnoNia.Internal;

public class SIMD
{
    public static unsafe bool SequenceEqual<T>(T* a, T* b, long len) where T : unmanaged
    {
        if (len == 0) return true;

        // checked makes an element count or byte size beyond int range throw OverflowException
        // instead of wrapping.
        Span<byte> aSpan = new( a, checked((int)len * sizeof(T)) );
        Span<byte> bSpan = new( b, checked((int)len * sizeof(T)) );
        
        return aSpan.SequenceEqual(bSpan);
    }

    public static bool SequenceEqual<T>(Span<T> a, Span<T> b) where T : unmanaged
    {
        unsafe {
            fixed (T* aPtr = &a.GetPinnableReference())
            fixed (T* bPtr = &b.GetPinnableReference())
                return SequenceEqual(aPtr, bPtr, a.Length, b.Length);
        }
    }


    public static unsafe bool SequenceEqual<T>(T* a, T* b, long aLen, long bLen) where T : unmanaged
    {
        if (aLen != bLen) return false;
        
        return SequenceEqual(a, b, bLen);
    }
}
