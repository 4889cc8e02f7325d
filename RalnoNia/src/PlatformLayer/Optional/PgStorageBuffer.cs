/*
 * A GPU storage buffer as the backend creates it (its handle and byte size), tagged with what it
 * holds and the mesh it belongs to; and one pending upload of bytes into such a buffer.
 */
namespace RalnoNia.PlatformLayer.Optional;

public struct PgStorageBuffer
{
	public nint Handle;
	public uint ByteSize;
	public bool IsCreated;
	public PgStorageBufferKind Kind;
	public PgVertexFragmentShaderRenderer.MeshKey MeshKey;
}

public unsafe struct PgStorageBufferUpload
{
	public View<byte> Data;
	public PgStorageBuffer* Buffer;
	public uint ElementSize;
}
