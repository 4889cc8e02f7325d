/*
 * One frame of a PgVertexFragmentShaderRenderer, living on the frame's scratch arena. The backend
 * creates it, lets it prepare and upload the latest frame data of each swap buffer for its targets,
 * asks whether a target needs drawing and which tiles are dirty, has it draw each target through
 * the GPU command table, and marks it completed so the swap buffers may swap.
 */
using System.Numerics;
using RalnoNia.Debugging;
using RalnoNia.Internal;
using RalnoNia.Memory;
using RalnoNia.PlatformLayer.Optional.Text;
using static RalnoNia.PlatformLayer.PgVertexFragmentShaderRenderer;

namespace RalnoNia.PlatformLayer.Optional;

public struct PgFrameArgs
{
	public ScratchArena Scratch;
	public uint FrameVersion;
}

public unsafe struct PgFrameData
{
	/// <summary>
	/// Items, Targets and every array below live on Scratch, so they are only valid for this frame.
	/// </summary>
	public RendererData* Renderer;
	public ScratchArena Scratch;
	public uint FrameVersion;
	public View<PgFrameItem> Items;
	/// <summary>
	/// Captured in PrepareAndUpload. MarkCompleted walks this list to clear LayoutChanged and set
	/// HasRendered on each target.
	/// </summary>
	public View<Ptr<PgBackendRenderTargetData>> Targets;
	public View<PgTexture> FontAtlasTextures;
	public TextureSamplerSlotLayout SlotLayout;
	public float OverflowScissorEdgePadding;
	/// <summary>
	/// Written by ComputeDrawDirtyTileMap. Draw uses it only when HasDrawDirtyTileMap is set, and
	/// otherwise treats every tile as dirty.
	/// </summary>
	public DirtyRenderTileMap DrawDirtyTileMap;
	public bool HasDrawDirtyTileMap;
}

/// <summary>The latest frame data of one swap buffer, split into the sampler batches of its meshes.</summary>
public unsafe struct PgFrameItem
{
	public FrameDataSwapBuffer SwapBuffer;
	/// <summary>The swap buffer holds data that was not rendered yet.</summary>
	public bool IsDirty;
	public View<MeshBatch> Batches;

	public struct MeshBatch
	{
		/// <summary>
		/// The renderer's mesh for this swap buffer, sampler batch index and z index. It holds the
		/// GPU buffers that Draw binds.
		/// </summary>
		public Mesh* Mesh;
		public UiMesh UiMesh;
		public View<PgTexture> Textures;
		/// <summary>
		/// The batch's draw commands with texture indices remapped to the batch's sampler slots.
		/// Commands and FirstPrimitives share indexing.
		/// </summary>
		public View<SamplerLimitedDrawPlan.RemappedDrawCommand> Commands;
		/// <summary>For each command, the index of its first triangle in the batch.</summary>
		public View<int> FirstPrimitives;
	}
}

public unsafe struct PgFrame
{
	public PgFrameData* DataPtr;

	/// <summary>
	/// Builds the storage buffers of every mesh of the latest frame data of <paramref name="frameBuffers"/>
	/// and the draw command data of each of <paramref name="targets"/>, and uploads what changed.
	/// </summary>
	public void PrepareAndUpload(ReadOnlySpan<FrameDataSwapBuffer> frameBuffers, ReadOnlySpan<PgBackendRenderTarget> targets,
		void* gpuCommandsUserData, float overflowScissorEdgePadding)
	{
		PgFrameData* frame = DataPtr;
		RendererData* renderer = frame->Renderer;
		ScratchArena scratch = frame->Scratch;
		var atlas = (SdfFontAtlas)renderer->FontAtlasHandle.Target!;
		frame->OverflowScissorEdgePadding = overflowScissorEdgePadding;
		renderer->UploadList.Reset();

		// The clip-instruction lists are cleared once here because PrepareTarget appends to them
		// for every item. Each list is uploaded once, after all items.
		frame->Targets = scratch.PushArray<Ptr<PgBackendRenderTargetData>>(targets.Length);
		for (int t = 0; t < targets.Length; t++)
		{
			frame->Targets[t] = (Ptr<PgBackendRenderTargetData>)targets[t].DataPtr;
			targets[t].DataPtr->ClipShapeInstructions.Reset();
		}

		// Text first: laying out glyphs may add atlas textures, which decides the sampler slots.
		frame->Items = scratch.PushArrayZeroed<PgFrameItem>(frameBuffers.Length);
		// Per item, then per output mesh. Meshes without glyph rects keep empty views, and
		// PushUpload skips those.
		var textVertices = scratch.PushArrayZeroed<View<View<PgVertex>>>(frameBuffers.Length);
		var textIndices = scratch.PushArrayZeroed<View<View<uint>>>(frameBuffers.Length);
		for (int i = 0; i < frameBuffers.Length; i++)
		{
			ref PgFrameItem item = ref frame->Items[i];
			item.SwapBuffer = frameBuffers[i];
			item.IsDirty = !frameBuffers[i].DataPtr->RenderedSinceLastSwap;
			ref var meshes = ref frameBuffers[i].LatestTarget.OutputMeshes;
			textVertices[i] = scratch.PushArrayZeroed<View<PgVertex>>(meshes.Count);
			textIndices[i] = scratch.PushArrayZeroed<View<uint>>(meshes.Count);
			for (int m = 0; m < meshes.Count; m++)
			{
				if (meshes[m].GlyphRectBuffer.Count == 0)
					continue;
				meshes[m].GenerateTextMesh(atlas, scratch, out var vertices, out var indices);
				textVertices[i][m] = vertices;
				textIndices[i][m] = indices;
			}
		}

		frame->FontAtlasTextures = InternalHelpers.PushFontAtlasTextures(atlas, scratch);
		// The font atlas takes a fixed group of sampler slots; the rest are left for per-batch
		// frame textures. If none are left, no batch could bind a texture, which the assert
		// checks.
		frame->SlotLayout = TextureSamplerSlotLayout.Create(renderer->MaxTextureSamplerSlots, (int)frame->FontAtlasTextures.Count);
		PgDebug.RuntimeAssert(frame->SlotLayout.FrameTextureSlotCount > 0, "The font atlas leaves no sampler slot for frame textures.");

		for (int i = 0; i < frameBuffers.Length; i++)
		{
			ref PgFrameItem item = ref frame->Items[i];
			FrameDataBuffer latest = item.SwapBuffer.LatestTarget;
			ref var meshes = ref latest.OutputMeshes;
			FrameResourceTable* resources = latest.ResourcesPtr;

			int batchCount = 0;
			// Each mesh is split into batches that fit in the frame texture slots. The batch
			// counts are summed first so item.Batches can be sized in one allocation.
			var plans = scratch.PushArrayZeroed<SamplerLimitedDrawPlan>(meshes.Count);
			for (int m = 0; m < meshes.Count; m++)
			{
				plans[m] = meshes[m].ComputeSamplerLimitedDrawPlan(scratch, frame->SlotLayout.FrameTextureSlotCount, true);
				batchCount += (int)plans[m].Batches.Count;
			}

			item.Batches = scratch.PushArrayZeroed<PgFrameItem.MeshBatch>(batchCount);
			int batchIndex = 0;
			for (int m = 0; m < meshes.Count; m++)
			{
				UiMesh uiMesh = meshes[m];
				ref var plan = ref plans[m];
				for (int b = 0; b < plan.Batches.Count; b++)
				{
					ref var source = ref plan.Batches[b];
					// batchIndex runs on across meshes, so one item's batches are flat in mesh
					// order and then batch order.
					ref var batch = ref item.Batches[batchIndex++];
					batch.UiMesh = uiMesh;
					batch.Commands = source.RemappedDrawCommands;
					batch.Textures = ResolveTextures(source.Textures, scratch);
					batch.FirstPrimitives = scratch.PushArray<int>(source.RemappedDrawCommands.Count);
					// A key missing from MeshMap counts as new. Its buffers are uploaded below
					// even when the swap buffer has no unrendered data.
					bool isNew = !renderer->MeshMap.TryGetValue(new MeshKey
					{
						FrameDataSwapBuffer = (nint)item.SwapBuffer.DataPtr,
						SamplerBatchIndex = b,
						ZIndex = uiMesh.ZIndexId
					}, out _);
					Mesh* mesh = InternalHelpers.GetMesh(renderer, item.SwapBuffer, b, uiMesh, frame->FrameVersion);
					batch.Mesh = mesh;

					// Rebuilt every frame, even when nothing is uploaded, because Draw reads
					// FirstPrimitives and this list's count to find each command's triangles. It
					// holds one command index per triangle. Example: commands with 2, 0 and 3
					// triangles give [0,0,2,2,2] and FirstPrimitives [0,2,2].
					mesh->PrimitiveCommandIndices.Reset();
					for (int c = 0; c < batch.Commands.Count; c++)
					{
						batch.FirstPrimitives[c] = (int)mesh->PrimitiveCommandIndices.Count;
						int primitiveCount = GetPrimitiveCount(batch.Commands[c].OriginalCommand);
						for (int p = 0; p < primitiveCount; p++)
							mesh->PrimitiveCommandIndices.Add((uint)c);
					}

					// Data that was already rendered and a mesh that already existed skip the
					// uploads. Draw commands are still rebuilt for every target below.
					if (!item.IsDirty && !isNew)
						continue;

					ref var uploads = ref renderer->UploadList;
					PushUpload(uiMesh.VertBuffer.AsView(), &mesh->GeometryVertexBuffer, ref uploads);
					PushUpload(uiMesh.IndexBuffer.AsView(), &mesh->GeometryIndexBuffer, ref uploads);
					PushUpload(plan.RemappedShapeDrawData.ShapeShapeVertBuffer, &mesh->ShapeVertexBuffer, ref uploads);
					PushUpload(plan.RemappedShapeDrawData.ShapeShapeIndexBuffer, &mesh->ShapeIndexBuffer, ref uploads);
					// Indexed by mesh m, so every batch of one mesh uploads the same text data
					// into its own Mesh.
					PushUpload(textVertices[i][m], &mesh->TextVertexBuffer, ref uploads);
					PushUpload(textIndices[i][m], &mesh->TextIndexBuffer, ref uploads);
					PushUpload(plan.RemappedShapeDrawData.ShapeInstructionBufferFloats, &mesh->SdfInstructionDataBuffer, ref uploads);
					PushUpload(mesh->PrimitiveCommandIndices.AsView(), &mesh->PrimitiveCommandIndexBuffer, ref uploads);
				}
			}

			// Runs for every item and target whatever the dirty state, because transforms and clip
			// offsets are computed per target.
			for (int t = 0; t < targets.Length; t++)
				PrepareTarget(ref item, resources, targets[t].DataPtr);
		}

		for (int t = 0; t < targets.Length; t++)
			PushUpload(targets[t].DataPtr->ClipShapeInstructions.AsView(), &targets[t].DataPtr->SdfClipShapeBuffer, ref renderer->UploadList);

		// Nothing is sent when there are no uploads or the GPU table has no upload callback.
		if (renderer->UploadList.Count > 0 && renderer->GpuCommands.UploadStorageBuffers != null)
			renderer->GpuCommands.UploadStorageBuffers(gpuCommandsUserData, renderer->UploadList.AsView());
	}

	/// <summary>True when <paramref name="target"/> shows anything other than what it showed after the last completed frame.</summary>
	public bool NeedsRender(PgBackendRenderTarget target)
	{
		// Any dirty item makes every target need rendering, because all targets draw all items.
		if (target.DataPtr->LayoutChanged || !target.DataPtr->HasRendered)
			return true;
		for (int i = 0; i < DataPtr->Items.Count; i++)
		{
			if (DataPtr->Items[i].IsDirty)
				return true;
		}
		return false;
	}

	/// <summary>
	/// The tiles of image <paramref name="imageIndex"/> of <paramref name="target"/> that the draw must
	/// cover: every tile when the target needs rendering; with dirty tile maps, also the tiles other
	/// images were redrawn in since this image was last drawn.
	/// </summary>
	public DirtyRenderTileMap ComputeDrawDirtyTileMap(PgBackendRenderTarget target, int imageIndex)
	{
		var data = target.DataPtr;
		// Starts with no dirty tiles unless NeedsRender marks them all.
		var map = new DirtyRenderTileMap(data->Width, data->Height);
		if (NeedsRender(target))
			map.MarkAllDirty();

		// With dirty tile maps, this frame's dirty tiles are added to every image's map, and the
		// map returned is the one kept for imageIndex, which is then cleared for its next use.
		if (data->EnableDirtyTileMaps)
		{
			for (int i = 0; i < data->ImageDirtyMaps.Count; i++)
				data->ImageDirtyMaps[i].MarkDirty(map);
			map = data->ImageDirtyMaps[imageIndex];
			data->ImageDirtyMaps[imageIndex].Clear();
		}

		// Stored so the following Draw passes the same tiles to the fragment uniforms.
		DataPtr->DrawDirtyTileMap = map;
		DataPtr->HasDrawDirtyTileMap = true;
		return map;
	}

	/// <summary>Draws every batch of every item into <paramref name="target"/>, in z order, through the GPU command table.</summary>
	public void Draw(PgBackendRenderTarget target, int imageIndex, void* gpuCommandsUserData)
	{
		PgFrameData* frame = DataPtr;
		RendererData* renderer = frame->Renderer;
		ref GpuCommandCallbacks gpu = ref renderer->GpuCommands;
		PgBackendRenderTargetData* targetData = target.DataPtr;
		var scratch = frame->Scratch;

		// The 64 tile bits are split into two 32-bit uniforms. Example: 0x0000000300000001 gives
		// low 1 and high 3. Without a stored map every tile is dirty.
		ulong dirtyBits = frame->HasDrawDirtyTileMap ? frame->DrawDirtyTileMap.DirtyBits : ulong.MaxValue;
		var uniforms = new FragmentUniformData
		{
			RenderTargetSize = new Vector2(targetData->Width, targetData->Height),
			UiScaleFactor = targetData->UiScaleFactor,
			FontAtlasSlotOffset = (uint)frame->SlotLayout.FontAtlasStartSlot,
			TextureSamplerSlotOffset = (uint)frame->SlotLayout.FrameTextureStartSlot,
			DirtyRenderTileMapBitsLow = (uint)dirtyBits,
			DirtyRenderTileMapBitsHigh = (uint)(dirtyBits >> 32),
		};

		// The font atlas is bound once per draw at its own start slot. Frame textures are rebound
		// per batch at the frame texture start slot.
		if (frame->FontAtlasTextures.Count > 0)
			gpu.BindTextureSamplerSlots(gpuCommandsUserData, frame->SlotLayout.FontAtlasStartSlot, frame->FontAtlasTextures);

		// Filled in place for each batch. The order of the eight vertex and two fragment buffers
		// is the binding order, so it must match what the bound shaders expect.
		var vertexBuffers = scratch.PushArray<Ptr<PgStorageBuffer>>(8);
		var fragmentBuffers = scratch.PushArray<Ptr<PgStorageBuffer>>(2);
		for (int i = 0; i < frame->Items.Count; i++)
		{
			ref PgFrameItem item = ref frame->Items[i];
			FrameResourceTable* resources = item.SwapBuffer.LatestTarget.ResourcesPtr;
			for (int b = 0; b < item.Batches.Count; b++)
			{
				ref var batch = ref item.Batches[b];
				Mesh* mesh = batch.Mesh;
				MeshTargetData* meshTarget = InternalHelpers.FindMeshTargetData(mesh, targetData);
				// A batch with no data prepared for this target, or with no commands, is skipped.
				if (meshTarget == null || batch.Commands.Count == 0)
					continue;

				gpu.BindTextureSamplerSlots(gpuCommandsUserData, frame->SlotLayout.FrameTextureStartSlot, batch.Textures);
				gpu.SetFragmentUniforms(gpuCommandsUserData, &uniforms);
				vertexBuffers[0] = (Ptr<PgStorageBuffer>)(&mesh->GeometryVertexBuffer);
				vertexBuffers[1] = (Ptr<PgStorageBuffer>)(&mesh->GeometryIndexBuffer);
				vertexBuffers[2] = (Ptr<PgStorageBuffer>)(&mesh->ShapeVertexBuffer);
				vertexBuffers[3] = (Ptr<PgStorageBuffer>)(&mesh->ShapeIndexBuffer);
				vertexBuffers[4] = (Ptr<PgStorageBuffer>)(&mesh->TextVertexBuffer);
				vertexBuffers[5] = (Ptr<PgStorageBuffer>)(&mesh->TextIndexBuffer);
				vertexBuffers[6] = (Ptr<PgStorageBuffer>)(&meshTarget->DrawCommandDataBuffer);
				vertexBuffers[7] = (Ptr<PgStorageBuffer>)(&mesh->PrimitiveCommandIndexBuffer);
				gpu.BindVertexStorageBuffers(gpuCommandsUserData, vertexBuffers);
				fragmentBuffers[0] = (Ptr<PgStorageBuffer>)(&mesh->SdfInstructionDataBuffer);
				fragmentBuffers[1] = (Ptr<PgStorageBuffer>)(&targetData->SdfClipShapeBuffer);
				gpu.BindFragmentStorageBuffers(gpuCommandsUserData, fragmentBuffers);

				// Consecutive commands under the same scissor rect are drawn in one call.
				int runStart = -1;
				PgRect runScissor = default;
				for (int c = 0; c <= batch.Commands.Count; c++)
				{
					PgRect scissor = default;
					bool visible = false;
					if (c < batch.Commands.Count)
					{
						ref var command = ref batch.Commands[c].OriginalCommand;
						// A command is visible only if it has triangles and its scissor rect on
						// this target is not empty.
						visible = GetPrimitiveCount(command) > 0
						          && TryGetScissorRect(resources, command.FrameResourceSnapshotIndex, targetData, frame->OverflowScissorEdgePadding, out scissor);
					}

					if (runStart >= 0 && (!visible || scissor != runScissor))
					{
						int first = batch.FirstPrimitives[runStart];
						// The run's triangles run from the first triangle of its first command to
						// the first triangle of the command that ended it, or to the list's end.
						// Each triangle takes three vertices, hence the * 3.
						int end = c < batch.Commands.Count ? batch.FirstPrimitives[c] : (int)mesh->PrimitiveCommandIndices.Count;
						gpu.SetScissorRect(gpuCommandsUserData, (int)runScissor.X, (int)runScissor.Y, (int)runScissor.Width, (int)runScissor.Height);
						gpu.DrawPrimitives(gpuCommandsUserData, (uint)first * 3, (uint)(end - first) * 3);
						runStart = -1;
					}

					if (visible && runStart < 0)
					{
						runStart = c;
						runScissor = scissor;
					}
				}
			}
		}
	}

	/// <summary>Marks every swap buffer of the frame rendered and its targets up to date.</summary>
	public void MarkCompleted()
	{
		// After this, NeedsRender returns false until new data arrives or Update changes the
		// target's size, scale or origin.
		for (int i = 0; i < DataPtr->Items.Count; i++)
			DataPtr->Items[i].SwapBuffer.MarkRendered();
		for (int t = 0; t < DataPtr->Targets.Count; t++)
		{
			PgBackendRenderTargetData* target = DataPtr->Targets[t].Pointer;
			target->LayoutChanged = false;
			target->HasRendered = true;
		}
	}

	/// <summary>
	/// Appends one item's clip-shape instructions to the target's list and rebuilds each of its
	/// batches' per-target draw command data, which is then queued for upload.
	/// </summary>
	private void PrepareTarget(ref PgFrameItem item, FrameResourceTable* resources, PgBackendRenderTargetData* target)
	{
		RendererData* renderer = DataPtr->Renderer;
		ScratchArena scratch = DataPtr->Scratch;
		Matrix4x4 modelToView = InternalHelpers.CalculateModelToViewMatrix(
			target->Width, target->Height, target->UiScaleFactor, target->RenderTargetOrigin);

		// Each clip area with a shape gets its instructions in the target's clip buffer.
		var clipShapeOffsets = scratch.PushArray<int>(resources->ClipAreas.Count);
		for (int i = 0; i < resources->ClipAreas.Count; i++)
		{
			ref ClipArea clip = ref resources->ClipAreas[i];
			if (clip.ScreenClipShape.DataPtr == null)
			{
				clipShapeOffsets[i] = -1;
				continue;
			}

			clipShapeOffsets[i] = (int)target->ClipShapeInstructions.Count;
			var bytes = scratch.GetScratchList<byte>();
			clip.ScreenClipShape.PushSdShapeInstructions(ref bytes, out _);
			// The pushed bytes are reinterpreted as floats, so the offsets above count floats, not
			// bytes.
			target->ClipShapeInstructions.AddRange(bytes.GetValues().Reinterpret<float>());
		}

		for (int b = 0; b < item.Batches.Count; b++)
		{
			ref var batch = ref item.Batches[b];
			MeshTargetData* meshTarget = InternalHelpers.GetMeshTargetData(renderer, batch.Mesh, target);
			meshTarget->DrawCommandData.Reset();
			for (int c = 0; c < batch.Commands.Count; c++)
			{
				ref var remapped = ref batch.Commands[c];
				ref var command = ref remapped.OriginalCommand;
				ref var snapshot = ref resources->GetSnapshot(command.FrameResourceSnapshotIndex);
				ref var clip = ref resources->ClipAreas[(int)snapshot.ClipAreaIndex];
				// One entry per command, in command order, matching the command index stored in
				// PrimitiveCommandIndices.
				meshTarget->DrawCommandData.Add(new DrawCommandData
				{
					ModelToView = resources->Transforms[(int)snapshot.TransformIndex] * modelToView,
					BufferType = (uint)command.BufferType,
					Start = (uint)command.Start,
					VertexOffset = command.VertexOffset,
					TextureIndex = remapped.RemappedTextureIndex >= 0 ? remapped.RemappedTextureIndex : snapshot.TextureIndex,
					BlendColor = resources->BlendColors[(int)snapshot.BlendColorIndex].Rgba,
					ClipShapeOffset = clipShapeOffsets[(int)snapshot.ClipAreaIndex],
					ClipShapePosition = clip.ScreenClipShapePosition,
				});
			}
			PushUpload(meshTarget->DrawCommandData.AsView(), &meshTarget->DrawCommandDataBuffer, ref renderer->UploadList);
		}
	}

	/// <summary>The pixel scissor rect of a snapshot's clip rect on the target, padded and clamped; false when empty.</summary>
	private static bool TryGetScissorRect(FrameResourceTable* resources, int snapshotIndex, PgBackendRenderTargetData* target,
		float padding, out PgRect scissor)
	{
		PgRect clip = resources->GetClipArea(snapshotIndex).ScreenClipRect;
		float scale = target->UiScaleFactor;
		// The clip rect is moved by the target's origin, scaled to pixels, padded, rounded outward
		// and clamped to the target. Example: x 10, width 20, scale 2, padding 1 gives x0 = 19 and
		// x1 = 61, a width of 42.
		float x0 = PgMath.Max(0f, PgMath.Floor((clip.X - target->RenderTargetOrigin.X) * scale - padding));
		float y0 = PgMath.Max(0f, PgMath.Floor((clip.Y - target->RenderTargetOrigin.Y) * scale - padding));
		float x1 = PgMath.Min(target->Width, PgMath.Ceiling((clip.X + clip.Width - target->RenderTargetOrigin.X) * scale + padding));
		float y1 = PgMath.Min(target->Height, PgMath.Ceiling((clip.Y + clip.Height - target->RenderTargetOrigin.Y) * scale + padding));
		scissor = new PgRect(x0, y0, x1 - x0, y1 - y0);
		// A rect clamped to nothing, such as a clip area wholly off the target, returns false and
		// its commands are not drawn.
		return x1 > x0 && y1 > y0;
	}

	/// <summary>Render-target references are drawn with the white texture: only the effect executor renders targets.</summary>
	private static View<PgTexture> ResolveTextures(View<PgTextureRef> textureRefs, ScratchArena scratch)
	{
		var textures = scratch.PushArray<PgTexture>(textureRefs.Count);
		for (int i = 0; i < textureRefs.Count; i++)
			textures[i] = textureRefs[i].GetTextureOrDefault(PgTexture.WhiteTexture);
		return textures;
	}

	/// <summary>
	/// Empty views queue nothing, so a buffer keeps its earlier contents when there is no new data
	/// for it.
	/// </summary>
	private static void PushUpload<T>(View<T> data, PgStorageBuffer* buffer, ref ArenaList<PgStorageBufferUpload> uploads) where T : unmanaged
	{
		if (data.Count > 0)
			InternalHelpers.PushStorageBufferUpload(data, buffer, ref uploads);
	}
}
