/*
 * Keeps global registries of pixel programs and render effects. RegisterCompiledProgram checks a
 * typed argument struct against the uniforms the program reports. Registration walks the layout
 * entries in order and recomputes the byte offset of each field with C#-style packing. Each entry
 * is matched by name to a sampler or to a value uniform, and the result is stored as a plan entry:
 * where the value sits in the args struct and where it goes in the constant block or sampler slot.
 * Programs get ids starting at 1 and are found by id. Effects are found by a linear search on
 * TagId. Init must run before any of this. The file also defines Result types that log failures,
 * and geometry helpers for four-corner bounds.
 */
using System.Diagnostics;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RalnoNia.PlatformLayer;
using RalnoNia.Debugging;

namespace RalnoNia;

/// <summary>
/// Registry of pixel programs and render effects used to render GUI elements with custom shaders.
/// </summary>
public static partial class PgRenderEffects
{
    /// <summary>
    /// The starting size of every uniform block, and also the size used for Vector4 and Color args.
    /// </summary>
    public const int UniformBlockHeaderByteSize = 16;

    /// <summary>
    /// Replaces both lists with empty global arenas. Before this runs, RegisterCompiledProgram
    /// fails its assertion and both lookups return null.
    /// </summary>
    public static void Init()
    {
        Internal.Programs = Memory.ArenaList<RalnoNia.Internal.PgPixelProgramData>
            .Create(Memory.AllocationContext.GlobalContext, 0);

        Internal.Effects = Memory.ArenaList<RalnoNia.Internal.PgRenderEffectData>
            .Create(Memory.AllocationContext.GlobalContext, 0);

        Internal.Initialized = true;
    }

    /// <summary>
    /// Registers a loaded shader program together with the args struct it was compiled against. The args
    /// struct's field names, types, and order must match the program's uniforms: the layout names each uniform,
    /// and the runtime matches the two by name. Unknown names, missing uniforms, or type mismatches fail an
    /// assertion during registration.
    ///
    /// <typeparamref name="TArgs"/> must be an unmanaged struct whose fields follow the layout entries in order.
    /// </summary>
    public static unsafe PgPixelProgram RegisterCompiledProgram<TArgs>(
        ResourceHandle program,
        View<PgProgramUniformInfo> uniforms,
        ReadOnlySpan<PgProgramArg> layout) where TArgs : unmanaged
    {
        PgDebug.RuntimeAssert(Internal.Initialized, "Platform layer has not been fully initialized. Please call RalnoNiaCore.Init() before using RalnoNia.");

        var allocator = Memory.AllocationContext.GlobalContext;
        
        var data = new RalnoNia.Internal.PgPixelProgramData
        {
            Program = program,

            // The declared struct size must equal the layout of the program's arguments, byte for byte.
            ArgsByteCount = sizeof(TArgs),
            
            Alive = true,

            UniformBlockByteSize = UniformBlockHeaderByteSize,

            SamplerCount = 0,

            Plan = allocator.AllocView<RalnoNia.Internal.PgProgramArgPlanEntry>(layout.Length)
        };

        // Alignment starts at 4 because no arg type aligns to less.
        var structOffset = 0;
        var structAlign = 4;
        // Replicate the struct packing: each field aligns to its own alignment, trailing padding
        // gets one final round up to the widest field's alignment.
        for (var i = 0; i < layout.Length; i++)
        {
            var arg = layout[i];

            GetArgTypeLayout(arg.Type, out var argSize, out var argAlign);

            // Example: a Float at offset 0 (size 4) followed by a Texture (align 8) puts the
            // Texture at offset 8.
            structOffset = AlignOffset(structOffset, argAlign);
            if (argAlign > structAlign)
                structAlign = argAlign;
            
            var planEntry = new RalnoNia.Internal.PgProgramArgPlanEntry
            {
                Type = arg.Type,
                ArgsByteOffset = structOffset,
                ByteCount = 0,
                BlockByteOffset = -1,
                SamplerSlot = -1
            };

            // A Texture is matched only against sampler uniforms. SamplerCount becomes the highest
            // slot plus 1, so slots 0 and 2 give 3.
            if (arg.Type == PgProgramArgType.Texture)
            {
                var sampler = FindUniform(uniforms, arg.UniformName, requireSampler: true);
                PgDebug.RuntimeAssert(sampler != null, "The program declares no sampler matching a Texture arg. Declare a sampler for every Texture field, named exactly as the layout names it.");

                planEntry.SamplerSlot = sampler->SamplerSlot;
                if (sampler->SamplerSlot + 1 > data.SamplerCount)
                    data.SamplerCount = sampler->SamplerSlot + 1;
            }
            else
            {
                var uniform = FindUniform(uniforms, arg.UniformName, requireSampler: false);
                PgDebug.RuntimeAssert(uniform != null, "The program declares no uniform matching an args layout entry. Declare a uniform for every value field, named exactly as the layout names it.");
                PgDebug.RuntimeAssert(UniformTypeMatches(uniform->Type, arg.Type), "A program uniform's type does not match its args layout entry.");

                // BlockByteOffset comes from the program's uniform info and not from the struct
                // offset, so the two layouts may differ.
                planEntry.ByteCount = GetBlockByteCount(arg.Type);
                planEntry.BlockByteOffset = uniform->ByteOffset;

                // The block grows to the end of the furthest uniform. For example, offset 32 with
                // size 16 gives 48.
                if (uniform->ByteOffset + uniform->ByteSize > data.UniformBlockByteSize)
                    data.UniformBlockByteSize = uniform->ByteOffset + uniform->ByteSize;
            }

            // Plan index i always matches layout index i.
            data.Plan[i] = planEntry;

            structOffset += argSize;
        }

        // Example: a Float then a Vector3 ends at 4+12=16, which rounds to 16. An empty layout
        // gives 0, which the assertion accepts only when sizeof(TArgs) is 1, the size of an empty
        // C# struct.
        var trailingPadded = layout.Length == 0 ? 0 : AlignOffset(structOffset, structAlign);

        PgDebug.RuntimeAssert(trailingPadded == sizeof(TArgs) || (trailingPadded == 0 && sizeof(TArgs) == 1),
            "The declared args layout does not cover the args struct - one entry per field, in field order.");

        // The index is the count after Add, so ids start at 1 and 0 is never a valid program.
        // GetProgramData subtracts 1.
        Internal.Programs.Add(data);
        
        return new PgPixelProgram
        {
            Index = checked((int)Internal.Programs.Count)
        };
    }

    public static unsafe bool Implements(TagId effectId)
    {
        var effect = FindEffect(effectId);
        return effect != null && effect->Alive;
    }
    
    /// <summary>
    /// Only clears Alive. The entry stays in the list, so FindEffect still returns it and
    /// Implements reports false. An unknown id is ignored.
    /// </summary>
    public static unsafe void UnregisterEffect(TagId id)
    {
        var effect = FindEffect(id);
        if (effect == null) return;
        
        effect->Alive = false;
    }
    
    /// <summary>
    /// A linear search that returns the first entry with a matching id, whether it is alive or not.
    /// Id 0 returns null.
    /// </summary>
    public static unsafe RalnoNia.Internal.PgRenderEffectData* FindEffect(TagId id)
    {
        if (!Internal.Initialized || id.Id == 0) return null;
        
        for (var i = 0; i < Internal.Effects.Count; i++)
        {
            if (Internal.Effects[i].Id == id)
            {
                return Internal.Effects.GetPtr(i);
            }
        }
        
        return null;
    }

    public static unsafe RalnoNia.Internal.PgPixelProgramData* GetProgramData(PgPixelProgram program)
    {
        // Valid indices run from 1 to Count.
        if (!Internal.Initialized || program.Index <= 0 || program.Index > Internal.Programs.Count) return null;

        return Internal.Programs.GetPtr(program.Index - 1);
    }

    private static unsafe PgProgramUniformInfo* FindUniform(View<PgProgramUniformInfo> uniforms, string name,
        bool requireSampler)
    {
        for (var i = 0; i < uniforms.Count; i++)
        {
            var uniform = uniforms.Ptr + i;
            // This parses as (Type == Sampler) != requireSampler. It skips entries of the wrong
            // kind, so a sampler and a value uniform may share a name.
            if (uniform->Type == PgProgramUniformType.Sampler != requireSampler) continue;
            if (!StringsEqual(uniform->Name, name)) continue;

            return uniform;
        }

        return null;
    }

    /// <summary>
    /// Whether a program uniform's type can receive an args layout entry of the given type.
    /// </summary>
    private static bool UniformTypeMatches(PgProgramUniformType uniformType, PgProgramArgType argType) => argType switch
    {
        PgProgramArgType.Float    => uniformType == PgProgramUniformType.Float,
        PgProgramArgType.Vector2  => uniformType == PgProgramUniformType.Vec2,
        PgProgramArgType.Vector3  => uniformType == PgProgramUniformType.Vec3,
        PgProgramArgType.Vector4 or PgProgramArgType.Color => uniformType == PgProgramUniformType.Vec4,
        PgProgramArgType.Int      => uniformType == PgProgramUniformType.Int,
        _ => false
    };

    /// <summary>
    /// Size and alignment of one arg field: scalars and vectors align to 4 bytes,
    /// textures align to 8 bytes.
    /// </summary>
    private static unsafe void GetArgTypeLayout(PgProgramArgType type, out int size, out int align)
    {
        switch (type)
        {
            case PgProgramArgType.Float or PgProgramArgType.Int:
                size = 4; align = 4; break;
            
            case PgProgramArgType.Vector2:
                size = 8; align = 4; break;
            
            case PgProgramArgType.Vector3:
                size = 12; align = 4; break;
            
            case PgProgramArgType.Vector4 or PgProgramArgType.Color:
                // Vector4 and Color are the same size and both align to 4.
                size = UniformBlockHeaderByteSize; align = 4;

                break;
            
            case PgProgramArgType.Texture:
                size = sizeof(PgTextureView); align = 8; break;
            
            default:
                // Panic is followed by assignments so that both out values are always set.
                PgDebug.Panic("Unknown program arg type.");
                size = 0; align = 4;

                break;
        }
    }

    /// <summary>
    /// Bytes one value argument occupies in the backend constant block.
    /// </summary>
    private static int GetBlockByteCount(PgProgramArgType type) => type switch
    {
        PgProgramArgType.Float or PgProgramArgType.Int => 4,
        PgProgramArgType.Vector2 => 8,
        PgProgramArgType.Vector3 => 12,
        _ => UniformBlockHeaderByteSize
    };

    /// <summary>
    /// Rounds up to a multiple of align. For example, 13 with align 4 gives (16/4)*4 = 16, while 16
    /// stays 16.
    /// </summary>
    private static int AlignOffset(int offset, int align) => (offset + align - 1) / align * align;
    
    /// <summary>
    /// Compares the lengths first, then the characters one by one by code unit.
    /// </summary>
    private static bool StringsEqual(View<char> a, string b)
    {
        if (a.Count != b.Length) return false;
        for (var i = 0; i < a.Count; i++)
        {
            if (a[i] != b[i]) return false;
        }

        return true;
    }

    public static partial class Internal
    {
        /// <summary>
        /// Registered copy program.
        /// </summary>
        public static PgPixelProgram CopyProgram;
        public static bool Initialized;
    }
}

/// <summary>
/// Failure sends the message to Issues.LogError before returning it, and Success leaves Error null.
/// </summary>
public struct Result
{
    public bool Succeeded;
    public string? Error;

    [DebuggerStepThrough]
    public static Result Failure(string error)
    {
        Issues.LogError(error);
        
        return new Result
        {
            Succeeded = false,
            Error = error,
        };
    }
    
    public static Result Success()
    {
        return new Result
        {
            Succeeded = true
        };
    }
}

public struct Result<T>
{
    /// <summary>
    /// Value stays at its default when HasResult is false.
    /// </summary>
    public T? Value;
    public bool HasResult;
    public string? Error;
    
    [DebuggerStepThrough]
    public static Result<T> Failure(string error)
    {
        Issues.LogError(error);
        
        return new Result<T>
        {
            HasResult = false,
            Error = error,
        };
    }
    
    public static Result<T> Success(T value)
    {
        return new Result<T>
        {
            Value = value,
            HasResult = true,
        };
    }
}

[StructLayout(LayoutKind.Explicit)]
public partial struct SdBounds
{
    /// <summary>
    /// The four corners are stored back to back, 8 bytes each, in the order TL, TR, BR, BL around
    /// the quad.
    /// </summary>
    [FieldOffset(0)] public Vector2 TL;
    [FieldOffset(8)] public Vector2 TR;
    [FieldOffset(16)] public Vector2 BR;
    [FieldOffset(24)] public Vector2 BL;

    public Vector2 Center()
    {
        return (TL + TR + BR + BL) * 0.25f;
    }
    
    /// <summary>
    /// The z component of (a-o)×(b-o). Its sign tells which side of the line o→a the point b lies
    /// on.
    /// </summary>
    private static float Cross(Vector2 o, Vector2 a, Vector2 b) =>
        (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);

    private static int ComparePoints(Vector2 lhs, Vector2 rhs)
    {
        var xComparison = lhs.X.CompareTo(rhs.X);
        return xComparison != 0 ? xComparison : lhs.Y.CompareTo(rhs.Y);
    }

    /// <summary>
    /// Needs exactly four points in order around the quad. The order is rotated so the point with
    /// the lowest X+Y becomes TL, and &amp;3 wraps the rest; for example, topLeft 2 maps TR, BR and
    /// BL to 3, 0 and 1.
    /// </summary>
    private static SdBounds FromHull(Span<Vector2> hull)
    {
        var topLeft = GetTopLeftIndex(hull);
        return new SdBounds
        {
            TL = hull[topLeft],
            TR = hull[(topLeft + 1) & 3],
            BR = hull[(topLeft + 2) & 3],
            BL = hull[(topLeft + 3) & 3],
        };
    }

    /// <summary>
    /// Not a blend: any t strictly between 0 and 1, and also NaN, returns Enclose(lhs, rhs)
    /// whatever the value of t.
    /// </summary>
    public static SdBounds Mix(SdBounds lhs, SdBounds rhs, float t)
    {
        if (t <= 0f) return lhs;
        if (t >= 1f) return rhs;

        return Enclose(lhs, rhs);
    }
    
    private static int GetTopLeftIndex(Span<Vector2> points)
    {
        // Uses a strict < so that on a tie of X+Y the lower index wins. Reads indices 0 to 3 only.
        var topLeft = 0;
        var score = points[0].X + points[0].Y;

        for (var i = 1; i < 4; i++)
        {
            var point = points[i];
            var candidate = point.X + point.Y;
            if (candidate < score)
            {
                topLeft = i;
                score = candidate;
            }
        }

        return topLeft;
    }

    public SdBounds Translate(Vector2 translation)
    {
        return new()
        {
            TL = TL + translation,
            TR = TR + translation,
            BR = BR + translation,
            BL = BL + translation
        };
    }
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector2 RotatePoint(Vector2 p, float c, float s) =>
        new(p.X * c - p.Y * s, p.X * s + p.Y * c);

    /// <summary>
    /// Rotates about (0,0), not about Center(). To rotate in place, translate by -Center(), rotate,
    /// then translate back.
    /// </summary>
    public SdBounds RotateAroundOrigin(float angleRad)
    {
        var c = PgMath.Cos(angleRad);
        var s = PgMath.Sin(angleRad);

        return new SdBounds
        {
            TL = RotatePoint(TL, c, s),
            TR = RotatePoint(TR, c, s),
            BR = RotatePoint(BR, c, s),
            BL = RotatePoint(BL, c, s)
        };
    }
    
    /// <summary>
    /// Splits the quad along the TL-BR diagonal and takes the absolute area of each half, so
    /// winding does not matter. A unit square gives 0.5 + 0.5 = 1.
    /// </summary>
    public float MeasureArea() => TriangleArea(TL, TR, BR) + TriangleArea(TL, BR, BL);
    
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float TriangleArea(Vector2 a, Vector2 b, Vector2 c)
    {
        var ab = b - a;
        var ac = c - a;
        return PgMath.Abs(ab.X * ac.Y - ab.Y * ac.X) * 0.5f;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public SdBounds Expand(float amount)
    {
        return new SdBounds
        {
            TL = MiterOffset(BL, TL, TR, amount),
            TR = MiterOffset(TL, TR, BR, amount),
            BR = MiterOffset(TR, BR, BL, amount),
            BL = MiterOffset(BR, BL, TL, amount),
        };
    }

    /// <summary>
    /// Moves a corner along the bisector of the two edge normals. Dividing by the dot product keeps
    /// the moved corner offset away from both edge lines. Example: square TL(0,0), TR(10,0),
    /// BR(10,10), BL(0,10) with offset 1: at TL the normals are (-1,0) and (0,-1), the bisector is
    /// (-0.707,-0.707), the scale is 1/0.707 = 1.414, and TL moves to (-1,-1).
    /// </summary>
    internal static Vector2 MiterOffset(Vector2 prev, Vector2 current, Vector2 next, float offset)
    {
        var prevEdge = current - prev;
        var nextEdge = next - current;
        var prevLength = prevEdge.Length();
        var nextLength = nextEdge.Length();

        var prevDir = prevEdge / prevLength;
        var nextDir = nextEdge / nextLength;

        Vector2 prevN = new(prevDir.Y, -prevDir.X);
        Vector2 nextN = new(nextDir.Y, -nextDir.X);

        var bisector = Vector2.Normalize(prevN + nextN);
        var scale = offset / Vector2.Dot(bisector, prevN);
        return current + bisector * scale;
    }
}

/// <summary>
/// new SdTextureArgs() runs the constructor below and sets TextureIndex to -1, a white tint and the
/// identity UV. default(SdTextureArgs) skips it and leaves every field zero.
/// </summary>
public struct SdTextureArgs
{
    public int TextureIndex;
    public PgColor4B Tint;
    public PgUvRect Uv;
    public Vector2 Size;
    public Vector2 Offset;
    public float Rotation;

    public SdTextureArgs()
    {
        TextureIndex = -1;
        Tint = new(255, 255, 255, 255);
        Uv = PgUvRect.Identity;
    }

    /// <summary>
    /// Chains to this() so the defaults apply first and only the index is overwritten.
    /// </summary>
    public SdTextureArgs(int textureIndex) : this()
    {
        TextureIndex = textureIndex;
    }
}
