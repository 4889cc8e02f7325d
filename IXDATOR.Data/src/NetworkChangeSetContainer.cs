/*
 * A changeset as it travels over the network: records of a 7-bit length-prefixed key, whose last
 * byte is the ValueFlag, followed by a 7-bit length-prefixed value, in key order.
 */
using MemoryPack;

namespace IXDATOR.Data;

[MemoryPackable]
internal partial struct NetworkChangeSetContainer
{
    public static NetworkChangeSetContainer Empty => new() { Data = [] };

    public byte[] Data;
}
