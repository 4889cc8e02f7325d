using System.Buffers.Binary;

namespace IXDATOR.Data.DatabaseLayer;

/// <summary>
/// Implemented by types that expose the id of the object they refer to.
/// </summary>
public interface IWithObjId
{
    Guid ObjId { get; }
}
