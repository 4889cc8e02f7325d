/*
 * The rest of the gui's frame-persistent storage: values are read back from the current data
 * scope's storage region in the order they are asked for, and set to their initial value when the
 * entry at that place has another type or size (after which the scope's storage counts as faulty
 * for the pass, so the entries after it start fresh too).
 */
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia;

public unsafe partial struct Storage
{
    Gui gui;

    public ref T GetValue<T>(in T initialValue, ValueEntryType type) where T : unmanaged
    {
        var targetScope = gui.InternalData.DataScopeSystem.CurrentScope;
        long totalBytes = RegionAllocator.AlignAllocSize(sizeof(Data<T>));
        var entry = (Data<T>*)targetScope->GetNextStorageBytes(totalBytes);

        if (targetScope->StorageIsFaulty ||
            entry->Header.GetHeaderType() != type ||
            entry->Header.GetSize() != totalBytes)
        {
            entry->Header.SetData((uint)totalBytes, type);
            entry->Value = initialValue;
            targetScope->StorageIsFaulty = true;
        }

        return ref entry->Value;
    }

    /// <summary>A zeroed T the first time, the same T in later passes.</summary>
    public ref T GetStruct<T>() where T : unmanaged => ref *GetArrayPtr<T>(1);

    public T* GetTPtr<T>() where T : unmanaged => GetArrayPtr<T>(1);

    /// <summary>
    /// The head of a storage list's entry in its scope's storage region; the items follow it. The
    /// entry's place is noted each pass, for the adjustment a resize schedules.
    /// </summary>
    public struct StorageListData
    {
        public ValueEntryHeader Header;
        public int TypeID;
        public int Count;
        public int Capacity;
        public long RegionPosition;
        public RegionAllocator.Region* Region;
        public DataScope* Scope;
        public ScratchLinkedValueList<StorageSystem.RegionAdjustment>.Node* ScheduledAdjustment;
    }

    /// <summary>
    /// The list at the next storage entry of the current scope, at the size it had in the last
    /// pass; a new, empty list of the initial capacity when the entry held something else.
    /// </summary>
    public StorageList<T> GetStorageList<T>(int initialCapacity, out bool isNew) where T : unmanaged
    {
        var scope = gui.InternalData.DataScopeSystem.CurrentScope;
        int typeId = TypeID<T>.ID;
        long bytes = RegionAllocator.AlignAllocSize(sizeof(StorageListData) + (long)initialCapacity * sizeof(T));
        if (scope->TryPeekStorage<StorageListData>(out var previous)
            && previous->Header.GetHeaderType() == ValueEntryType.StorageListT
            && previous->TypeID == typeId)
        {
            bytes = previous->Header.GetSize();
        }

        var data = (StorageListData*)scope->GetNextStorageBytes(bytes);
        isNew = scope->StorageIsFaulty ||
                data->Header.GetHeaderType() != ValueEntryType.StorageListT ||
                data->Header.GetSize() != bytes ||
                data->TypeID != typeId;
        if (isNew)
        {
            data->Header.SetData((uint)bytes, ValueEntryType.StorageListT);
            data->TypeID = typeId;
            data->Count = 0;
            data->Capacity = (int)((bytes - sizeof(StorageListData)) / sizeof(T));
            scope->StorageIsFaulty = true;
        }

        data->Scope = scope;
        data->ScheduledAdjustment = null;
        for (var region = scope->StorageAllocatorRegion; region != null; region = region->NextRegion)
        {
            if ((byte*)data >= region->MemoryPtr && (byte*)data < region->MemoryPtr + region->MemorySize)
            {
                data->Region = region;
                data->RegionPosition = (byte*)data - region->MemoryPtr;
                break;
            }
        }

        scope->ScheduledStorageAdjustments.Scratch = Scratch;
        var slot = Scratch.PushStruct<nint>();
        *slot = (nint)data;
        return new StorageList<T> { DataPtr = (StorageListData**)slot };
    }

    public static partial class TypeID<T> where T : unmanaged
    {
        public static readonly int ID;
    }

    static class TypeIDCounter
    {
        public static int Counter;
    }
}

public unsafe partial struct StorageList<T> where T : unmanaged
{
    public int Count => (*DataPtr)->Count;

    public ref T this[int index] => ref *GetPtr(index);

    public void Reset() => (*DataPtr)->Count = 0;
}
