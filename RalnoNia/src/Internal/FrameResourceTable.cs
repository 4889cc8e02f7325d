/*
 * Holds one pass's render state as append-only lists of textures, transforms, clip areas, blend
 * colors and render targets. Snapshots are tuples of indices into those lists. Each setter appends
 * only when the value differs from the current one and marks a snapshot as pending, and
 * GetSnapshotIndex turns pending state into a new snapshot. InitializePass seeds index 0 of every
 * list. ComputeDirtyFlags compares two tables list by list so that unchanged lists can be
 * detected.
 */
using System.Numerics;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer;

namespace RalnoNia.Internal;

public unsafe partial struct FrameResourceTable
{
	public partial struct FrameResourceSnapshot
	{
		/// <summary>
		/// Two snapshots are equal when all five indices match; the referenced values are not
		/// compared.
		/// </summary>
		public static bool operator ==(FrameResourceSnapshot a, FrameResourceSnapshot b)
		{
			return a.TextureIndex == b.TextureIndex &&
			       a.TransformIndex == b.TransformIndex &&
			       a.ClipAreaIndex == b.ClipAreaIndex &&
			       a.BlendColorIndex == b.BlendColorIndex &&
			       a.RenderTargetId == b.RenderTargetId;
		}

		public static bool operator !=(FrameResourceSnapshot a, FrameResourceSnapshot b)
		{
			return !(a == b);
		}
	}

	/// <summary>
	/// Compares only with the last entry, so setting A, then B, then A again appends three entries.
	/// </summary>
	public bool SetBlendColor(PgColor4B color)
	{
		if (BlendColors.Count > 0 && BlendColors[BlendColors.Count - 1].Equals(color))
		{
			return false;
		}

		BlendColors.Add(color);
		Internal.PendingSnapshotDirty = true;
		return true;
	}

	/// <summary>
	/// Starts with NotComputed flags and zeroed internal state; the lists stay empty until
	/// InitializePass seeds them.
	/// </summary>
	public static FrameResourceTable Create(AllocationContext allocationContext)
	{
		var result = new FrameResourceTable()
		{
			Textures = ArenaList<PgTextureRef>.Create(allocationContext),
			Transforms = ArenaList<Matrix4x4>.Create(allocationContext),
			ClipAreas = ArenaList<ClipArea>.Create(allocationContext),
			BlendColors = ArenaList<PgColor4B>.Create(allocationContext),
			Snapshots = ArenaList<FrameResourceSnapshot>.Create(allocationContext),
			RenderTargets = ArenaList<PgRenderTargetDecl>.Create(allocationContext),
			DirtyFlags = FrameResourceTableDirtyFlags.NotComputed,
			Internal = default
		};
		return result;
	}
	
	/// <summary>
	/// Seeds entry 0 of each list and snapshot 0 pointing at them. After this no list is empty,
	/// which the GetCurrent methods rely on.
	/// </summary>
	public void InitializePass(PgRect screenRect)
	{
		Reset();
		Textures.Add(PgTexture.WhiteTexture);
		Internal.CurrentTextureIndex = 0;
		Transforms.Add(Matrix4x4.Identity);
		ClipAreas.Add(new ClipArea()
		{
			ScreenClipRect = screenRect,
		});
		BlendColors.Add(PgColor.White);
		Snapshots.Add(new FrameResourceSnapshot()
		{
			TextureIndex = 0,
			TransformIndex = 0,
			ClipAreaIndex = 0,
			BlendColorIndex = 0,
			RenderTargetId = 0
		});
	}

	/// <summary>
	/// Returns true only when the current texture changes. Reusing an already registered texture
	/// can move the current index backwards without appending anything.
	/// </summary>
	public bool SetTexture(in PgTextureRef texture)
	{
		var textureIndex = RegisterTexture(in texture);
		if (textureIndex >= 0)
		{
			if (Internal.CurrentTextureIndex == textureIndex)
			{
				return false;
			}

			Internal.CurrentTextureIndex = textureIndex;
			Internal.PendingSnapshotDirty = true;
			return true;
		}

		Debugging.PgDebug.Panic("Failed to register texture.");
		return false;
	}

	/// <summary>
	/// Textures are deduplicated across the whole list. For [white, A, B], registering A checks B,
	/// then white at index 0, then scans down and returns 1; registering C appends it at index 3.
	/// </summary>
	public int RegisterTexture(in PgTextureRef texture)
	{
		// On an empty list this is -1, which skips every check and appends at index 0.
		var lastIndex = (int)Textures.Count - 1;
		if (lastIndex >= 0 && Textures[lastIndex] == texture)
			return lastIndex;
		
		// Fast path: default texture
		if (lastIndex >= 0 && Textures[0] == texture)
			return 0;

		for (int i = lastIndex - 1; i >= 1; --i)
		{
			if (Textures[i] == texture)
				return i;
		}
		
		Textures.Add(texture);
		return (int)Textures.Count - 1;
	}

	/// <summary>
	/// Returns the count after appending, so the first declared target gets id 1 and id 0 stays the
	/// default used by snapshot 0.
	/// </summary>
	public int DeclareRenderTarget(in PgRenderTargetDecl decl)
	{
		RenderTargets.Add(decl);
		return (int)RenderTargets.Count;
	}

	public bool SetRenderTargetId(int renderTargetId)
	{
		if (Internal.CurrentRenderTargetId == renderTargetId)
		{
			return false;
		}

		Internal.CurrentRenderTargetId = renderTargetId;
		Internal.PendingSnapshotDirty = true;
		return true;
	}

	/// <summary>
	/// Transforms are only ever appended, so the last entry is always the current transform.
	/// </summary>
	public bool SetTransform(Matrix4x4 transform)
	{
		if (Transforms.Count > 0 && Transforms[Transforms.Count - 1] == transform)
		{
			return false;
		}
		
		Transforms.Add(transform);
		Internal.PendingSnapshotDirty = true;
		return true;
	}

	public bool SetClipArea(ClipArea clipArea)
	{
		// Uses StructuralEquals instead of default equality, matching the comparison used by
		// ClipAreaBuffersEqual.
		if (ClipAreas.Count > 0 && ClipAreas[ClipAreas.Count - 1].StructuralEquals(clipArea))
		{
			return false;
		}

		ClipAreas.Add(clipArea);
		Internal.PendingSnapshotDirty = true;
		return true;
	}

	/// <summary>
	/// Appends a snapshot only when some setter changed state since the last one, so consecutive
	/// draws with the same state share one index.
	/// </summary>
	public long GetSnapshotIndex()
	{
		if (Internal.PendingSnapshotDirty)
		{
			var snapshot = new FrameResourceSnapshot()
			{
				TextureIndex = Internal.CurrentTextureIndex,
				TransformIndex = Transforms.Count - 1,
				ClipAreaIndex = ClipAreas.Count - 1,
				BlendColorIndex = BlendColors.Count - 1,
				RenderTargetId = Internal.CurrentRenderTargetId
			};
			Snapshots.Add(snapshot);
			Internal.PendingSnapshotDirty = false;
		}
		return Snapshots.Count - 1;
	}

	public ref FrameResourceSnapshot GetSnapshot(int snapshotIndex)
	{
		return ref Snapshots[snapshotIndex];
	}

	public ref Matrix4x4 GetTransform(int snapshotIndex)
	{
		ref var snapshot = ref GetSnapshot(snapshotIndex);
		return ref Transforms[(int)snapshot.TransformIndex];
	}

	public ref ClipArea GetClipArea(int snapshotIndex)
	{
		ref var snapshot = ref GetSnapshot(snapshotIndex);
		return ref ClipAreas[(int)snapshot.ClipAreaIndex];
	}

	public ref PgTextureRef GetTexture(int snapshotIndex)
	{
		ref var snapshot = ref GetSnapshot(snapshotIndex);
		return ref Textures[(int)snapshot.TextureIndex];
	}

	public ref PgColor4B GetBlendColor(int snapshotIndex)
	{
		ref var snapshot = ref GetSnapshot(snapshotIndex);
		return ref BlendColors[(int)snapshot.BlendColorIndex];
	}

	/// <summary>
	/// Unlike the other current getters, this reads the tracked index, since the last texture in
	/// the list need not be the current one.
	/// </summary>
	public ref PgTextureRef GetCurrentTexture()
	{
		return ref Textures[Internal.CurrentTextureIndex];
	}

	public ref Matrix4x4 GetCurrentTransform()
	{
		return ref Transforms[Transforms.Count - 1];
	}

	public ref ClipArea GetCurrentClipArea()
	{ 
		return ref ClipAreas[ClipAreas.Count - 1];
	}

	public ref PgColor4B GetCurrentBlendColor()
	{
		return ref BlendColors[BlendColors.Count - 1];
	}

	/// <summary>
	/// Empties every list but keeps its storage. Callers must reseed the lists, as InitializePass
	/// does, before using the GetCurrent methods.
	/// </summary>
	public void Reset()
	{
		Textures.Reset();
		Transforms.Reset();
		ClipAreas.Reset();
		Snapshots.Reset();
		BlendColors.Reset();
		RenderTargets.Reset();
		DirtyFlags = FrameResourceTableDirtyFlags.NotComputed;
		Internal.PendingSnapshotDirty = false;
		Internal.CurrentTextureIndex = 0;
		Internal.CurrentRenderTargetId = 0;
	}
	
	/// <summary>
	/// Always sets Computed and adds one bit per list whose contents differ between the tables. The
	/// result is also stored on latest.
	/// </summary>
	public static FrameResourceTableDirtyFlags ComputeDirtyFlags(FrameResourceTable* previous, 
		FrameResourceTable* latest)
	{
		var dirtyFlags = FrameResourceTableDirtyFlags.Computed;

		if (!previous->Textures.AsView().SequenceEqual(latest->Textures.AsView()))
		{
			dirtyFlags |= FrameResourceTableDirtyFlags.Textures;
		}

		if (!previous->Transforms.AsView().SequenceEqual(latest->Transforms.AsView()))
		{
			dirtyFlags |= FrameResourceTableDirtyFlags.Transforms;
		}

		if (!ClipAreaBuffersEqual(previous->ClipAreas.AsView(), latest->ClipAreas.AsView()))
		{
			dirtyFlags |= FrameResourceTableDirtyFlags.ClipAreas;
		}

		if (!previous->BlendColors.AsView().SequenceEqual(latest->BlendColors.AsView()))
		{
			dirtyFlags |= FrameResourceTableDirtyFlags.BlendColors;
		}

		if (!previous->Snapshots.AsView().SequenceEqual(latest->Snapshots.AsView()))
		{
			dirtyFlags |= FrameResourceTableDirtyFlags.Snapshots;
		}

		if (!previous->RenderTargets.AsView().SequenceEqual(latest->RenderTargets.AsView()))
		{
			dirtyFlags |= FrameResourceTableDirtyFlags.RenderTargets;
		}

		latest->DirtyFlags = dirtyFlags;
		return dirtyFlags;
	}

	/// <summary>
	/// Lists of different lengths are unequal; otherwise every element pair must match under
	/// StructuralEquals.
	/// </summary>
	private static bool ClipAreaBuffersEqual(View<ClipArea> a, View<ClipArea> b)
	{
		if (a.Count != b.Count)
		{
			return false;
		}

		for (int i = 0; i < a.Count; ++i)
		{
			if (!a[i].StructuralEquals(b[i]))
			{
				return false;
			}
		}

		return true;
	}

	public void Dispose()
	{
		Textures.Dispose();
		Transforms.Dispose();
		ClipAreas.Dispose();
		BlendColors.Dispose();
		Snapshots.Dispose();
		RenderTargets.Dispose();
	}
}
