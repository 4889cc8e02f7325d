/*
 * A render target of a PgVertexFragmentShaderRenderer: its pixel size, UI scale and origin, the
 * clip shapes of the frames drawn into it, and a dirty tile map per swapchain image.
 */
using System.Numerics;
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer.Optional;

public unsafe struct PgBackendRenderTargetData
{
	public PgVertexFragmentShaderRenderer.RendererData* Renderer;
	public int ImageCount;
	public bool EnableDirtyTileMaps;
	public bool DisableRenderEffects;
	public int Width;
	public int Height;
	public float UiScaleFactor;
	public Vector2 RenderTargetOrigin;
	/// <summary>Set when the size, scale or origin changed since the last completed frame.</summary>
	public bool LayoutChanged;
	public bool HasRendered;
	public ArenaList<float> ClipShapeInstructions;
	public PgStorageBuffer SdfClipShapeBuffer;
	public View<DirtyRenderTileMap> ImageDirtyMaps;
}

public unsafe struct PgBackendRenderTarget : IDisposable
{
	public PgBackendRenderTargetData* DataPtr;

	public bool IsAllocated => DataPtr != null;

	public int Width => DataPtr->Width;
	public int Height => DataPtr->Height;

	/// <summary>Sets the target's pixel size, UI scale and origin for the frames that follow.</summary>
	public void Update(int width, int height, float uiScaleFactor, Vector2 renderTargetOrigin = default)
	{
		if (DataPtr->Width != width || DataPtr->Height != height
		    || DataPtr->UiScaleFactor != uiScaleFactor || DataPtr->RenderTargetOrigin != renderTargetOrigin)
		{
			DataPtr->LayoutChanged = true;
		}

		DataPtr->Width = width;
		DataPtr->Height = height;
		DataPtr->UiScaleFactor = uiScaleFactor;
		DataPtr->RenderTargetOrigin = renderTargetOrigin;
		for (int i = 0; i < DataPtr->ImageDirtyMaps.Count; i++)
			DataPtr->ImageDirtyMaps[i].SetRenderTargetSize(width, height);
	}

	/// <summary>Frees the target's buffers, its data in every mesh, and removes it from its renderer.</summary>
	public void Dispose()
	{
		if (DataPtr == null)
			return;

		var renderer = DataPtr->Renderer;
		for (int i = 0; i < renderer->Meshes.Count; i++)
		{
			var mesh = (PgVertexFragmentShaderRenderer.Mesh*)renderer->Meshes[i];
			if (mesh == null)
				continue;
			for (int j = 0; j < mesh->TargetData.Count; j++)
			{
				var targetData = (PgVertexFragmentShaderRenderer.MeshTargetData*)mesh->TargetData[j];
				if (targetData->Target != DataPtr)
					continue;
				PgVertexFragmentShaderRenderer.InternalHelpers.FreeStorageBuffer(renderer, &targetData->DrawCommandDataBuffer);
				targetData->DrawCommandData.Dispose();
				renderer->Allocator.Free(targetData);
				mesh->TargetData.RemoveAt(j);
				j--;
			}
		}

		for (int i = 0; i < renderer->Targets.Count; i++)
		{
			if (renderer->Targets[i].Pointer == DataPtr)
			{
				renderer->Targets.RemoveAt(i);
				break;
			}
		}

		PgVertexFragmentShaderRenderer.InternalHelpers.FreeStorageBuffer(renderer, &DataPtr->SdfClipShapeBuffer);
		DataPtr->ClipShapeInstructions.Dispose();
		if (DataPtr->ImageDirtyMaps.Ptr != null)
			renderer->Allocator.Free(DataPtr->ImageDirtyMaps.Ptr);
		renderer->Allocator.Free(DataPtr);
		DataPtr = null;
	}
}
