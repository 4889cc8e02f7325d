/*
 * The handles of the render-effect vocabulary: a texture as a program reads or writes it, a
 * temporary render target declared in the frame, a registered pixel program and one entry of its
 * args layout, the colour channels a texture view keeps, and the quad a render target was stamped
 * with, to which render effects are appended.
 */
using RalnoNia.Internal;

namespace RalnoNia;

/// <summary>A texture as an effect program reads or writes it: a texture, a declared render target, a temporary or the output.</summary>
public struct PgTextureView
{
	public PgTextureViewKind Kind;
	public int Id;
	public PgTexture Texture;

	public static implicit operator PgTextureView(PgTexture texture)
		=> new PgTextureView { Kind = PgTextureViewKind.Texture, Texture = texture };

	public static implicit operator PgTextureView(PgRenderTarget target)
		=> new PgTextureView { Kind = PgTextureViewKind.RenderTarget, Id = target.Id };
}

/// <summary>A render target declared in the frame's resource table (ids start at 1; 0 is the main target).</summary>
public struct PgRenderTarget
{
	public Gui Gui;
	public int Id;
	/// <summary>The logical rect, without the effect padding.</summary>
	public PgRect Rect;
	public int SnapshotIndex;
	public float EffectPadding;
}

/// <summary>A pixel program registered with <see cref="PgRenderEffects.RegisterCompiledProgram{TArgs}"/>; index 0 is none.</summary>
public struct PgPixelProgram
{
	public int Index;

	public bool IsValid => Index > 0;
}

/// <summary>One field of a program's args struct, matched by name to a uniform or sampler of the program.</summary>
public struct PgProgramArg
{
	public string UniformName;
	public PgProgramArgType Type;

	public PgProgramArg(string uniformName, PgProgramArgType type)
	{
		UniformName = uniformName;
		Type = type;
	}
}

[Flags]
public enum TextureMask
{
	None = 0,
	R = 1 << 0,
	G = 1 << 1,
	B = 1 << 2,
	A = 1 << 3,
	RGB = R | G | B,
	RGBA = RGB | A,
}

/// <summary>The draw command a render target was stamped with; render effects appended here apply to it.</summary>
public struct RenderEffectBuilder
{
	public UiMesh Mesh;
	public int DrawCommandIndex;
}
