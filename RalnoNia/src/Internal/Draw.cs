/*
 * Holds the records the rendering stage passes along: a draw command naming a slice of a buffer
 * and the render effects it uses, and a shape instruction placing a shape together with an effect
 * range. Equality for each type compares every field, and ToString gives a one-line debug summary.
 */
using System;
using System.Numerics;
using System.Runtime.InteropServices;

namespace RalnoNia.Internal;

[StructLayout(LayoutKind.Sequential)]
public struct DrawCommand
{
    /// <summary>
    /// Set by hand next to the sequential field layout rather than computed from it, so adding,
    /// removing or resizing a field means updating this value.
    /// </summary>
    public const int Size = 56;
    
    /// <summary>
    /// Fields marked required must be set in every object initializer; VertexOffset, ContentId and
    /// ContentBounds stay zero or default when left out.
    /// </summary>
    public required int FrameResourceSnapshotIndex;
    public required BufferType BufferType;
    public required int Start;
    public required int Count;
    public int VertexOffset;
    public required int RenderEffectStartIndex;
    public required int RenderEffectCount;

    public ulong ContentId;
    public PgRect ContentBounds;

    public static bool operator ==(DrawCommand a, DrawCommand b)
    {
        return a.FrameResourceSnapshotIndex == b.FrameResourceSnapshotIndex
               && a.Start == b.Start
               && a.Count == b.Count
               && a.VertexOffset == b.VertexOffset
               && a.BufferType == b.BufferType
               && a.ContentId == b.ContentId
               && a.ContentBounds == b.ContentBounds
               && a.RenderEffectStartIndex == b.RenderEffectStartIndex
               && a.RenderEffectCount == b.RenderEffectCount;
    }

    public static bool operator !=(DrawCommand a, DrawCommand b)
    {
        return !(a == b);
    }

    public override string ToString()
    {
        // Leaves out ContentBounds and the render effect range, so two commands can print alike
        // yet differ under ==.
        return $"ResourceSnapshot: {FrameResourceSnapshotIndex}, Start: {Start}, Count: {Count}, VertexOffset: {VertexOffset}, Type: {BufferType}, ContentId: {ContentId}";
    }
}

public struct SdShapeInstruction
{
    public required Vector2 Position;
    public required SdShape SdShape;
    public required EffectRange EffectRange;

    public bool Equals(SdShapeInstruction other)
    {
        // Shapes are matched through StructuralEquals, not their own Equals.
        return Position.Equals(other.Position) && SdShape.StructuralEquals(other.SdShape) && EffectRange.Equals(other.EffectRange);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Position, SdShape, EffectRange);
    }

    public override string ToString()
    {
        return $"Position: {Position}, EffectRange: {EffectRange}, SdShape: {SdShape}";
    }

    public static bool operator ==(SdShapeInstruction left, SdShapeInstruction right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(SdShapeInstruction left, SdShapeInstruction right)
    {
        return !left.Equals(right);
    }
}

public struct EffectRange
{
    public int Start;
    public int Count;

    public bool Equals(EffectRange other)
    {
        return Start == other.Start && Count == other.Count;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Start, Count);
    }
    

    public override string ToString()
    {
        // For Start 3 and Count 2 this prints (Start: 3, Count: 2); the swapped pair (2, 3) prints
        // differently and is not equal.
        return $"(Start: {Start}, Count: {Count})";
    }

    public static bool operator ==(EffectRange left, EffectRange right)
    {
        return left.Equals(right);
    }

    public static bool operator !=(EffectRange left, EffectRange right)
    {
        return !left.Equals(right);
    }
}
