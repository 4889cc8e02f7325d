/*
 * Holds shape-building helpers and part of the style program type. SdShapeCombiner builds up one
 * shape in place: an empty combiner takes the first union as it is, and every later union, smooth
 * union, subtraction or intersection replaces both the shape and its position with the output of
 * SdShape. SdShapePos pairs a shape with a position without changing itself, so each operation or
 * operator returns a new pair that a Gui can draw. StyleProgram looks up variables by name in the
 * modifier, then the style, then the style sheet, and owns buffers taken from an AllocationContext
 * that FreeMemory releases and CreateCopy duplicates.
 */
using System.Numerics;
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia;

public static class SdfUtils
{
    /// <summary>
    /// Extension block on Vector4: XY returns the first two components and ZW the last two.
    /// </summary>
    extension(Vector4 v)
    {
        public Vector2 XY() => new(v.X, v.Y);
        public Vector2 ZW() => new(v.Z, v.W);
    }
}

/// <summary>
/// The default value is empty, which the methods detect by a null Shape.DataPtr; Position always
/// holds the origin returned by the most recent combine.
/// </summary>
public struct SdShapeCombiner
{
    public Vector2 Position;
    public SdShape Shape;

    public unsafe void Union(Vector2 position, SdShape shape)
    {
        // Combining with an empty shape is skipped, so the first union simply becomes the
        // accumulated shape at its own position.
        if (Shape.DataPtr == null)
        {
            Position = position;
            Shape = shape;
            return;
        }

        // Combine writes the merged shape's new origin through out, so later operations are placed
        // relative to the updated Position.
        Shape = SdShape.Combine(Position, Shape, position, shape, out Position);
    }

    public unsafe void UnionSmooth(Vector2 position, SdShape shape, float smoothness)
    {
        if (Shape.DataPtr == null)
        {
            Position = position;
            Shape = shape;
            return;
        }

        Shape = SdShape.Combine(Position, Shape, position, shape, out Position, smoothness);
    }

    public unsafe void Subtract(Vector2 position, SdShape shape)
    {
        // Subtracting from an empty combiner leaves it empty, since there is nothing to cut from.
        if (Shape.DataPtr == null)
            return;

        Shape = SdShape.Subtract(Position, Shape, position, shape, out Position);
    }

    public unsafe void Intersect(Vector2 position, SdShape shape)
    {
        // Intersecting with nothing stays empty, so the call does nothing.
        if(Shape.DataPtr == null)
            return;
        Shape = SdShape.Intersect(Position, Shape, position, shape, out Position);
    }
}

/// <summary>
/// Unlike SdShapeCombiner, every operation here returns a new value and leaves this one unchanged,
/// and there is no empty-shape check before Combine.
/// </summary>
public struct SdShapePos
{
    public Vector2 Pos;
    public SdShape Shape;

    public SdShapePos(Vector2 pos, SdShape shape)
    {
        Shape = shape;
        Pos = pos;
    }

    public SdShapePos(SdShape shape)
    {
        Shape = shape;
        Pos = Vector2.Zero;
    }

    public static SdShapePos Circle(Vector2 position, float radius)
    {
        return new SdShapePos(position, SdShape.Circle(radius));
    }

    public static SdShapePos Rectangle(PgRect rect)
    {
        // The rectangle's centre becomes the position, so SdShape.Rectangle receives only width
        // and height.
        return new SdShapePos(rect.Center, SdShape.Rectangle(rect.Width, rect.Height));
    }
    
    public static SdShapePos RectangleRounded(PgRect rect, float radius)
    {
        return new SdShapePos(rect.Center, SdShape.RectangleRounded(rect.Width, rect.Height, radius));
    }

    public SdShapePos Union(SdShapePos other)
    {
        var shape = SdShape.Combine(Pos, Shape, other.Pos, other.Shape, out var newPos);
        return new SdShapePos(newPos, shape);
    }

    public SdShapePos SmoothUnion(SdShapePos other, float smoothness)
    {
        var shape = SdShape.Combine(Pos, Shape, other.Pos, other.Shape, out var newPos, smoothness);
        return new SdShapePos(newPos, shape);
    }

    public SdShapePos Subtract(SdShapePos other)
    {
        var shape = SdShape.Subtract(Pos, Shape, other.Pos, other.Shape, out var newPos);
        return new SdShapePos(newPos, shape);
    }

    public SdShapePos Intersect(SdShapePos other)
    {
        var shape = SdShape.Intersect(Pos, Shape, other.Pos, other.Shape, out var newPos);
        return new SdShapePos(newPos, shape);
    }

    public SdShapePos Move(float x, float y)
    {
        return new SdShapePos(Pos + new Vector2(x, y), Shape);
    }

    /// <summary>
    /// Only the shape grows; the position is carried over unchanged.
    /// </summary>
    public SdShapePos Expand(float expand)
    {
        return new SdShapePos
            { Shape = this.Shape.Expand(expand), Pos = this.Pos};
    }

    /// <summary>
    /// A bare shape converts to a pair at the origin (Vector2.Zero).
    /// </summary>
    public static implicit operator SdShapePos(SdShape shape) => new SdShapePos(shape);
    public static SdShapePos operator +(SdShapePos a) => a;
    /// <summary>
    /// The operators map + to Union, - to Subtract and * to Intersect; with C# precedence, a + b *
    /// c intersects b and c before the union.
    /// </summary>
    public static SdShapePos operator +(SdShapePos a, SdShapePos b) => a.Union(b);
    public static SdShapePos operator -(SdShapePos a, SdShapePos b) => a.Subtract(b);
    public static SdShapePos operator *(SdShapePos a, SdShapePos b) => a.Intersect(b);
    /// <summary>
    /// Both fields are compared with their own == operators.
    /// </summary>
    public static bool operator !=(SdShapePos a, SdShapePos b) => a.Pos != b.Pos || a.Shape != b.Shape;
    public static bool operator ==(SdShapePos a, SdShapePos b) => a.Pos == b.Pos && a.Shape == b.Shape;

    public override bool Equals(object? obj)
    {
        throw new Exception("Bad idea");
    }

    public override int GetHashCode()
    {
        // Hashes the same two fields that == compares.
        return HashCode.Combine(Pos, Shape);
    }
}

public static class SdShapePosExtensions
{
    public static EffectBuilder DrawSdShape(this Gui gui, SdShapePos shape)  =>
        gui.DrawSdShape(shape.Pos, shape.Shape);
}

public partial struct StyleProgram
{
    /// <summary>
    /// Pairs a variable name with the instruction offset at which the program reads it.
    /// </summary>
    public struct VariableReadLocation
    {
        public TagId Name;
        public int InstructionOffset;
    }

    public bool DependsOnVariables;
    public ContextVariableFlags ContextDependencies;
    public ContextVariableFlags RecursiveContextDependencies;
    
    /// <summary>
    /// Owns ProgramLength bytes of program data; CreateCopy duplicates exactly that many bytes.
    /// </summary>
    public unsafe byte* Ptr;
    public uint ProgramLength;
    public int StackSize;

    public View<VariableReadLocation> AllVariableReads;

    /// <summary>
    /// Returns no flags when there is no variable or it has no compiled program; otherwise it
    /// starts a fresh visited list and walks that variable's own program.
    /// </summary>
    public unsafe ContextVariableFlags GetRecursiveContextDependenciesForVariable(
        StyleSheet styleSheet,
        GuiStyleData* style,
        ConditionalStyleModifier modifier,
        StyleVariableData* variable)
    {
        if(variable == null || variable->Program.Ptr == null)
            return default;
        
        // The scratch list lives only until the arena is disposed when this method returns, so the
        // visited set does not carry over between calls.
        using var arena = ScratchArena.Get();
        var visitedVariables = arena.GetScratchList<nint>();
        return variable->Program.GetRecursiveContextDependencies(styleSheet, style, modifier, ref visitedVariables);
    }

    public unsafe ContextVariableFlags GetRecursiveContextDependencies(
        StyleSheet styleSheet,
        GuiStyleData* style,
        ConditionalStyleModifier modifier)
    {
        using var arena = ScratchArena.Get();
        var visitedVariables = arena.GetScratchList<nint>();
        // Passes the list by ref so the four-argument overload can record variable pointers and
        // check them with VisitedContains.
        return GetRecursiveContextDependencies(styleSheet, style, modifier, ref visitedVariables);
    }

    /// <summary>
    /// A linear scan over the recorded pointers, so each lookup costs time in proportion to the
    /// list length.
    /// </summary>
    public static bool VisitedContains(ref ScratchList<nint> visitedVariables, nint variablePtr)
    {
        foreach (var variable in visitedVariables)
        {
            if (variable == variablePtr)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Looks up modifier, then style, then style sheet, and the first match wins, so a modifier
    /// variable hides a style or sheet variable with the same name. A level is skipped when its
    /// pointer is null. On a miss, variable is null, source is VariableMissing and the method
    /// returns false.
    /// </summary>
    public static unsafe bool TryResolveVariable(
        StyleSheet styleSheet,
        GuiStyleData* style,
        ConditionalStyleModifier modifier,
        TagId name,
        out StyleVariableData* variable,
        out StyleVariableSource source)
    {
        if (modifier.DataPtr != null && modifier.Variables.TryGetVariable(name, out variable))
        {
            source = StyleVariableSource.Modifier;
            return true;
        }

        if (style != null && style->Variables.TryGetVariable(name, out variable))
        {
            source = StyleVariableSource.Style;
            return true;
        }

        if (styleSheet.DataPtr != null && styleSheet.DataPtr->Variables.TryGetVariable(name, out variable))
        {
            source = StyleVariableSource.StyleSheet;
            return true;
        }

        variable = null;
        source = StyleVariableSource.VariableMissing;
        return false;
    }

    public unsafe void FreeMemory(AllocationContext allocationContext)
    {
        if (Ptr != null)
        {
            allocationContext.Free(Ptr);
        }

        if (AllVariableReads.Ptr != null)
        {
            allocationContext.Free(AllVariableReads.Ptr);
        }

        // Resetting to default nulls both pointers, so a second FreeMemory call frees nothing.
        this = default;
    }

    /// <summary>
    /// Makes a deep copy: the struct copy carries the flags, length and stack size, then each
    /// non-null buffer is replaced by a fresh allocation from the given context. The copy owns
    /// those buffers and needs its own FreeMemory.
    /// </summary>
    public unsafe StyleProgram CreateCopy(AllocationContext allocationContext)
    {
        var copy = this;
        if (Ptr != null)
        {
            copy.Ptr = allocationContext.Alloc(ProgramLength);
            UnsafeUtils.CopyData(Ptr, copy.Ptr, ProgramLength);
        }

        if (AllVariableReads.Ptr != null)
        {
            copy.AllVariableReads = allocationContext.AllocView<VariableReadLocation>(AllVariableReads.Count);
            AllVariableReads.CopyTo(copy.AllVariableReads);
        }
        
        return copy;
    }
}
