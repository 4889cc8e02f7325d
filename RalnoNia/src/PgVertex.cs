/*
 * One vertex of a UI mesh: position and UV in UI units, an 8-bit RGBA colour, and three words the
 * renderer reads per kind of geometry (the atlas page of a glyph, the instruction offset of an SD
 * shape...). Four of them make a PgVertexQuad (128 bytes).
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace RalnoNia;

[StructLayout(LayoutKind.Sequential)]
public struct PgVertex
{
    public const int Size = 32;

    public Vector2 Pos;
    public Vector2 Uv;
    public PgColor4B Col;
    public int Reserved0;
    public int Reserved1;
    public int Reserved2;

    public void Set(in Vector2 pos, in PgColor color)
    {
        Pos = pos;
        Col = color;
    }

    public override string ToString() => $"Pos: {Pos}, Uv: {Uv}, Col: {Col}, Reserved: ({Reserved0}, {Reserved1}, {Reserved2})";
}
