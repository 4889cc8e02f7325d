/*
 * The lists a frame's meshes index into: textures, transforms, clip areas, blend colours and
 * render targets, and the snapshots that pick one of each for a run of draw commands.
 */
using System.Numerics;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer;

namespace RalnoNia.Internal;

public unsafe partial struct FrameResourceTable
{
	public ArenaList<PgTextureRef> Textures;
	public ArenaList<Matrix4x4> Transforms;
	public ArenaList<ClipArea> ClipAreas;
	public ArenaList<PgColor4B> BlendColors;
	public ArenaList<FrameResourceSnapshot> Snapshots;
	public ArenaList<PgRenderTargetDecl> RenderTargets;
	public FrameResourceTableDirtyFlags DirtyFlags;
	public InternalState Internal;

	public struct InternalState
	{
		public bool PendingSnapshotDirty;
		public int CurrentTextureIndex;
		public int CurrentRenderTargetId;
	}

	public partial struct FrameResourceSnapshot : IEquatable<FrameResourceSnapshot>
	{
		public int TextureIndex;
		public long TransformIndex;
		public long ClipAreaIndex;
		public long BlendColorIndex;
		public int RenderTargetId;

		public bool Equals(FrameResourceSnapshot other) => this == other;
		public override bool Equals(object? obj) => obj is FrameResourceSnapshot other && this == other;
		public override int GetHashCode() => HashCode.Combine(TextureIndex, TransformIndex, ClipAreaIndex, BlendColorIndex, RenderTargetId);
	}
}
