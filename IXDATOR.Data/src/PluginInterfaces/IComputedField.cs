using System.Buffers;
using IXDATOR.Data.DatabaseLayer;

namespace IXDATOR.Data.PluginInterfaces;

/// <summary>
/// Computes the value of a field for an object and writes it to <paramref name="output"/>.
/// </summary>
public interface IComputedField
{
    void Compute(DbSession session, Guid objId, IBufferWriter<byte> output);
}
