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

    public static partial class TypeID<T> where T : unmanaged
    {
        public static readonly int ID;
    }

    static class TypeIDCounter
    {
        public static int Counter;
    }
}
