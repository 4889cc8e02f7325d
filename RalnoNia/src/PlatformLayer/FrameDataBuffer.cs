using RalnoNia.Memory;
using RalnoNia.PlatformLayer;
using System;
using RalnoNia.Internal;

namespace RalnoNia.PlatformLayer;

/// <summary>
/// Per-frame render/layout data: a pool of UI meshes, the list of meshes to output, an SDF
/// chunk allocator and a frame resource table, all owned by one allocation context.
/// </summary>
public unsafe partial struct FrameDataBuffer : IDisposable
{
	//Non-destructive accessor
	public bool IsAllocated => DataPtr != null;

	/// <summary>
	/// Called on every frame data buffer at the start of every render pass. Resets do not need synchronization.
	/// </summary>
	/// <param name="gui"></param>
	public void OnBeginPass(Gui gui)
	{
		DataPtr->MeshPoolPosition = 0;
		DataPtr->GuiRect = gui.Rect;
		DataPtr->Resources.InitializePass(gui.Rect);
	}
	/// <summary>
	/// Called at the start of a frame. Resets the output mesh list, which is rebuilt by
	/// <see cref="BuildOutputMeshes"/>.
	/// </summary>
	/// <param name="gui"></param>
	public void OnBeginFrame(Gui gui)
	{
		OutputMeshes.Reset();
	}
	/// <summary>
	/// Called at the end of each frame. Frees the pooled mesh data past the current pool
	/// position and shrinks the pool to that position.
	/// Resets do not need sync.
	/// </summary>
	/// <param name="gui"></param>
	public void OnEndFrame(Gui gui)
	{
		//Destroy the remaining objects.
		for(int i = DataPtr->MeshPoolPosition; i < DataPtr->MeshPool.Count; i++)
		{
			DataPtr->MeshPool[i].UiMeshDataPtr->Dispose();
			DataPtr->AllocationContext.Free((byte*)DataPtr->MeshPool[i].UiMeshDataPtr);
		}
		//Shrink to the cached length.
		DataPtr->MeshPool.SetCount((uint)DataPtr->MeshPoolPosition);
	}
	/// <summary>
	/// Allocates a <see cref="FrameDataBufferData"/> on <paramref name="allocationContext"/> and
	/// initializes it in place: sets the owning allocation context, creates the mesh pool and
	/// output-mesh lists, creates the SdfAllocator chunk allocator, and creates the frame
	/// resource table.
	/// </summary>
	public static FrameDataBuffer Create(AllocationContext allocationContext)
	{
		var result = allocationContext.Alloc<FrameDataBufferData>();
		result->AllocationContext = allocationContext;
		result->MeshPool = ArenaList<UiMesh>.Create(allocationContext, 0);
		result->OutputMeshes = ArenaList<UiMesh>.Create(allocationContext, 0);
		result->SdfAllocator = LinearChunkAllocator.Create(allocationContext, 1024);
		result->Resources = FrameResourceTable.Create(allocationContext);
		FrameDataBuffer buffer = new FrameDataBuffer();
		buffer.DataPtr = result;
		return buffer;
	}

	/// <summary>
	/// Disposes every pooled mesh data, the SdfAllocator, the frame resource table and the mesh
	/// pool and output-mesh lists, then frees the buffer structure itself through the owning
	/// allocation context.
	/// </summary>
	public void Dispose()
	{
		//Manually dispose each mesh data in our pool.
		var enumerator = DataPtr->MeshPool.GetEnumerator();
		while (enumerator.MoveNext())
		{
			UiMesh* uiMesh = enumerator.Current;
			uiMesh->UiMeshDataPtr->Dispose();
			DataPtr->AllocationContext.Free((byte*)uiMesh->UiMeshDataPtr);
		}
		DataPtr->SdfAllocator.Dispose();
		DataPtr->Resources.Dispose();
		DataPtr->MeshPool.Dispose();
		DataPtr->OutputMeshes.Dispose();
		DataPtr->AllocationContext.Free((byte*)DataPtr);
		DataPtr = null;
	}

	/// <summary>
	/// Walks the z-index tree depth-first from the root and appends every z-index whose UI mesh
	/// holds at least one draw command to <see cref="OutputMeshes"/>. Nodes without a mesh or
	/// with an empty mesh are skipped, but their subtrees are still visited.
	/// </summary>
	public void BuildOutputMeshes(Gui gui, PgRect screenRect)
	{
		OutputMeshes.Reset();
		//non-recursive DFS root walk.
		ZIndexNode.DfsIterator walker = gui.InternalData.ZIndexNodeSystem.Root->GetDfsIterator().GetEnumerator();
		while (walker.MoveNext())
		{
			ZIndexNode* currentNode = walker.Current;
			UiMeshData* uiMeshDataPtr = currentNode->Mesh.UiMeshDataPtr;
			if (uiMeshDataPtr != null && uiMeshDataPtr->DrawCommandBuffer.Count > 0)
			{
				OutputMeshes.Add(new UiMesh(uiMeshDataPtr));
			}
		}
	}

	private static bool CompareShapes(ArenaList<SdShapeInstruction> a, ArenaList<SdShapeInstruction> b)
	{
		if (a.Count != b.Count)
		{
			return false;
		}
		for (int i = 0; i < a.Count; i++)
		{
			if (!CompareSdShapeInstruction(a[i], b[i]))
			{
				return false;
			}
		}
		return true;
	}
	private static bool CompareSdShapeInstruction(SdShapeInstruction a, SdShapeInstruction b)
	{
		if (a.Position != b.Position)
		{
			return false;
		}
		if (a.EffectRange.Count != b.EffectRange.Count)
		{
			return false;
		}
		if (a.EffectRange.Start != b.EffectRange.Start)
		{
			return false;
		}
		if (!a.SdShape.StructuralEquals(b.SdShape))
		{
			return false;
		}
		return true;
	}
}
