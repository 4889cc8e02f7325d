/*
 * Describes how glyph positions are mapped when placing text. Kind says which mapping is in use,
 * and only the fields that go with that kind are set. Identity needs nothing else, and Affine uses
 * the matrix. Custom calls CustomMap with a point and CustomState. CustomMatrix calls
 * CustomMatrixMap with two vectors and CustomState and gets back a matrix.
 */
using System.Numerics;
using RalnoNia.Debugging;

namespace RalnoNia;

public struct GlyphEmit
{
    public Matrix4x4 Affine;
    public unsafe delegate*<Vector2, void*, Vector2> CustomMap;
    public unsafe delegate*<Vector2, Vector2, void*, Matrix4x4> CustomMatrixMap;
    public unsafe void* CustomState;
    /// <summary>
    /// Holds the default value, Identity, unless a factory sets it. It is the only reliable way to
    /// tell which of the fields above are meaningful.
    /// </summary>
    public GlyphEmitKind Kind;

    /// <summary>
    /// The transform of a glyph quad at pos with size: the axis-aligned rect, then the affine
    /// matrix, or placed at the custom map of its position, or the custom matrix map's own result.
    /// </summary>
    public readonly unsafe Matrix4x4 ApplyMatrix(Vector2 pos, Vector2 size)
    {
        switch (Kind)
        {
            case GlyphEmitKind.Affine:
                return Rect(pos, size) * Affine;
            case GlyphEmitKind.Custom:
                return Rect(CustomMap(pos, CustomState), size);
            case GlyphEmitKind.CustomMatrix:
                return CustomMatrixMap(pos, size, CustomState);
            default:
                return Rect(pos, size);
        }

        static Matrix4x4 Rect(Vector2 pos, Vector2 size) =>
            Matrix4x4.Identity with { M11 = size.X, M22 = size.Y, M41 = pos.X, M42 = pos.Y };
    }

    public static GlyphEmit Identity()
    {
        return new GlyphEmit { Kind = GlyphEmitKind.Identity };
    }

    public static GlyphEmit FromAffine(Matrix4x4 m)
    {
        return new GlyphEmit { Kind = GlyphEmitKind.Affine, Affine = m };
    }

    public static unsafe GlyphEmit FromCustom(delegate*<Vector2, void*, Vector2> map, void* state)
    {
        return new GlyphEmit { Kind = GlyphEmitKind.Custom, CustomMap = map, CustomState = state };
    }

    public static unsafe GlyphEmit FromCustomMatrix(delegate*<Vector2, Vector2, void*, Matrix4x4> map, void* state)
    {
        return new GlyphEmit { Kind = GlyphEmitKind.CustomMatrix, CustomMatrixMap = map, CustomState = state };
    }
}
