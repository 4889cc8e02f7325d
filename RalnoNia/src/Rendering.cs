/*
 * Types describing rendering work: effect kinds, the set of built-in pixel programs, program
 * argument and uniform metadata, render operations, and descriptions of textures, render targets
 * and temporary textures.
 */
using System.Numerics;
using System.Runtime.InteropServices;

namespace RalnoNia;

public enum EffectType
{
	SolidColor,
	Stroke,
	OuterShadow,
	InnerShadow,
	LinearGradient,
	RadialGradient,
	Grain,
	Texture,
}

/// <summary>
/// All nine handles are required members, so an object initializer that omits any of them does not
/// compile.
/// </summary>
public struct PgBuiltInProgramSet
{
	public required PlatformLayer.ResourceHandle Copy;
	public required PlatformLayer.ResourceHandle Blur;
	public required PlatformLayer.ResourceHandle ColorAdjust;
	public required PlatformLayer.ResourceHandle Invert;
	public required PlatformLayer.ResourceHandle Pixelate;
	public required PlatformLayer.ResourceHandle ChromaticAberration;
	public required PlatformLayer.ResourceHandle Sharpen;
	public required PlatformLayer.ResourceHandle GlowCombine;
	public required PlatformLayer.ResourceHandle ShadowCombine;
}

public enum PgProgramArgType
{
	Float,
	Vector2,
	Vector3,
	Vector4,
	Int,
	Color,
	Texture,
}

public struct PgProgramBlockHeader
{
	public Vector4 Region;
}

public struct PgProgramUniformInfo
{
	public View<char> Name;
	public PgProgramUniformType Type;
	public int ByteOffset;
	public int ByteSize;
	public int SamplerSlot;
}

public enum PgProgramUniformType
{
	Float,
	Vec2,
	Vec3,
	Vec4,
	Int,
	Sampler,
}

/// <summary>
/// Explicit layout puts Kind at byte 0 and overlays Blit and Draw at byte 8, so they share storage.
/// Writing one overwrites the other, and only the member that matches Kind holds meaningful data.
/// </summary>
[StructLayout(LayoutKind.Explicit)]
public struct PgRenderOp
{
	[FieldOffset(0)]
	public PgRenderOpKind Kind;

	[FieldOffset(8)]
	public BlitOp Blit;

	[FieldOffset(8)]
	public DrawOp Draw;

	public struct BlitOp
	{
		public PgPixelProgram Program;
		public View<byte> Args;
		public PgTextureView Dst;
		public PgRect DstRect;
	}

	public struct DrawOp
	{
		public PgPixelProgram Program;
		public View<byte> Args;
		public PgTextureView Dst;
		public PgRect DstRect;
	}
}

public enum PgRenderOpKind
{
	Blit,
	Draw,
}

public struct PgRenderTargetArgs
{
	public PgRect Rect;
	public bool HasRect;
	public PgColor4B ClearColor;
	public int MsaaSamples;
	public float EffectPadding;
}

public enum PgSvgFit
{
	Contain,
	Stretch,
	Cover,
}

public struct PgTempTextureDecl
{
	public int WidthPx;
	public int HeightPx;
	public bool Clear;
	public PgColor4B ClearColor;
}

/// <summary>
/// DebugName is a reference field, so a default-initialized value has it as null.
/// </summary>
public struct PgTextureArgs
{
	public string DebugName;
	public int Width;
	public int Height;
	public TextureFormat TextureFormat;
	public TextureFiltering TextureFiltering;
	public bool IsRenderTarget;
	public int MsaaSamples;
}

public enum PgTextureRefKind
{
	Texture,
	RenderTarget,
}

public enum PgTextureViewKind
{
	Texture,
	RenderTarget,
	Temp,
	Output,
}
