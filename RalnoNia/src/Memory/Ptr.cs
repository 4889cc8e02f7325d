namespace RalnoNia.Memory;

/// <summary>A pointer as a value, for the places a pointer type can't go, such as type arguments.</summary>
public unsafe struct Ptr<T> where T : unmanaged
{
    public T* Pointer;

    public static implicit operator Ptr<T>(T* pointer) => new() { Pointer = pointer };
    public static implicit operator T*(Ptr<T> ptr) => ptr.Pointer;
}
