/*
 * Whole objects as they travel over the network: the rows DbSession.EncodeObjRows writes for each
 * object, one after the other.
 */
using MemoryPack;

namespace IXDATOR.Data;

[MemoryPackable]
internal partial struct NetworkObjContainer
{
    public byte[]? Data;
}
