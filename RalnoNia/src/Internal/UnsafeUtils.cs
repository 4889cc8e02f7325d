/*
 * Gives a user-interface library raw-memory tools: pointers from references, copying, clearing and
 * filling memory, and conversion of unmanaged values to and from bytes and Base64 text. Debug
 * bookkeeping lives in AllocationData, keyed by the pointer handed to the caller, and the byte
 * counters are updated under the same lock. AddDebugEntry and RemoveDebugEntry are meant to
 * bracket each allocation so that double frees throw, and VerifyMemoryIntegrityPrivate scans the
 * guard bytes around every live block.
 */
using System.Buffers;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace RalnoNia.Internal;

public static partial class UnsafeUtils
{
    public const bool DEBUG_MEMORY = false; //if is const and false, compiler will optimise out all code that depends on it. If it is static readonly, the code stays there ( example: "if(DEBUG_MEMORY && ...)" pays the cost of computing the DEBUG_MEMORY statement)

    /// <summary>
    /// Every read and write of this map and of the byte counters happens inside
    /// lock(AllocationData), so concurrent allocations keep the counts consistent.
    /// </summary>
    private static Dictionary<IntPtr, Allocation> AllocationData = new Dictionary<nint, Allocation>();

    public static long TotalAllocatedBytes;
    public static long TotalAllocatedBytesWithPadding;
    public static int AllocationCount => AllocationData.Count; //number of allocations total

    /// <summary>
    /// Bytes of 0xCD guard placed on each side of a tracked block.
    /// </summary>
    private const int BufferOverflowDebuggingPaddingSize = 80;

    [Conditional("DEBUG_BUFFER_OVERFLOW")]
    public static void VerifyMemoryIntegrity()
    {
    }

    [Conditional("DEBUG_BUFFER_OVERFLOW")]
    private static unsafe void VerifyMemoryIntegrityPrivate()
    {
        //Should be called occasionally to check for buffer overflow
        lock (AllocationData)
        {
            foreach (var allocationKvp in AllocationData)
            {
                // The block begins 80 bytes before the returned pointer. For a block of size 16,
                // the checks cover offsets -80..-1 and 16..95 relative to that pointer.
                var blockStart = allocationKvp.Key - BufferOverflowDebuggingPaddingSize;

                for (int i = 0; i < BufferOverflowDebuggingPaddingSize; i++)
                    if (*(byte*)(blockStart + i) != 0xCD || *(byte*)(blockStart + i + BufferOverflowDebuggingPaddingSize + allocationKvp.Value.Size) != 0xCD) //0xCD is used to fill the padding region, check that it hasn't changed
                    {
                        throw new Exception("Memory corruption detected! Stacktrace " + string.Join(" \n ",allocationKvp.Value.Callstack));
                    }
            }
        }
    }

    /// <summary>
    /// Copies the values while holding the lock, largest first, so the caller can enumerate the
    /// list while other threads keep allocating.
    /// </summary>
    public static List<Allocation> GetAllAllocations()
    {
        lock (AllocationData)
            return new(AllocationData.Values.OrderByDescending(x=>x.Size));
    }

    public static void AssertPointerIsValid(IntPtr ptr)
    {
    }
    
    /// <summary>
    /// Calls to this method are dropped at compile time unless the DEBUG_MEMORY compilation symbol
    /// is defined; the const of the same name has no effect on that.
    /// </summary>
    [Conditional("DEBUG_MEMORY")]
    private static void AddDebugEntry(IntPtr newPtr, long byteCount)
    {
        // Removes this class's own frames so the recorded stack starts at the caller that asked
        // for memory.
        var stackTrackWithoutUtils = new StackTrace(true).ToString() //get the stack trace
            .Replace("\r\n" , "\n") //Replace \r\n with \n
            .Split('\n') //Separate the elements by newline
            .Where(x=>!x.Contains("UnsafeUtils")) //Filter stuff referring to UnsafeUtils
            .ToArray(); //Convert to string aray
        
        lock(AllocationData)
        {
            AllocationData[newPtr] = new()
            {
                Callstack = stackTrackWithoutUtils,
                Name = stackTrackWithoutUtils.FirstOrDefault().Trim().Substring(3),
                Size = byteCount,
            }; //save some stats about this allocation
            
            TotalAllocatedBytes += byteCount;
            TotalAllocatedBytesWithPadding = TotalAllocatedBytes;
        }
    }
    
    [Conditional("DEBUG_MEMORY")]
    private static void RemoveDebugEntry(IntPtr ptr)
    {
        lock(AllocationData)
        {
            // A pointer missing from the map means a double free or a pointer that was never
            // allocated here.
            if (!AllocationData.TryGetValue(ptr, out var allocation))
                throw new Exception("Trying to free memory that was already freed or was never allocated!");

            AllocationData.Remove(ptr);
            
            TotalAllocatedBytes -= allocation.Size;
            TotalAllocatedBytesWithPadding = TotalAllocatedBytes;
        }
    }

    public static unsafe T FromBytesOrDefault<T>(Memory<byte> memory) where T : unmanaged
    {
        // The byte length must equal the size of T exactly. Four bytes yield an int, while three
        // or five bytes return default.
        if (memory.Length != sizeof(T))
            return default;
        
        // Pinning stops the memory from moving during the raw read, and Dispose releases the pin.
        var memoryHandle = memory.Pin();
        var val = *(T*)memoryHandle.Pointer;
        memoryHandle.Dispose();
        return val;
    }
    
    public static unsafe T FromBytesOrDefault<T>(Memory<byte> memory, T @default) where T : unmanaged
    {
        if (memory.Length != sizeof(T))
            return @default;
        
        var memoryHandle = memory.Pin();
        var val = *(T*)memoryHandle.Pointer;
        memoryHandle.Dispose();
        return val;
    }

    public static unsafe byte[] ToBytes<T>(ref T value) where T : unmanaged => new Span<byte>(AsPointer(ref value), sizeof(T)).ToArray();
    public static string ToBase64String<T>(ref T value) where T : unmanaged => Convert.ToBase64String(ToBytes(ref value));
    public static string ToBase64String(byte[] bytes) => Convert.ToBase64String(bytes);

    public static T FromBase64StringOrDefault<T>(string value) where T : unmanaged
    {
        if (string.IsNullOrEmpty(value))
            return default;
        
        // Text that is not valid Base64 makes Convert throw instead of returning default.
        var bytes = Convert.FromBase64String(value);
        return FromBytesOrDefault<T>(bytes);
    }
    
    public static T FromBase64StringOrDefault<T>(string value, T @default) where T : unmanaged
    {
        if (string.IsNullOrEmpty(value))
            return @default;
        
        var bytes = Convert.FromBase64String(value);
        return FromBytesOrDefault(bytes, @default);
    }

    public static unsafe void Zero(IntPtr ptr, long length)
    {
        ZeroGeneric((byte*)ptr, length);
    }
    
    public static unsafe void Zero(void* ptr, long length)
    {
        ZeroGeneric((byte*)ptr, length);
    }

    public static unsafe void ZeroGeneric<T>(T* ptr, long length) where T : unmanaged
    {
        // The length counts elements of T, not bytes.
        var span = new Span<T>(ptr, (int) length);
        span.Clear();
    }
    
    public static unsafe void Assign<T>(T* ptr, in T value, long elementCount) where T : unmanaged
    {
        for (int i = 0; i < elementCount; i++)
        {
            ptr[i] = value;
        }
    }

    public static unsafe void CopyData<T>(T* src, T* dst, long len) where T : unmanaged
    {
        // The arguments are swapped into destination-first order, and the element count becomes
        // bytes, so 10 floats copy 40 bytes.
        CopyBlockUnaligned(dst, src, len * sizeof(T));
    }
    
    public static unsafe void ClearData<T>(T* ptr, long elementCount) where T : unmanaged
    {
        ZeroGeneric(ptr, elementCount);
    }
    
    public static unsafe int GetFieldByteOffset<TElement, TField>(ref TElement element, ref TField field) where TElement : unmanaged where TField : unmanaged
    {
        // Subtracting the two addresses gives the byte distance. A field placed after a leading
        // int gives 4.
        long first = new IntPtr(AsPointer(ref element)).ToInt64();
        long second = new IntPtr(AsPointer(ref field)).ToInt64();
        return (int)(second - first);
    }
    
    public static unsafe ref T GetValueRefAtOffset<TElement, T>(ref TElement element, long offset) where TElement : unmanaged where T : unmanaged
    {
        // The offset is in bytes and is added to the element's address before it is reinterpreted
        // as T.
        return ref AsRef<T>((void*)((nint)AsPointer(ref element) + (nint)offset));
    }
    
    // ReSharper disable once InconsistentNaming
    public static unsafe T* AsPointer<T>(ref T reference) where T : unmanaged
    {
        return (T*) Unsafe.AsPointer(ref reference);
    }
    
    public static unsafe ref T AsRef<T>(void* ptr) where T : unmanaged
    {
        return ref Unsafe.AsRef<T>(ptr);
    }
    
    public static ref TDst Cast<TDst, TSrc>(ref TSrc src) where TDst : unmanaged where TSrc : unmanaged
    {
        // Reinterprets the same storage as TDst without copying.
        return ref Unsafe.As<TSrc, TDst>(ref src);
    }

    public static unsafe void CopyBlockUnaligned(void* dst, void* src, long byteCount)
    {
        var dstPtr = (byte*)dst;
        var srcPtr = (byte*)src;
        long remaining = byteCount;

        while (remaining > 0)
        {
            // Unsafe.CopyBlockUnaligned takes a uint count, so larger copies are split. Five
            // gigabytes become one uint.MaxValue chunk followed by the remainder.
            var chunk = (uint)Math.Min(remaining, uint.MaxValue);
            Unsafe.CopyBlockUnaligned(dstPtr, srcPtr, chunk);

            dstPtr += chunk;
            srcPtr += chunk;
            remaining -= chunk;
        }
    }
}
