namespace RalnoNia.Memory;

/// <summary>
/// The head of an array of T kept in storage: the id of T and the array's size in bytes, against
/// which a later pass checks that it asks for the same array. The items follow the head.
/// </summary>
public struct MemoryArray<T> where T : unmanaged
{
    public int TypeID;
    public long ByteCount;
}
