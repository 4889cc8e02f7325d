/*
 * Writes received objects into the session's database through a session of their own and commits them,
 * so every session of the environment reads them from then on, while the session's own uncommitted
 * edits (a deleted object among them) stay its own, to be saved.
 */
using IXDATOR.Data.DatabaseLayer;

namespace IXDATOR.Data;

internal partial struct NetworkObjContainer
{
    public static void UpdateSessionWithObjs(NetworkObjContainer objs, DbSession session)
    {
        if (objs.Data is not { Length: > 0 })
            return;

        using var stream = new MemoryStream(objs.Data, false);
        session.CommitReceived(received => received.UpdateOrInsertObjRows(stream));
    }
}
