/*
 * The data half of FrameDataBuffer: the pool of UI meshes handed out to z-indices during a pass,
 * the meshes output for rendering, the SDF chunk allocator and the frame resource table.
 */
using RalnoNia.Internal;
using RalnoNia.Memory;

namespace RalnoNia.PlatformLayer;

public unsafe struct FrameDataBufferData
{
	public AllocationContext AllocationContext;
	public ArenaList<UiMesh> MeshPool;
	public int MeshPoolPosition;
	public ArenaList<UiMesh> OutputMeshes;
	public LinearChunkAllocator SdfAllocator;
	public FrameResourceTable Resources;
	public PgRect GuiRect;
}

public unsafe partial struct FrameDataBuffer
{
	public FrameDataBufferData* DataPtr;

	public ref ArenaList<UiMesh> OutputMeshes => ref DataPtr->OutputMeshes;
	public ref FrameResourceTable Resources => ref DataPtr->Resources;
	public FrameResourceTable* ResourcesPtr => &DataPtr->Resources;
	public PgRect GuiRect => DataPtr->GuiRect;

	/// <summary>
	/// Hands out the next mesh of the pool, emptied, for <paramref name="zIndexId"/>; the pool grows
	/// when every mesh of it is in use this pass.
	/// </summary>
	public UiMesh GetEmptyUiMesh(ZIndexId zIndexId)
	{
		UiMesh mesh;
		if (DataPtr->MeshPoolPosition < DataPtr->MeshPool.Count)
		{
			mesh = DataPtr->MeshPool[DataPtr->MeshPoolPosition];
			mesh.UiMeshDataPtr->Reset();
			mesh.UiMeshDataPtr->ZIndexId = zIndexId;
			mesh.UiMeshDataPtr->FrameResourceTablePtr = &DataPtr->Resources;
		}
		else
		{
			var data = (UiMeshData*)DataPtr->AllocationContext.AllocZeroed(sizeof(UiMeshData));
			*data = UiMeshData.Create(DataPtr->AllocationContext, zIndexId, &DataPtr->Resources);
			mesh = new UiMesh(data);
			DataPtr->MeshPool.Add(mesh);
		}

		DataPtr->MeshPoolPosition++;
		return mesh;
	}
}
