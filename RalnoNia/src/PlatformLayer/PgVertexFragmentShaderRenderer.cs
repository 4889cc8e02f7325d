/*
 * Holds a renderer's state in one block taken from the caller's allocation context. That state is
 * a mesh table, the render targets, a pending storage-buffer upload list and a GC handle that
 * keeps the SDF font atlas reachable. Render targets are allocated from the renderer's allocator,
 * point back at that state and are recorded in Targets. Frames are pushed on the caller's scratch
 * arena instead and are not tracked. Meshes are looked up or created by GetMesh, keyed by swap
 * buffer, sampler batch and z-index, and each mesh gets per-target data the first time a target
 * asks for it. Dispose asserts that Targets is empty before it frees meshes, atlas textures and
 * lists.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RalnoNia.Debugging;
using RalnoNia.Internal;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer.Optional;
using RalnoNia.PlatformLayer.Optional.Text;
using RalnoNia.PlatformLayer.Optional;

namespace RalnoNia.PlatformLayer;

/// <summary>Backend-owned renderer state for SDF/mesh commands with the upstream RalnoNia storage-buffer layout.</summary>
public unsafe partial struct PgVertexFragmentShaderRenderer : IDisposable
{
	public bool IsCreated => DataPtr != null;

	public static PgVertexFragmentShaderRenderer Create(CreateArgs args)
	{
		PgDebug.RuntimeAssert(args.Allocator.Handle != null, "The vertex/fragment RalnoNia renderer needs a live allocation context.");
		PgDebug.RuntimeAssert(args.MaxTextureSamplerSlots > 0, "The vertex/fragment RalnoNia renderer needs at least one texture sampler slot.");

		// Zeroed allocation leaves every field not set below at zero or null, for example the GC
		// handle's state before it is assigned.
		RendererData* renderer = args.Allocator.AllocZeroed<RendererData>();
		renderer->Allocator = args.Allocator;
		renderer->GpuCommands = args.GpuCommands;
		renderer->Meshes = ArenaList<Ptr<Mesh>>.Create(args.Allocator, 0);
		renderer->MeshMap = ArenaDictionary<MeshKey, uint>.Create(args.Allocator, 0);
		renderer->Targets = ArenaList<Ptr<PgBackendRenderTargetData>>.Create(args.Allocator, 0);
		renderer->UploadList = ArenaList<PgStorageBufferUpload>.Create(args.Allocator, 0);
		//Keep the SDF font atlas alive for the renderer's own lifetime.
		renderer->FontAtlasHandle = GCHandle.Alloc(args.FontAtlas ?? new SdfFontAtlas(1024, 64, 8, 128));
		renderer->MaxTextureSamplerSlots = args.MaxTextureSamplerSlots;

		return new PgVertexFragmentShaderRenderer { DataPtr = renderer };
	}

	/// <summary>
	/// Reading Target on a GC handle that has been freed throws, so this must not be called after
	/// TakeFontAtlas or Dispose.
	/// </summary>
	public SdfFontAtlas GetFontAtlas() => (SdfFontAtlas)DataPtr->FontAtlasHandle.Target!;

	/// <summary>Frees the font atlas handle and returns the atlas; the renderer no longer holds it.</summary>
	public SdfFontAtlas TakeFontAtlas()
	{
		SdfFontAtlas atlas = GetFontAtlas();
		// The handle is freed in place through DataPtr, so FontAtlasHandle.IsAllocated becomes
		// false and Dispose then skips the atlas textures, leaving them to the caller.
		DataPtr->FontAtlasHandle.Free();
		return atlas;
	}

	public PgBackendRenderTarget CreateTarget(PgBackendRenderTargetArgs args)
	{
		PgDebug.RuntimeAssert(DataPtr != null, "The renderer must be created before creating render targets.");
		PgDebug.RuntimeAssert(args.ImageCount >= 1, "A render target needs at least one image.");

		// Zeroed so buffers and lists not set below start empty. The target is appended to
		// Targets, which must be empty again before the renderer's Dispose.
		PgBackendRenderTargetData* target = DataPtr->Allocator.AllocZeroed<PgBackendRenderTargetData>();
		target->Renderer = DataPtr;
		target->ImageCount = args.ImageCount;
		target->EnableDirtyTileMaps = args.EnableDirtyTileMaps;
		target->DisableRenderEffects = args.DisableRenderEffects;
		target->ClipShapeInstructions = ArenaList<float>.Create(DataPtr->Allocator, 0);
		target->SdfClipShapeBuffer.Kind = PgStorageBufferKind.SdfClipShape;
		
		if (args.EnableDirtyTileMaps)
		{
			// One dirty tile map per swapchain image, allocated only when dirty tile maps are
			// enabled; otherwise ImageDirtyMaps stays zeroed.
			target->ImageDirtyMaps = new View<DirtyRenderTileMap>(DataPtr->Allocator.AllocZeroed<DirtyRenderTileMap>(args.ImageCount), args.ImageCount);
		}

		DataPtr->Targets.Add((Ptr<PgBackendRenderTargetData>)target);
		return new PgBackendRenderTarget { DataPtr = target };
	}

	public PgFrame CreateFrame(PgFrameArgs args)
	{
		PgDebug.RuntimeAssert(DataPtr != null, "The renderer must be created before creating frames.");

		// The frame lives on the caller's scratch arena, so it only lasts as long as that scratch
		// memory and the renderer never frees it.
		PgFrameData* frame = args.Scratch.PushStructZeroed<PgFrameData>();
		frame->Renderer = DataPtr;
		frame->Scratch = args.Scratch;
		frame->FrameVersion = args.FrameVersion;
		return new PgFrame { DataPtr = frame };
	}

	public void Dispose()
	{
		if (DataPtr == null)
		{
			return;
		}

		PgDebug.RuntimeAssert(DataPtr->Targets.Count == 0, "Dispose all render targets before disposing the vertex/fragment RalnoNia renderer.");

		// Slots can be null because GetMesh refills empty slots, so each entry is checked before
		// its buffers and struct are released.
		for (int i = 0; i < DataPtr->Meshes.Count; i++)
		{
			Mesh* mesh = (Mesh*)DataPtr->Meshes[i];
			if (mesh != null)
			{
				InternalHelpers.DisposeMesh(DataPtr, mesh);
				DataPtr->Allocator.Free(mesh);
			}
		}

		// Skipped after TakeFontAtlas, whose caller then owns the atlas textures.
		if (DataPtr->FontAtlasHandle.IsAllocated)
		{
			InternalHelpers.DisposeFontAtlasTextures(GetFontAtlas());
			DataPtr->FontAtlasHandle.Free();
		}
		
		DataPtr->Meshes.Dispose();
		DataPtr->MeshMap.Dispose();
		DataPtr->Targets.Dispose();
		DataPtr->UploadList.Dispose();
		// The allocator is copied out first because it is stored inside the block that is about to
		// be freed.
		AllocationContext allocator = DataPtr->Allocator;
		allocator.Free(DataPtr);
		DataPtr = null;
	}

	public partial struct MeshKey
	{
		public bool Equals(MeshKey other)
		{
			// Two keys are equal only when z-index, swap buffer pointer and sampler batch all
			// match.
			return ZIndex == other.ZIndex && FrameDataSwapBuffer == other.FrameDataSwapBuffer && SamplerBatchIndex == other.SamplerBatchIndex;
		}

		public override int GetHashCode()
		{
			// Combines the same three fields that Equals compares, so equal keys always hash
			// alike.
			return ZIndex.GetHashCode() ^ FrameDataSwapBuffer.GetHashCode() ^ SamplerBatchIndex.GetHashCode();
		}
	}

	public partial struct TextureSamplerSlotLayout
	{
		public static TextureSamplerSlotLayout Create(int totalSlotCount, int fontAtlasTextureSlotCount)
		{
			PgDebug.RuntimeAssert(totalSlotCount > 0, "The vertex/fragment RalnoNia renderer needs at least one texture sampler slot.");
			PgDebug.RuntimeAssert(fontAtlasTextureSlotCount <= totalSlotCount, "Font atlas textures exceed the available sampler slots.");
			// Font atlas slots come first from slot 0, and frame textures take the rest. For
			// example, 16 total slots with 3 atlas slots give atlas slots 0 to 2, and frame
			// textures start at 3 with a count of 13. The second assert keeps that count from
			// going negative.
			int fontAtlasStart = 0;
			int frameTextureStart = fontAtlasStart + fontAtlasTextureSlotCount;
			int frameTextureCount = totalSlotCount - frameTextureStart;
			return new TextureSamplerSlotLayout
			{
				TotalSlotCount = totalSlotCount,
				FontAtlasStartSlot = fontAtlasStart,
				FontAtlasTextureSlotCount = fontAtlasTextureSlotCount,
				FrameTextureStartSlot = frameTextureStart,
				FrameTextureSlotCount = frameTextureCount
			};
		}
	}

	public unsafe partial struct GpuCommandCallbacks
	{
		/// <summary>Returns true only when the backend provides the full render-effect callback set.</summary>
		public bool SupportsRenderEffects()
		{
			// All ten effect callbacks must be set; one missing callback means no render effects
			// at all.
			return SuspendMainRenderPass != null
				&& ResumeMainRenderPass != null
				&& AcquireEffectTexture != null
				&& CopyFromCurrentTarget != null
				&& BeginOffscreenPass != null
				&& EndOffscreenPass != null
				&& BindEffectProgram != null
				&& SetEffectUniforms != null
				&& BindEffectTextures != null
				&& DrawEffectQuad != null;
		}
	}

	public static partial class InternalHelpers
	{
		public static Mesh* GetMesh(RendererData* renderer, FrameDataSwapBuffer swapBuffer, int samplerBatchIndex, UiMesh uiMesh, uint frameVersion)
		{
			// The swap buffer is keyed by its data pointer, so two swap buffers get separate
			// meshes even for the same z-index and sampler batch.
			MeshKey key = new MeshKey
			{
				FrameDataSwapBuffer = (nint)swapBuffer.DataPtr,
				SamplerBatchIndex = samplerBatchIndex,
				ZIndex = uiMesh.ZIndexId
			};
			Mesh* mesh;
			// MeshMap stores an index into Meshes, not the mesh pointer itself.
			if (renderer->MeshMap.TryGetValue(key, out uint* position))
			{
				mesh = (Mesh*)renderer->Meshes[*position];
			}
			else
			{
				mesh = renderer->Allocator.AllocZeroed<Mesh>();
				mesh->Key = key;
				mesh->PrimitiveCommandIndices = ArenaList<uint>.Create(renderer->Allocator, 0);
				mesh->TargetData = ArenaList<Ptr<MeshTargetData>>.Create(renderer->Allocator, 0);
				InitializeMeshStorageBufferMetadata(mesh);
				
				bool placed = false;
				// A null slot is reused before the list grows, which keeps indices already stored
				// in MeshMap valid.
				for (uint i = 0; i < renderer->Meshes.Count; i++)
				{
					if (renderer->Meshes[i].Pointer == null)
					{
						renderer->Meshes[i] = (Ptr<Mesh>)mesh;
						renderer->MeshMap.Set(key, i, out _);
						placed = true;
						break;
					}
				}
				
				if (!placed)
				{
					// The map entry is written before Add because Count, read before the append,
					// is the index the new mesh will occupy.
					renderer->MeshMap.Set(key, (uint)renderer->Meshes.Count, out _);
					renderer->Meshes.Add((Ptr<Mesh>)mesh);
				}
			}

			// Stamped on both hit and miss, so the value records the last frame that asked for
			// this mesh.
			mesh->LastUsedFrameVersion = frameVersion;
			return mesh;
		}

		public static MeshTargetData* GetMeshTargetData(RendererData* renderer, Mesh* mesh, PgBackendRenderTargetData* target)
		{
			// A linear search by target pointer. On a miss, a new per-target container is
			// allocated and attached to the mesh, so each later call for the same target returns
			// that same container.
			for (int i = 0; i < mesh->TargetData.Count; i++)
			{
				if ((nint)mesh->TargetData[i].Pointer->Target == (nint)target)
				{
					return (MeshTargetData*)mesh->TargetData[i];
				}
			}

			MeshTargetData* targetData = renderer->Allocator.AllocZeroed<MeshTargetData>();
			targetData->Target = target;
			targetData->DrawCommandDataBuffer.Kind = PgStorageBufferKind.DrawCommandData;
			targetData->DrawCommandDataBuffer.MeshKey = mesh->Key;
			targetData->DrawCommandData = ArenaList<DrawCommandData>.Create(renderer->Allocator, 0);
			mesh->TargetData.Add((Ptr<MeshTargetData>)targetData);
			return targetData;
		}

		/// <summary>Returns the target's already-allocated <see cref="MeshTargetData"/> for this mesh, or null.</summary>
		/// <remarks>
		/// Read-only counterpart of <see cref="GetMeshTargetData"/>: it never allocates a missing
		/// per-target container as a side effect of the lookup.
		/// </remarks>
		public static MeshTargetData* FindMeshTargetData(Mesh* mesh, PgBackendRenderTargetData* target)
		{
			for (int i = 0; i < mesh->TargetData.Count; i++)
			{
				if ((nint)mesh->TargetData[i].Pointer->Target == (nint)target)
				{
					return (MeshTargetData*)mesh->TargetData[i];
				}
			}
			return null;
		}

		public static void InitializeMeshStorageBufferMetadata(Mesh* mesh)
		{
			// Every storage buffer is tagged with its kind and its owning mesh key, so an upload
			// can be traced back to its mesh and purpose.
			mesh->GeometryVertexBuffer.Kind = PgStorageBufferKind.GeometryVertex;
			mesh->GeometryIndexBuffer.Kind = PgStorageBufferKind.GeometryIndex;
			mesh->ShapeVertexBuffer.Kind = PgStorageBufferKind.ShapeVertex;
			mesh->ShapeIndexBuffer.Kind = PgStorageBufferKind.ShapeIndex;
			mesh->TextVertexBuffer.Kind = PgStorageBufferKind.TextVertex;
			mesh->TextIndexBuffer.Kind = PgStorageBufferKind.TextIndex;
			mesh->SdfInstructionDataBuffer.Kind = PgStorageBufferKind.SdfInstructionData;
			mesh->PrimitiveCommandIndexBuffer.Kind = PgStorageBufferKind.PrimitiveCommandIndex;
			
			mesh->GeometryVertexBuffer.MeshKey = mesh->Key;
			mesh->GeometryIndexBuffer.MeshKey = mesh->Key;
			mesh->ShapeVertexBuffer.MeshKey = mesh->Key;
			mesh->ShapeIndexBuffer.MeshKey = mesh->Key;
			mesh->TextVertexBuffer.MeshKey = mesh->Key;
			mesh->TextIndexBuffer.MeshKey = mesh->Key;
			mesh->SdfInstructionDataBuffer.MeshKey = mesh->Key;
			mesh->PrimitiveCommandIndexBuffer.MeshKey = mesh->Key;
		}

		public static void PushStorageBufferUpload<T>(View<T> data, PgStorageBuffer* buffer, ref ArenaList<PgStorageBufferUpload> uploads) where T : unmanaged
		{
			// The data is reinterpreted as bytes, so the element size of T is recorded with it.
			uploads.Add(new PgStorageBufferUpload
			{
				Data = data.Reinterpret<byte>(),
				Buffer = buffer,
				ElementSize = (uint)sizeof(T)
			});
		}

		public static Matrix4x4 CalculateModelToViewMatrix(int renderTargetWidth, int renderTargetHeight, float uiScaleFactor, Vector2 renderTargetOrigin)
		{
			// Pixel size is turned into logical size first. For example, 1920x1080 at scale 2
			// becomes 960x540.
			return CalculateModelToViewMatrix(renderTargetWidth / uiScaleFactor, renderTargetHeight / uiScaleFactor, renderTargetOrigin);
		}
		
		public static Matrix4x4 CalculateModelToViewMatrix(float logicalTargetWidth, float logicalTargetHeight, Vector2 renderTargetOrigin)
		{
			// Maps logical coordinates into the -1 to 1 range with Y flipped. With a width of 960
			// and an origin X of 0, x=0 maps to -1, x=480 to 0 and x=960 to 1. With a height of
			// 540 and an origin Y of 0, y=0 maps to +1 and y=540 to -1. M41 and M42 hold the
			// translation, which places the origin at the top-left corner.
			float m11 = 2.0f / logicalTargetWidth;
			float m22 = 2.0f / logicalTargetHeight;
			Matrix4x4 modelToView = Matrix4x4.Identity;
			modelToView.M11 = m11;
			modelToView.M22 = -m22;
			modelToView.M41 = -1.0f - (renderTargetOrigin.X * m11);
			modelToView.M42 = 1.0f + (renderTargetOrigin.Y * m22);
			return modelToView;
		}

		public static View<PgTexture> PushFontAtlasTextures(SdfFontAtlas fontAtlas, ScratchArena scratch)
		{
			PgTexture[] atlases = fontAtlas.Textures;
			// The managed texture array is copied into scratch memory, so the returned view is
			// only valid while that scratch memory is.
			View<PgTexture> textures = scratch.PushArray<PgTexture>(atlases.Length);
			for (int i = 0; i < atlases.Length; i++)
			{
				textures[i] = atlases[i];
			}
			return textures;
		}

		public static void DisposeFontAtlasTextures(SdfFontAtlas fontAtlas)
		{
			PgTexture[] atlases = fontAtlas.Textures;
			for (int i = 0; i < atlases.Length; i++)
			{
				// Entries with a default handle are skipped, so only atlas textures that hold a
				// handle are disposed.
				if (atlases[i].Handle != default)
				{
					atlases[i].Dispose();
				}
			}
		}
	}
}
