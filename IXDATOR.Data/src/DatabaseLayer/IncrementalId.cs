/*
 * Wraps a long so commit ids are typed apart from plain numbers.
 */
namespace IXDATOR.Data.DatabaseLayer;

internal readonly struct IncrementalId
{
    public readonly long Id;

    public IncrementalId(long id)
    {
        Id = id;
    }
}
