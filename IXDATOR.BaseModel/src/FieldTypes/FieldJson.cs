/*
 * Copies an unmanaged value's raw bytes into a new array of exactly its size, for the ReadJson
 * methods to return.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace IXDATOR.BaseModel.FieldTypes;

internal static class FieldJson
{
    public static byte[] Bytes<T>(T value)
        where T : unmanaged
    {
        var bytes = new byte[Unsafe.SizeOf<T>()];
        MemoryMarshal.Write(bytes, in value);
        return bytes;
    }
}
