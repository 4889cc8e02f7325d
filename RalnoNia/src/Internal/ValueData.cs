/*
 * Holds a base value and a runtime value of one type side by side, with an enum naming the kinds
 * of value that can be stored.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using RalnoNia.Memory;

namespace RalnoNia.Internal;

[StructLayout(LayoutKind.Sequential)]
public struct ValueData<T>
{
    public T BaseValue;       // "Old" value from base state
    public T RuntimeValue;    // Current value
};

public enum ValueEntryType
{
    None,
    Bool,
    Int,
    UInt,
    Long,
    ULong,
    Float,
    Double,
    Vector2,
    Vector3,
    Vector4,
    Color,
    Rect,
    MemoryT,
    MemoryTArray,
    StorageListT
}
