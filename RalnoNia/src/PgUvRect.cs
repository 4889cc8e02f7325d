/*
 * A region of a texture in normalised coordinates, by its edges; V4 reads the four edges
 * (left, top, right, bottom) as one vector, as shaders take it.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace RalnoNia;

[StructLayout(LayoutKind.Explicit)]
public struct PgUvRect
{
    [FieldOffset(0)] public float Left;
    [FieldOffset(4)] public float Top;
    [FieldOffset(8)] public float Right;
    [FieldOffset(12)] public float Bottom;
    [FieldOffset(0)] public Vector4 V4;

    public PgUvRect(float left, float top, float right, float bottom)
    {
        V4 = default;
        Left = left;
        Top = top;
        Right = right;
        Bottom = bottom;
    }

    public static readonly PgUvRect Identity = new(0f, 0f, 1f, 1f);

    public override readonly string ToString() => $"uv({Left}, {Top}, {Right}, {Bottom})";
}
