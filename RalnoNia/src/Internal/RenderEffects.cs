/*
 * Declares buffer kinds, pixel program descriptors, registered render effects and the fixed
 * argument structs for built-in programs such as blur, color adjust, combine, copy and glow or
 * shadow effects. A program keeps its argument byte count, uniform block size and sampler count
 * together with a plan, a view of entries that place each argument.
 */
using System.Numerics;
using RalnoNia.PlatformLayer;

namespace RalnoNia.Internal;

public enum BufferType : int
{
    Geometry  = 0,
    Shape     = 1,
    GlyphRect = 2,
    NoOp      = 3,
}

/// <summary>
/// ByteCount bytes start at ArgsByteOffset in the argument bytes; BlockByteOffset gives a position
/// in the uniform block and SamplerSlot a sampler index.
/// </summary>
public struct PgProgramArgPlanEntry
{
    public PgProgramArgType Type;
    public int              ArgsByteOffset;
    public int              ByteCount;
    public int              BlockByteOffset;
    public int              SamplerSlot;
}

public struct PgPixelProgramData
{
    public ResourceHandle              Program;
    public int                         ArgsByteCount;
    public int                         UniformBlockByteSize;
    public int                         SamplerCount;
    public View<PgProgramArgPlanEntry> Plan;
    public bool                        Alive;
}

public unsafe struct PgRenderEffectData
{
    public TagId Id;
    /// <summary>
    /// Script is an untyped raw pointer that the garbage collector does not track, so whatever it
    /// points to must stay alive and in place while this effect is used.
    /// </summary>
    public void* Script;
    public int   ArgsByteCount;
    public bool  Alive;
}

public struct PgBlurProgramArgs
{
    public PgTextureView Input;
    public Vector4       Params0;
    public Vector2       TexelSize;
}

public struct PgColorAdjustProgramArgs
{
    public PgTextureView Input;
    public Vector4       Params0;
    public Vector4       Params1;
}

/// <summary>
/// Unlike the single-input structs, this one takes two textures, Content and Blurred, alongside its
/// two parameter vectors and texel size.
/// </summary>
public struct PgCombineProgramArgs
{
    public PgTextureView Content;
    public PgTextureView Blurred;
    public Vector4       Params0;
    public Vector4       Params1;
    public Vector2       TexelSize;
}

public struct PgCopyProgramArgs
{
    public PgTextureView Input;
    public Vector4       UvRemap;
}

public struct PgSingleParamProgramArgs
{
    public PgTextureView Input;
    public Vector4       Params0;
}

public struct PgTexelParamProgramArgs
{
    public PgTextureView Input;
    public Vector4       Params0;
    public Vector2       TexelSize;
}

public struct PgGlowEffectArgs
{
    public PgColor4B Color;
    public float     Radius;
    public float     Intensity;
}

public struct PgShadowEffectArgs
{
    public PgColor4B Color;
    public Vector2   Offset;
    public float     Blur;
}
