/*
 * The data half of PgVertexFragmentShaderRenderer: what it is created with (the allocator, the
 * sampler slot budget and the backend's GPU command table), the meshes it keeps per frame buffer,
 * sampler batch and z-index with their storage buffers, the per-target draw command data, and the
 * uniforms handed to the fragment stage for each mesh batch.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using RalnoNia.Internal;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer.Optional;
using RalnoNia.PlatformLayer.Optional.Text;

namespace RalnoNia.PlatformLayer;

public unsafe partial struct PgVertexFragmentShaderRenderer
{
	public RendererData* DataPtr;

	public struct CreateArgs
	{
		public AllocationContext Allocator;
		public int MaxTextureSamplerSlots;
		public GpuCommandCallbacks GpuCommands;
		public SdfFontAtlas? FontAtlas;
	}

	/// <summary>
	/// The backend's GPU commands. Each is called with the user data the frame is given; the render
	/// effect commands are optional (see <see cref="SupportsRenderEffects"/>).
	/// </summary>
	public unsafe partial struct GpuCommandCallbacks
	{
		public void* UserData;
		public delegate*<void*, FragmentUniformData*, void> SetFragmentUniforms;
		public delegate*<void*, int, int, int, int, void> SetScissorRect;
		public delegate*<void*, int, View<PgTexture>, void> BindTextureSamplerSlots;
		public delegate*<void*, View<Ptr<PgStorageBuffer>>, void> BindVertexStorageBuffers;
		public delegate*<void*, View<Ptr<PgStorageBuffer>>, void> BindFragmentStorageBuffers;
		public delegate*<void*, uint, uint, void> DrawPrimitives;
		public delegate*<void*, View<PgStorageBufferUpload>, void> UploadStorageBuffers;
		public delegate*<void*, PgStorageBuffer*, void> FreeStorageBuffer;

		public delegate*<void*, void> SuspendMainRenderPass;
		public delegate*<void*, void> ResumeMainRenderPass;
		public delegate*<void*, int, int, PgTexture> AcquireEffectTexture;
		public delegate*<void*, PgTexture, PgRect, void> CopyFromCurrentTarget;
		public delegate*<void*, PgTexture, bool, PgColor4B, void> BeginOffscreenPass;
		public delegate*<void*, void> EndOffscreenPass;
		public delegate*<void*, PgPixelProgram, void> BindEffectProgram;
		public delegate*<void*, View<byte>, void> SetEffectUniforms;
		public delegate*<void*, View<PgTexture>, void> BindEffectTextures;
		public delegate*<void*, PgRect, void> DrawEffectQuad;
	}

	/// <summary>The uniforms of the fragment stage for one mesh batch.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct FragmentUniformData
	{
		public Vector2 RenderTargetSize;
		public float UiScaleFactor;
		public uint FontAtlasSlotOffset;
		public uint TextureSamplerSlotOffset;
		public uint DirtyRenderTileMapBitsLow;
		public uint DirtyRenderTileMapBitsHigh;
		public uint Padding;
	}

	public partial struct TextureSamplerSlotLayout
	{
		public int TotalSlotCount;
		public int FontAtlasStartSlot;
		public int FontAtlasTextureSlotCount;
		public int FrameTextureStartSlot;
		public int FrameTextureSlotCount;
	}

	public partial struct MeshKey : IEquatable<MeshKey>
	{
		public ZIndexId ZIndex;
		public nint FrameDataSwapBuffer;
		public int SamplerBatchIndex;
	}

	public struct RendererData
	{
		public AllocationContext Allocator;
		public GpuCommandCallbacks GpuCommands;
		public ArenaList<Ptr<Mesh>> Meshes;
		public ArenaDictionary<MeshKey, uint> MeshMap;
		public ArenaList<Ptr<PgBackendRenderTargetData>> Targets;
		public ArenaList<PgStorageBufferUpload> UploadList;
		public GCHandle FontAtlasHandle;
		public int MaxTextureSamplerSlots;
	}

	/// <summary>The GPU side of one sampler batch of one z-index mesh of one frame buffer.</summary>
	public struct Mesh
	{
		public MeshKey Key;
		public uint LastUsedFrameVersion;
		public PgStorageBuffer GeometryVertexBuffer;
		public PgStorageBuffer GeometryIndexBuffer;
		public PgStorageBuffer ShapeVertexBuffer;
		public PgStorageBuffer ShapeIndexBuffer;
		public PgStorageBuffer TextVertexBuffer;
		public PgStorageBuffer TextIndexBuffer;
		public PgStorageBuffer SdfInstructionDataBuffer;
		public PgStorageBuffer PrimitiveCommandIndexBuffer;
		/// <summary>For each triangle of the batch, the index of its draw command.</summary>
		public ArenaList<uint> PrimitiveCommandIndices;
		public ArenaList<Ptr<MeshTargetData>> TargetData;
	}

	public struct MeshTargetData
	{
		public PgBackendRenderTargetData* Target;
		public PgStorageBuffer DrawCommandDataBuffer;
		public ArenaList<DrawCommandData> DrawCommandData;
	}

	/// <summary>What the vertex and fragment stages read for one draw command, on one target.</summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct DrawCommandData
	{
		/// <summary>The command's transform followed by the target's model-to-view matrix.</summary>
		public Matrix4x4 ModelToView;
		public uint BufferType;
		public uint Start;
		public int VertexOffset;
		/// <summary>Sampler slot of the command's texture, counted from the frame texture slots.</summary>
		public int TextureIndex;
		public uint BlendColor;
		/// <summary>Float offset of the clip shape in the target's clip buffer, or -1.</summary>
		public int ClipShapeOffset;
		public Vector2 ClipShapePosition;
	}

	/// <summary>Number of triangles a draw command produces.</summary>
	public static int GetPrimitiveCount(in DrawCommand command)
	{
		return command.BufferType switch
		{
			BufferType.Geometry => command.Count / 3,
			BufferType.Shape => command.Count * 2,
			BufferType.GlyphRect => command.Count * 2,
			_ => 0,
		};
	}

	/// <summary>Frees the meshes that no frame has used since before <paramref name="frameVersion"/>.</summary>
	public void CleanupUnusedMeshes(uint frameVersion)
	{
		for (uint i = 0; i < DataPtr->Meshes.Count; i++)
		{
			Mesh* mesh = (Mesh*)DataPtr->Meshes[i];
			if (mesh == null || mesh->LastUsedFrameVersion == frameVersion)
				continue;

			DataPtr->MeshMap.Remove(mesh->Key);
			InternalHelpers.DisposeMesh(DataPtr, mesh);
			DataPtr->Allocator.Free(mesh);
			DataPtr->Meshes[i] = default;
		}
	}

	public static partial class InternalHelpers
	{
		public static void DisposeMesh(RendererData* renderer, Mesh* mesh)
		{
			FreeStorageBuffer(renderer, &mesh->GeometryVertexBuffer);
			FreeStorageBuffer(renderer, &mesh->GeometryIndexBuffer);
			FreeStorageBuffer(renderer, &mesh->ShapeVertexBuffer);
			FreeStorageBuffer(renderer, &mesh->ShapeIndexBuffer);
			FreeStorageBuffer(renderer, &mesh->TextVertexBuffer);
			FreeStorageBuffer(renderer, &mesh->TextIndexBuffer);
			FreeStorageBuffer(renderer, &mesh->SdfInstructionDataBuffer);
			FreeStorageBuffer(renderer, &mesh->PrimitiveCommandIndexBuffer);
			for (int i = 0; i < mesh->TargetData.Count; i++)
			{
				MeshTargetData* targetData = (MeshTargetData*)mesh->TargetData[i];
				FreeStorageBuffer(renderer, &targetData->DrawCommandDataBuffer);
				targetData->DrawCommandData.Dispose();
				renderer->Allocator.Free(targetData);
			}
			mesh->TargetData.Dispose();
			mesh->PrimitiveCommandIndices.Dispose();
		}

		public static void FreeStorageBuffer(RendererData* renderer, PgStorageBuffer* buffer)
		{
			if (buffer->IsCreated && renderer->GpuCommands.FreeStorageBuffer != null)
				renderer->GpuCommands.FreeStorageBuffer(renderer->GpuCommands.UserData, buffer);
		}
	}
}
