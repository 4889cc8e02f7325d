/*
 * Storage hands out references to values that persist across frames, taking each one as the next
 * block of bytes in the current data scope, so each request is matched against whatever block sits
 * at that position. GetArrayPtr checks that block's header, size, type id and byte count. On any
 * mismatch it rewrites the header, zeroes the elements and marks the scope faulty, so every later
 * array request in that scope is rebuilt as well. StorageList keeps a pointer to a pointer to a
 * header followed by its elements. Growing a list copies it into the scratch arena and schedules a
 * region adjustment with StorageSystem, which is applied later. TypeID gives each unmanaged type a
 * process-wide number, which is stored with each array to detect type changes.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using RalnoNia.Debugging;
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia;

// accessor to persistent data across frames
public unsafe partial struct Storage
{
    public static Storage Create(Gui gui)
    {
        return new Storage() { gui = gui };
    }

    /// <summary>
    /// This is the same arena that ResizeCapacity pushes grown list copies into.
    /// </summary>
    public ref ScratchArena Scratch => ref gui.InternalData.ScratchArena;

    /// <summary>
    /// Each typed getter forwards to GetValue with a matching ValueEntryType tag, and the result is
    /// a ref, so writing through it changes the stored value itself.
    /// </summary>
    public ref bool GetBool(in bool initialValue) => ref GetValue(initialValue, ValueEntryType.Bool);

    public ref int GetInt(in int initialValue) => ref GetValue(initialValue, ValueEntryType.Int);

    public ref uint GetUInt(in uint initialValue) => ref GetValue(initialValue, ValueEntryType.UInt);

    public ref long GetLong(in long initialValue) => ref GetValue(initialValue, ValueEntryType.Long);

    public ref ulong GetULong(in ulong initialValue) => ref GetValue(initialValue, ValueEntryType.ULong);

    public ref float GetFloat(in float initialValue) => ref GetValue(initialValue, ValueEntryType.Float);

    public ref double GetDouble(in double initialValue) => ref GetValue(initialValue, ValueEntryType.Double);

    public ref Vector2 GetVector2(in Vector2 initialValue) => ref GetValue(initialValue, ValueEntryType.Vector2);

    public ref Vector3 GetVector3(in Vector3 initialValue) => ref GetValue(initialValue, ValueEntryType.Vector3);

    public ref Vector4 GetVector4(in Vector4 initialValue) => ref GetValue(initialValue, ValueEntryType.Vector4);

    public ref PgColor GetColor(in PgColor initialValue) => ref GetValue(initialValue, ValueEntryType.Color);

    public ref PgRect GetRect(in PgRect initialValue) => ref GetValue(initialValue, ValueEntryType.Rect);

    /// <summary>
    /// The isNew flag is dropped here; a freshly created array comes back zeroed by GetArrayPtr.
    /// </summary>
    public View<T> GetArray<T>(long length) where T : unmanaged
    {
        return new View<T>(GetArrayPtr<T>(length, out var _), length);
    }

    /// <summary>
    /// defaultData is copied in only when the block was just created. On later frames the stored
    /// contents win even if defaultData differs, but a different length fails the ByteCount check
    /// and resets the array to defaultData.
    /// </summary>
    public View<T> GetArray<T>(Span<T> defaultData) where T : unmanaged
    {
        var mem = GetArrayPtr<T>(defaultData.Length, out var isNew);
        var view = new View<T>(mem, defaultData.Length);

        if (isNew)
        {
            // Pinning the span keeps its address fixed while CopyFrom reads through the raw
            // pointer.
            fixed (T* ptr = &defaultData.GetPinnableReference())
            {
                view.CopyFrom(new View<T>(ptr, defaultData.Length));
            }
        }

        return view;
    }

    public View<T> GetArray<T>(long length, out bool dataIsUninitialized) where T : unmanaged
    {
        return new View<T>(GetArrayPtr<T>(length, out dataIsUninitialized), length);
    }

    public T* GetArrayPtr<T>(long elementCount) where T : unmanaged
    {
        return GetArrayPtr<T>(elementCount, out _);
    }

    /// <summary>
    /// Returns a pointer to elementCount elements placed directly after a
    /// Data&lt;MemoryArray&lt;T&gt;&gt; header in the current scope. dataIsUninitialized is true
    /// when the block was (re)created and zeroed, and false when existing contents are reused.
    /// </summary>
    public T* GetArrayPtr<T>(long elementCount, out bool dataIsUninitialized) where T : unmanaged
    {
        var targetScope = gui.InternalData.DataScopeSystem.CurrentScope;

        // For example, 10 floats give 40 bytes of element data.
        long dataSize = elementCount * sizeof(T);
        // The header is counted in the size and the total is aligned by RegionAllocator, so the
        // recorded size is the aligned value, not the raw sum.
        long totalBytes = RegionAllocator.AlignAllocSize(dataSize + sizeof(Data<MemoryArray<T>>));

        int typeId = TypeID<T>.ID;

        // The bytes at this position may hold anything from an earlier frame, which is why every
        // field is validated before it is trusted.
        var arrayPtr = (Data<MemoryArray<T>>*)targetScope->GetNextStorageBytes(totalBytes);

        // Any one mismatch forces a rebuild. For example, asking for 12 ints where 10 were stored
        // last frame gives a ByteCount of 48 against 40. A faulty scope rebuilds unconditionally,
        // because the layout after the first mismatch can no longer be relied on.
        if (targetScope->StorageIsFaulty ||
            arrayPtr->Header.GetHeaderType() != ValueEntryType.MemoryTArray ||
            arrayPtr->Header.GetSize() != totalBytes ||
            arrayPtr->Value.TypeID != typeId ||
            arrayPtr->Value.ByteCount != dataSize)
        {
            arrayPtr->Header.SetData((uint)totalBytes, ValueEntryType.MemoryTArray);
            arrayPtr->Value = new MemoryArray<T>
                              {
                                  TypeID = typeId,
                                  ByteCount = dataSize
                              };

            // The element region is zeroed, so new arrays start with every element at default(T).
            UnsafeUtils.Zero((nint)(arrayPtr + 1), (uint)dataSize);

            var dataPtr = arrayPtr + 1;

            dataIsUninitialized = true;
            // The fault flag is set here so that the remaining requests in this scope take the
            // rebuild path too.
            targetScope->StorageIsFaulty = true;

            return (T*)dataPtr;
        }

        // Everything matched, so the previous contents are returned untouched.
        dataIsUninitialized = false;

        return (T*)(arrayPtr + 1);
    }

    public StorageList<T> GetStorageList<T>(int initialCapacity) where T : unmanaged
    {
        return GetStorageList<T>(initialCapacity, out _);
    }

    public StorageString GetString(int initialByteCapacity = 64, TextEncoding encoding = TextEncoding.Utf16)
    {
        return new StorageString { ByteList = GetStorageList<byte>(initialByteCapacity), Encoding = encoding };
    }

    public StorageString GetString(int initialByteCapacity, TextEncoding encoding, out bool isNew)
    {
        return new StorageString { ByteList = GetStorageList<byte>(initialByteCapacity, out isNew), Encoding = encoding };
    }

    /// <summary>
    /// Each UTF-16 char needs 2 bytes, so "abc" reserves 6 bytes. A null default falls back to 64
    /// bytes.
    /// </summary>
    public StorageString GetString(string defaultValue)
    {
        int charCount = (defaultValue?.Length ?? 0);
        int initialByteCapacity = defaultValue != null ? charCount * 2 : 64;

        StorageString value = new StorageString { ByteList = GetStorageList<byte>(initialByteCapacity, out bool isNew), Encoding = TextEncoding.Utf16 };

        // The default is written only when the list was just created, so edits made in earlier
        // frames survive.
        if (isNew && defaultValue != null)
        {
            value.Set(defaultValue);
        }

        return value;
    }

    public static partial class TypeID<T> where T : unmanaged
    {
        /// <summary>
        /// The static constructor runs once per closed generic type. Interlocked.Increment keeps
        /// ids distinct even if two types are first touched on different threads.
        /// </summary>
        static TypeID()
        {
            ID = Interlocked.Increment(ref TypeIDCounter.Counter);
        }
    }
}

public unsafe partial struct StorageList<T> where T : unmanaged
{
    /// <summary>
    /// DataPtr points at a cell that holds the real data address. Every member re-reads that cell
    /// because ResizeCapacity can move the block.
    /// </summary>
    public T* GetContentPtr()
    {
        var data = (Storage.StorageListData*)*((nint*)DataPtr);

        return GetContentPtr(data);
    }

    /// <summary>
    /// Elements start immediately after the StorageListData header.
    /// </summary>
    private static T* GetContentPtr(Storage.StorageListData* data)
    {
        return (T*)(data + 1);
    }

    /// <summary>
    /// The span and views point into the current block, so they must not be used after a call that
    /// may resize the list.
    /// </summary>
    public Span<T> AsSpan()
    {
        var data = (Storage.StorageListData*)*((nint*)DataPtr);

        return new Span<T>(GetContentPtr(data), data->Count);
    }

    public View<T> AsView()
    {
        var data = (Storage.StorageListData*)*((nint*)DataPtr);

        return new View<T>(GetContentPtr(data), data->Count);
    }

    /// <summary>
    /// start == Count is allowed and yields an empty view.
    /// </summary>
    public View<T> AsView(long start)
    {
        var data = (Storage.StorageListData*)*((nint*)DataPtr);

        PgDebug.RuntimeAssert(start >= 0 && start <= data->Count, "start >= 0 && start <= data->Count");

        return new View<T>(GetContentPtr(data) + start, data->Count - start);
    }

    public View<T> AsView(long start, long length)
    {
        var data = (Storage.StorageListData*)*((nint*)DataPtr);

        PgDebug.RuntimeAssert(start >= 0 && start + length <= data->Count, "start >= 0 && start + length <= data->Count");

        return new View<T>(GetContentPtr(data) + start, length);
    }

    /// <summary>
    /// Like every pointer handed out here, the result is stale once an Add grows the list.
    /// </summary>
    public T* GetPtr(int index)
    {
        var data = (Storage.StorageListData*)*((nint*)DataPtr);

        PgDebug.RuntimeAssert(index >= 0, "index >= 0");
        PgDebug.RuntimeAssert(index < data->Count, "index < data->Count");

        return GetContentPtr(data) + index;
    }

    /// <summary>
    /// Capacity doubles with a floor of 2, so 0 becomes 2, then 4, then 8. The data pointer is
    /// re-read after resizing because the block may have moved.
    /// </summary>
    public T* Add()
    {
        var data = (Storage.StorageListData*)*((nint*)DataPtr);

        if (data->Count >= data->Capacity)
        {
            ResizeCapacity(PgMath.Max(2, data->Capacity * 2));
            data = (Storage.StorageListData*)*((nint*)DataPtr);
        }

        // Post-increment returns the slot at the old Count, then grows Count by one.
        return GetContentPtr(data) + data->Count++;
    }

    public T* Add(T value)
    {
        var ptr = Add();
        *ptr = value;

        return ptr;
    }

    /// <summary>
    /// The tail is shifted left one slot, which keeps order at the cost of moving Count - index - 1
    /// elements. For example, removing index 1 from 5 elements moves 3.
    /// </summary>
    public void RemoveAt(int index)
    {
        var data = (Storage.StorageListData*)*((nint*)DataPtr);

        PgDebug.RuntimeAssert(index >= 0, "index >= 0");
        PgDebug.RuntimeAssert(index < data->Count, "index < data->Count");

        var content = GetContentPtr(data);

        UnsafeUtils.CopyBlockUnaligned(content + index,
                                       content + index + 1,
                                       (uint)(sizeof(T) * (data->Count - index - 1)));
        data->Count--;
    }

    /// <summary>
    /// Growth sets capacity to exactly maxCount without doubling. Shrinking only lowers Count, and
    /// capacity is left unchanged.
    /// </summary>
    public void SetCount(int maxCount)
    {
        var data = (Storage.StorageListData*)*((nint*)DataPtr);

        if (maxCount > data->Capacity)
        {
            ResizeCapacity(maxCount);
            data = (Storage.StorageListData*)*((nint*)DataPtr);
        }

        data->Count = maxCount;
    }

    /// <summary>
    /// Same result as AsView(start, count), with the two bounds asserted separately.
    /// </summary>
    public View<T> Slice(long start, long count)
    {
        var data = (Storage.StorageListData*)*((nint*)DataPtr);

        PgDebug.RuntimeAssert(start >= 0, "start >= 0");
        PgDebug.RuntimeAssert(start + count <= data->Count, "start + count <= data->Count");

        return new View<T>(GetContentPtr(data) + start, count);
    }

    /// <summary>
    /// Resizes to exactly the requested capacity rather than doubling, and does nothing when
    /// capacity is already large enough.
    /// </summary>
    public void EnsureCapacity(int capacity)
    {
        if (capacity > (*DataPtr)->Capacity)
            ResizeCapacity(capacity);
    }

    /// <summary>
    /// Works in both directions and records the change as a RegionAdjustment, which StorageSystem
    /// applies to the scope's region later.
    /// </summary>
    public void ResizeCapacity(int capacity)
    {
        PgDebug.RuntimeAssert(capacity > 0, "capacity > 0");

        var data = (Storage.StorageListData*)*((nint*)DataPtr);

        // For example, ints going from capacity 4 to 8 give a delta of 16 bytes; a shrink gives a
        // negative delta.
        long deltaBytes = (capacity - data->Capacity) * sizeof(T);

        // An unchanged capacity schedules nothing.
        if (deltaBytes == 0)
        {
            return;
        }

        // The old size includes the trailing footer, so the new size keeps room for it.
        uint oldSize = data->Header.GetSizeWithFooter();
        // The region and position recorded here let the storage system find where the block lives
        // in persistent storage.
        var adjustment = new StorageSystem.RegionAdjustment
                         {
                             OldSize = oldSize,
                             NewSize = (uint)RegionAllocator.AlignAllocSize(oldSize + deltaBytes),
                             Region = data->Region,
                             RegionPosition = data->RegionPosition,
                         };

        data->Capacity = capacity;
        // On a shrink, Count is clamped so it never exceeds the new capacity.
        data->Count = PgMath.Min(data->Count, capacity);

        // Growth copies the old bytes into a larger scratch block and repoints the shared cell, so
        // every StorageList holding this DataPtr sees the new block.
        if (deltaBytes > 0)
        {
            adjustment.NewDataPtr = data->Scope->Gui.InternalData.ScratchArena.Push(adjustment.NewSize);
            UnsafeUtils.CopyData((byte*)data, adjustment.NewDataPtr, adjustment.OldSize);
            data = (Storage.StorageListData*)adjustment.NewDataPtr;
            *DataPtr = data;

            // set footer
            uint newFooterSize = adjustment.NewSize - 8u;
            data->Header.SetSize(newFooterSize);
            *((ulong*)((nuint)data + newFooterSize)) = newFooterSize;
        }
        else
        {
            // A shrink keeps the data in place; a null NewDataPtr means there is nothing to copy.
            adjustment.NewDataPtr = null;
        }

        if (data->ScheduledAdjustment == null)
        {
            // Only the first resize in a scope schedules an adjustment. Later resizes reuse the
            // same entry, so storage is adjusted once from its original size to the last requested
            // size.
            data->ScheduledAdjustment = StorageSystem.ScheduleStorageAdjustment(data->Scope, adjustment);
        }
        else
        {
            // has been increased twice, just override the adjustment to the new final size
            var oldSize2 = data->ScheduledAdjustment->Value.OldSize;
            data->ScheduledAdjustment->Value = adjustment; // copy

            // the adjustment may set the new old size to the intermediate size
            data->ScheduledAdjustment->Value.OldSize = oldSize2;
        }
    }
}
